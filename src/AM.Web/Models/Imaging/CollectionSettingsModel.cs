/*
 * Boolean collection options with Display labels for forms, plus the OU path that goes with
 * MoveComputersToOuSetting.
 */
using System.ComponentModel.DataAnnotations;

namespace AM.Web.Models.Imaging
{
    public class CollectionSettingsModel
    {
        /// <summary>
        /// Form helpers and validation messages show these Display names instead of the property
        /// names.
        /// </summary>
        [Display(Name = "Run once")]
        public bool RunOnceSetting { get; set; }
        
        [Display(Name = "Run every boot")]
        public bool RunEveryBootSetting { get; set; }
        
        [Display(Name = "Run every boot + security update")]
        public bool RunEveryBootSecuritySetting { get; set; }
        
        [Display(Name = "Force reboot")]
        public bool ForceRebootSetting { get; set; }
        
        [Display(Name = "Move computer to OU")]
        public bool MoveComputersToOuSetting { get; set; }
        
        /// <summary>
        /// This is free text. Nothing here requires or checks it when MoveComputersToOuSetting is
        /// true.
        /// </summary>
        [Display(Name = "OU path to move computers to")]
        public string MoveComputersToOuPath { get; set; }
        
        [Display(Name = "Enable auto create collections")]
        public bool EnableAutoCreateSetting { get; set; }
    }
}
