/*
 * Sends one ICMP echo with the don't-fragment flag and reports whether the host answered within
 * the timeout. A null or empty host returns false without sending anything.
 */
namespace AM.Web.Utilities
{
    using System.Net.NetworkInformation;
    using System.Text;

    public static class HostPinger
    {
        public static bool Ping(string targetHost, int timeout = 1024, string data = "loren ipsum")
        {
            var retVal = false;

            if (string.IsNullOrEmpty(targetHost))
            {
                return retVal;
            }
            
            var ping = new Ping();
            // The payload is the ASCII bytes of data, so the length of data sets the size of the
            // echo packet.
            var dataParsed = Encoding.ASCII.GetBytes(data);
            var options = new PingOptions { DontFragment = true };
            // Send blocks until a reply arrives or the timeout in milliseconds ends. A host name
            // that cannot be resolved throws PingException instead of returning false.
            var reply = ping.Send(targetHost, timeout, dataParsed, options);

            retVal = (reply.Status == IPStatus.Success);

            return retVal;
        }
     }
}
