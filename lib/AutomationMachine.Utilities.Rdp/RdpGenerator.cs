/*
 * Returns the text of an .rdp file and writes no file itself. The text is a full address line with
 * the given host name, then fixed settings, each written as name:type:value and ended by CRLF; a
 * null host name appends nothing after the colon.
 */
using System.Text;

namespace AutomationMachine.Utilities.Rdp
{
    /// <summary>
    /// Writes .rdp files: the Remote Desktop connection settings to a computer.
    /// </summary>
    public static class RdpGenerator
    {
        public static string GenerateContent(string hostName)
        {
            return new StringBuilder()
                .Append("full address:s:").Append(hostName).Append("\r\n")
                .Append("screen mode id:i:2\r\n")
                .Append("use multimon:i:0\r\n")
                .Append("session bpp:i:32\r\n")
                .Append("prompt for credentials:i:1\r\n")
                .Append("authentication level:i:2\r\n")
                .Append("redirectclipboard:i:1\r\n")
                .Append("redirectprinters:i:0\r\n")
                .Append("audiomode:i:0\r\n")
                .ToString();
        }
    }
}
