using AM.Web.Models;
using AutomationMachine.Data.Types;
using System;

namespace AM.Web.Services.File
{
    /// <summary>
    /// Saving of imported file to temporary location, cleaning up expired files.
    /// </summary>
    public interface IFileVariableService
    {
        /// <summary>
        /// Processes uploaded file variables.
        /// </summary>
        /// <param name="importedFileVariable">Model of the variable.</param>
        void ManageVariableUploads(AmImportedFileVariableModel importedFileVariable);

        /// <summary>
        /// Imports the file.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="originalValue">The original value.</param>
        ImportedFileSystemObject ImportFile(Guid environmentId, ImportedFileSystemObject originalValue);
    }
}
