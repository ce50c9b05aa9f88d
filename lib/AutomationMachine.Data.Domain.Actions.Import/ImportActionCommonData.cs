using System.Collections.Generic;

namespace AutomationMachine.Data.Domain.Actions.Import
{
    /// <summary>
    /// What an import needs: the archive, the objects not to import, and whether existing objects are overwritten.
    /// </summary>
    public class ImportActionCommonData
    {
        public ImportActionCommonData(string filePath, List<string> excludedObjectIds, bool overwrite)
        {
            FilePath = filePath;
            ExcludedObjectIds = excludedObjectIds ?? new List<string>();
            Overwrite = overwrite;
        }

        public string FilePath { get; }

        public List<string> ExcludedObjectIds { get; }

        public bool Overwrite { get; }
    }
}
