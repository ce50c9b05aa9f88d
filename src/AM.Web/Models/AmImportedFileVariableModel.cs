/*
 * Variable model extended with upload information for variables imported from a file.
 */
using AM.Web.Models.File;
using AM.Web.Models.Variables;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models
{
    public class AmImportedFileVariableModel : AmVariableModel
    {
        public UploadedVariableInfo UploadInfo { get; set; }
    }
}
