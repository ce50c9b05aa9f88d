/*
 * A recipe with Id, name and description. Seven sections come in pairs: a Default-prefixed value
 * beside a current value of the same type. The target platform and the package and layer lists
 * appear only once.
 */
using System;
using AM.Web.Models.Imaging.Configuration;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Imaging
{
    public class RecipeModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        
        public TargetPlatformModel TargetPlatformModel { get; set; }

        /// <summary>
        /// Nothing in this class links a Default property to its partner, so either may be null
        /// while the other is set.
        /// </summary>
        public VirtualMachineDetailsModel DefaultVirtualMachineDetailsModel { get; set; }

        public VirtualMachineDetailsModel VirtualMachineDetailsModel { get; set; }

        public string DefaultCollectionOuPath { get; set; }

        public string CollectionOuPath { get; set; }

        public LocalAdminAccountDto DefaultLocalAdminAccount { get; set; }

        public LocalAdminAccountDto LocalAdminAccount { get; set; }

        public AdConfigurationModel DefaultAdConfiguration { get; set; }

        public AdConfigurationModel AdConfiguration { get; set; }

        public ImageCaptureDetails DefaultImageCaptureDetails { get; set; }

        public ImageCaptureDetails ImageCaptureDetails { get; set; }

        public WindowsUpdatesConfigurationModel DefaultWindowsUpdatesConfiguration { get; set; }

        public WindowsUpdatesConfigurationModel WindowsUpdatesConfiguration { get; set; }

        /// <summary>
        /// PackageListDetails already holds both the available and the entity packages, so no
        /// Default copy exists for it. LayerListDetails is the same.
        /// </summary>
        public PackageListDetails PackageListDetails { get; set; }

        public LayerListDetails LayerListDetails { get; set; }

        public ImageSchedulingConfigurationModel DefaultImageSchedulingConfiguration { get; set; }

        public ImageSchedulingConfigurationModel ImageSchedulingConfiguration { get; set; }
    }
}
