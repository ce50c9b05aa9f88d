/*
 * Extension that completes hypervisor connection details with the password stored in the
 * environment's hypervisor plugin. The stored password is used only when the caller left the
 * password empty and names the same host as the plugin's stored server URL; otherwise the caller's
 * password, even an empty one, is kept. The other fields are copied into a new ConnectionInfo, and
 * the input object is left unchanged.
 */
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
            string storedServer = hypervisorPlugin.GlobalVariables.GetItem(WellKnown.Plugins.Hypervisor.ServerUrlVariable.Id)?.Value as string;

            return new ConnectionInfo
            {
                Server = connectionInfo.Server,
                User = connectionInfo.User,
                Password = !string.IsNullOrEmpty(connectionInfo.Password) || !IsServer(connectionInfo.Server, storedServer) ? connectionInfo.Password : credentials.Password,
                IgnoreCertificateErrors = connectionInfo.IgnoreCertificateErrors
            };
        }

        /// <summary>
        /// Whether a server named by a caller is the stored one (its host name), the only server that gets the stored password
        /// </summary>
        private static bool IsServer(string server, string storedServer)
        {
            static string Host(string value) => Uri.TryCreate(value.Contains("://") ? value : "https://" + value, UriKind.Absolute, out var uri) ? uri.Host : value;
            // A blank value on either side never matches, so no stored password is supplied when
            // no server is stored or none is named.
            return !string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(storedServer)
                && string.Equals(Host(server.Trim()), Host(storedServer.Trim()), StringComparison.OrdinalIgnoreCase);
        }
    }
}
