using System.IO;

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
    }
}
