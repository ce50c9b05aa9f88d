using System;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Utilities;

namespace AM.Web.Models.Imaging
{
    public class DeployImageModel
    {
        public string VirtualDiskName { get; set; }
        public Guid TaskId { get; set; }
    }
}
