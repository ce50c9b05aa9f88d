// Stand-in for this server's name resolution and DNS client cache in the image builds (AM.Web.Imaging), for the
// computers of the stand-in domain, which no DNS server of these machines knows: a name that a stand-in computer
// (stubs/Computers.cs) answers at after joining the domain (the Domain.json of its folder, written by stubs/WinRm.cs)
// resolves to the address it joined from; other names go to the real DNS. This DNS keeps no cache, so "ipconfig
// /flushdns" does nothing (Windows only); other programs start as processes do.
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using AM.Stubs;
using Newtonsoft.Json.Linq;

namespace AM.Web.Imaging
{
    public static class Dns
    {
        public static Task<IPHostEntry> GetHostEntryAsync(string hostNameOrAddress)
        {
            var folder = StandInComputers.GetFolder(hostNameOrAddress);
            var registration = folder == null ? null : Path.Combine(folder, "Domain.json");
            if (registration != null && File.Exists(registration)
                && IPAddress.TryParse((string)JObject.Parse(File.ReadAllText(registration))["IpAddress"], out var address))
            {
                return Task.FromResult(new IPHostEntry { HostName = hostNameOrAddress, Aliases = new string[0], AddressList = new[] { address } });
            }

            return System.Net.Dns.GetHostEntryAsync(hostNameOrAddress);
        }
    }

    public class Process
    {
        private System.Diagnostics.Process _process;

        public ProcessStartInfo StartInfo { get; } = new ProcessStartInfo();

        public bool Start()
        {
            if (StartInfo.FileName == "ipconfig" && StartInfo.Arguments == "/flushdns")
            {
                return true;
            }

            _process = System.Diagnostics.Process.Start(StartInfo);
            return _process != null;
        }

        public void WaitForExit()
        {
            _process?.WaitForExit();
        }
    }
}
