/*
 * Gathers every section of an image management form for one environment and author. The sections
 * are recipe choice, virtual machine, collection OU, target platform, credentials, capture, SCCM,
 * Windows Updates, package and layer lists, and scheduling.
 */
using System;
using System.Collections.Generic;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Utilities;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Imaging
{
    public class ImageManagementModel
    {
        public Guid EnvironmentId { get; set; }
        public string AuthorUserName { get; set; }
        
        public RecipeSelectionModel RecipeSelection { get; set; }
        public VirtualMachineModel VirtualMachineModel { get; set; }
        public string CollectionOuPath { get; set; }
        public TargetPlatformModel TargetPlatform { get; set; }
        /// <summary>
        /// This is typed as ImageCreationConfigurationModel, so it carries AD, local admin and
        /// vCenter settings together.
        /// </summary>
        public ImageCreationConfigurationModel Credentials { get; set; }
        public ImageCaptureDetails ImageCapture { get; set; }
        public SccmProgramsQuerySettings SccmConfiguration { get; set; }
        public WindowsUpdatesConfigurationModel WindowsUpdatesConfiguration { get; set; }
        public List<AmVariablesContainerModel> PackageList { get; set; }
        public List<AmVariablesContainerModel> LayerList { get; set; }
        public ImageSchedulingConfigurationModel ImageSchedulingConfiguration { get; set; }
    }
}
