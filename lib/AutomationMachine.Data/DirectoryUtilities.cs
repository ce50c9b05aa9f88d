/*
 * Thin wrappers over System.IO for folder checks, plus recursive copying. CopyDirectory walks
 * every file below the source, recreates its relative path under the target and overwrites
 * existing files. When an AMProgress is given, it updates that count after each copy.
 */
using System.IO;
using AutomationMachine.Data.Threading;

namespace AutomationMachine.Data
{
    public static class DirectoryUtilities
    {
        public static void EnsureDirectoryCreated(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static bool DoesDirectoryExist(string path)
        {
            return Directory.Exists(path);
        }

        public static string[] GetDirectoryFiles(string path)
        {
            return Directory.GetFiles(path);
        }

        /// <summary>
        /// Copies a folder with all it holds, reporting each file copied.
        /// </summary>
        public static void CopyDirectory(string source, string target, AMProgress progress, string message)
        {
            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            if (progress != null)
            {
                // The total is set once from the full recursive file list before any copy, so it
                // is known before the first report.
                progress.TotalCount = files.Length;
            }

            foreach (var file in files)
            {
                // GetRelativePath keeps subfolders: source C:\a with file C:\a\b\c.txt gives
                // target\b\c.txt.
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                // Needed for the target and each of its subfolders, because File.Copy does not
                // create folders.
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
                if (progress != null)
                {
                    progress.CurrentCount++;
                    progress.Report(message);
                }
            }
        }
    }

    public static class FileUtilities
    {
        /// <summary>
        /// Copies a file into a folder, keeping its name.
        /// </summary>
        public static void CopyFile(string sourceFile, string targetFolder)
        {
            Directory.CreateDirectory(targetFolder);
            File.Copy(sourceFile, Path.Combine(targetFolder, Path.GetFileName(sourceFile)), true);
        }
    }
}
