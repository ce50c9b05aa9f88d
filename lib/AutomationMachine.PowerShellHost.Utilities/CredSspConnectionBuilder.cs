using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using AutomationMachine.Data.Types;

namespace AutomationMachine.PowerShellHost.Utilities
{
    /// <summary>
    /// The WinRM connection to an AM computer with an account whose credentials the computer may pass on
    /// (CredSSP), so that the scripts there reach the central share.
    /// </summary>
    public static class CredSspConnectionBuilder
    {
        private const string ShellUri = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

        public static RunspaceConnectionInfo BuildConnectionInfo(string host, Credentials credentials)
        {
            var password = new SecureString();
            foreach (var character in credentials.Password ?? string.Empty)
            {
                password.AppendChar(character);
            }

            return new WSManConnectionInfo(false, host, 5985, "/wsman", ShellUri, new PSCredential(credentials.UserName, password))
            {
                AuthenticationMechanism = AuthenticationMechanism.Credssp
            };
        }
    }
}
