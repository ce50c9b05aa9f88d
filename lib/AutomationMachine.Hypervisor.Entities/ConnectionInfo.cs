/*
 * Plain data holder for reaching a hypervisor server; the parameterless constructor leaves every
 * value unset, and IgnoreCertificateErrors defaults to false.
 */
namespace AutomationMachine.Hypervisor.Entities
{
    /// <summary>
    /// The address and credentials of a hypervisor (vCenter) server.
    /// </summary>
    public class ConnectionInfo
    {
        public ConnectionInfo()
        {
        }

        public ConnectionInfo(string server, string user, string password)
        {
            Server = server;
            User = user;
            Password = password;
        }

        public string Server { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public bool IgnoreCertificateErrors { get; set; }
    }
}
