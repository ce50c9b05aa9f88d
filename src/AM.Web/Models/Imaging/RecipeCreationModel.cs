/*
 * Input sections for creating a recipe: selection, virtual machine, collection OU, target
 * platform, credentials, capture, Windows Updates, package and layer lists, and scheduling.
 */
using System.Collections.Generic;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.PartialObjects;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Imaging
{
    public class RecipeCreationModel
    {
        public RecipeSelectionModel RecipeSelection { get; set; }
        public VirtualMachineModel VirtualMachine { get; set; }
        public string CollectionOuPath { get; set; }
        public TargetPlatformModel TargetPlatform { get; set; }
        /// <summary>
        /// This holds a Credentials object, not the ImageCreationConfigurationModel that
        /// ImageManagementModel uses under the same property name.
        /// </summary>
        public Credentials Credentials { get; set; }
        public ImageCaptureDetails ImageCapture { get; set; }
        public WindowsUpdatesConfigurationModel WindowsUpdatesConfiguration { get; set; }
        public List<AmVariablesContainerModel> PackageList { get; set; }
        public List<AmVariablesContainerModel> LayerList { get; set; }
        public ImageSchedulingConfigurationModel ImageSchedulingConfiguration { get; set; }
    }
}
