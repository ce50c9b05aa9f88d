/*
 * A file path plus the connection info and environment used to reach it.
 */
using System;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Models.Imaging
{
    public class VmWareFileRequestModel
    {
        public Guid EnvironmentId { get; set; }
        public ConnectionInfo ConnectionInfo { get; set; }
        public string Path { get; set; }
    }
}
