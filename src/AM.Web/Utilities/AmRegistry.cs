/*
 * Reads the install path from a fixed local-machine registry key. It returns an empty string when
 * the value is missing and null when the key is missing.
 */
using Microsoft.Win32;

namespace AM.Web.Utilities
{
    using System;

    public class AmRegistry
    {
        public static string GetCentralPath()
        {
            var retVal = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Automation Machine", "InstallPath",
                String.Empty);
            return (string)retVal;
        }
    }
}
