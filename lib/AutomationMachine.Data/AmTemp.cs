/*
 * Builds paths in a temp folder under the central install path read from the registry. Only
 * NewTempFile and NewTempZipFile create that folder, so GetTempPath alone gives no promise that it
 * exists. The delete methods skip missing files and folders instead of throwing.
 */
using System;
using System.IO;

namespace AutomationMachine.Data
{
    /// <summary>
    /// The temp folder of Automation Machine: uploads, exports and downloads live directly under one root.
    /// </summary>
    public static class AmTemp
    {
        public static string GetTempPath()
        {
            return Path.Combine(DataFilePath.GetCentralPath(), "temp");
        }

        public static string GetTempPath(string name)
        {
            return Path.Combine(GetTempPath(), name);
        }

        public static string NewTempFile(string name)
        {
            // This creates the temp folder itself, not the file; the caller writes the file at the
            // returned path.
            DirectoryUtilities.EnsureDirectoryCreated(GetTempPath());
            return GetTempPath(name);
        }

        public static string NewTempZipFile(string name = null)
        {
            return NewTempFile((name ?? Guid.NewGuid().ToString()) + ".zip");
        }

        public static void DeleteTempFile(string name)
        {
            var path = GetTempPath(name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive);
            }
        }
    }
}
