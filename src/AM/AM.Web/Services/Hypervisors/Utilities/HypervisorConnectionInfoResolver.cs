using System;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;
using AM.Data.WellKnown;
namespace AM.Web.Services.Hypervisors.Utilities
{
    internal static class HypervisorConnectionInfoResolver
    {
        public static ConnectionInfo ResolveConnectionInfo(this ConnectionInfo connectionInfo, Guid environmentId)
        {
            AmPlugin hypervisorPlugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId);
            Credentials credentials = (Credentials)hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.CredentialsVariable.Id).Value;

            return new ConnectionInfo
            {
                Server = connectionInfo.Server,
                User = connectionInfo.User,
                Password = !string.IsNullOrEmpty(connectionInfo.Password) ? connectionInfo.Password : credentials.Password,
                IgnoreCertificateErrors = connectionInfo.IgnoreCertificateErrors
            };
        }
    }
}
