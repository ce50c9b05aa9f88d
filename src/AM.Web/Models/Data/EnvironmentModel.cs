/*
 * Flattens an AmEnvironment into a view model whose Id is a string, through FromAmEnvironment. It
 * also derives two read-only values from Id on each read: a quoted command line that starts the
 * desktop executable under the registry's central path, and whether Id has the form of a template
 * environment.
 */
using System;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models.Environment;

namespace AM.Web.Models.Data
{
    public class EnvironmentModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public EnvironmentType Type { get; set; }
        public string Version { get; set; }
        public string Prefix { get; set; }
        public string Description { get; set; }
        public string DtapId { get; set; }
        public bool IsReportingEnabled { get; set; }

        /// <summary>
        /// The executable path is quoted so its spaces survive. For example, a central path C:\AM
        /// and Id abc give "C:\AM\abc\bin\Automation Machine.exe" -Environment abc. The registry is
        /// queried on every get.
        /// </summary>
        public string WinFormsUiPath
        {
            get { return $"\"{AmRegistry.GetCentralPath() + $"\\{Id}\\bin\\Automation Machine.exe"}\" -Environment {Id}"; }
        }

        public bool IsTemplateEnvironment
        {
            get
            {
                if (!string.IsNullOrEmpty(Id))
                {
                    if (Guid.Empty.ToString() != Id)
                    {
                        // This is true only when Id is non-empty, is not the all-zero Guid text,
                        // and starts with four zero groups. So only the last group may be
                        // non-zero. For example, 00000000-0000-0000-0000-000000000001 is true.
                        return Id.StartsWith("00000000-0000-0000-0000-");
                    }
                }

                return false;
            }
        }

        public static EnvironmentModel FromAmEnvironment(AmEnvironment amEnvironment)
        {
            // Version becomes text and DtapId is set to empty rather than taken from the source.
            // Id uses Guid.ToString, which keeps the hyphenated lowercase form that
            // IsTemplateEnvironment checks.
            return new EnvironmentModel
            {
                Name = amEnvironment.Name,
                Id = amEnvironment.Id.ToString(),
                Prefix = amEnvironment.Prefix,
                Version = amEnvironment.Version.ToString(),
                Description = amEnvironment.Description,
                Type = amEnvironment.Type,
                DtapId = string.Empty,
                IsReportingEnabled = amEnvironment.IsReportingEnabled,
            };
        }
    }
}
