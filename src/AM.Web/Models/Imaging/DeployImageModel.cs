/*
 * Pairs a virtual disk name with a task Id.
 */
using System;
using AutomationMachine.Data.BusinessObjects;

namespace AM.Web.Models.Imaging
{
    public class DeployImageModel
    {
        public string VirtualDiskName { get; set; }
        public Guid TaskId { get; set; }
    }
}
