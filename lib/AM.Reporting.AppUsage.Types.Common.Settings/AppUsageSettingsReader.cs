using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AM.Reporting.AppUsage.Types.Common.Settings
{
    /// <summary>
    /// Reads a tenant's application report settings, DTAP/{tenant id}_AppReport.xml in the central folder:
    /// &lt;AppReport&gt;&lt;ExcludedApplication&gt;C:\Windows\explorer.exe&lt;/ExcludedApplication&gt;...&lt;/AppReport&gt;
    /// </summary>
    public static class AppUsageSettingsReader
    {
        /// <summary>
        /// The paths of the applications left out of the reports; none when the tenant has no settings file.
        /// </summary>
        public static IEnumerable<string> ReadApplicationExclusionList(string xmlFilePath)
        {
            if (!File.Exists(xmlFilePath))
            {
                return new List<string>();
            }

            return XDocument.Load(xmlFilePath).Descendants("ExcludedApplication")
                            .Select(e => e.Value.Trim())
                            .Where(v => v.Length > 0)
                            .ToList();
        }
    }
}
