/*
 * Polls DNS until a host name resolves to an IPv4 address, optionally flushing the local resolver
 * cache before each lookup by running ipconfig.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace AM.Web.Imaging
{
    public class AmNetworkUtilities
    {
        /// <summary>
        /// The do-while makes at least one lookup even when retryCount is 0; with retryCount 3 and
        /// no IPv4 found, it does three lookups with a delay after each, including the last, then
        /// returns.
        /// </summary>
        public static async Task<string> WaitForIp(string address, int retryCount, TimeSpan delay, bool flushDns)
        {
            string ipV4Address = string.Empty;
            var attempt = 0;

            do
            {
                var isPingSucceeded = false;

                if (flushDns)
                {
                    await Task.Run(() => FlushDns());
                }

                try
                {
                    var hostEntry = await Dns.GetHostEntryAsync(address);
                    // Gives null when the entry has no IPv4 address; a thrown lookup leaves the
                    // previous attempt's value in place.
                    ipV4Address = hostEntry.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString();
                    isPingSucceeded = !string.IsNullOrEmpty(ipV4Address);
                }
                catch (Exception e)
                {
                    Log.Debug(e, e.Message);
                }

                if (isPingSucceeded) //If ping is succeeded cancel the process
                {
                    break;
                }

                attempt++;
                await Task.Delay(delay);
            } while (attempt < retryCount);

            return ipV4Address;
        }

        /// <summary>
        /// Blocks until ipconfig exits; the caller wraps it in Task.Run so the wait stays off its
        /// own thread.
        /// </summary>
        private static void FlushDns()
        {
            var processInfo = new Process
            {
                StartInfo =
                {
                    FileName = "ipconfig",
                    Arguments = "/flushdns",
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            processInfo.Start();
            processInfo.WaitForExit();
        }
    }
}
