/*
 * Derives data paths from the InstallPath value under the Automation Machine registry key;
 * database files sit in its db subfolder.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AutomationMachine.Data
{
    public static class DataFilePath
    {
        public static string GetCentralPath()
        {
            return (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Automation Machine", "InstallPath", String.Empty);
        }

        public static string GetServersidePathToDb(string dbFileName)
        {
            return Path.Combine(GetCentralPath(), "db", dbFileName);
        }
    }
}
