/*
 * Connects uploaded files to the imported-file variables of plugins and packages in an
 * environment. ManageVariableUploads cleans up after a variable edit: it deletes superseded temp
 * uploads and, for an imported-file variable, the file the stored variable currently points to.
 * ImportFile turns a variable value into a stored imported file or folder, taking it from its temp
 * upload when one exists under the value's id and otherwise copying the already stored item under
 * a new id. Temp folders are removed through the injected IAmFileService, and repositories are
 * looked up per environment through the application context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AM.Web.Models;
using AM.Web.Models.Imaging;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;

namespace AM.Web.Services.File
{
    public class FileVariableService : IFileVariableService
    {
        private readonly IAmFileService _fileService;

        public FileVariableService(IAmFileService fileService)
        {
            _fileService = fileService;
        }

        public void ManageVariableUploads(AmImportedFileVariableModel importedFileVariable)
        {
            var uploadInfo = importedFileVariable.UploadInfo;
            IAMRepository repository = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(GuidUtilities.ParseGuid(uploadInfo.EnvironmentId)).Repository;
            bool hasFileUpload = importedFileVariable.Type == AmVariableType.ImportedFile;
            // Every upload id except the last is superseded and deleted: with ids [a, b, c], a and
            // b go and c is kept. An empty list gives Take(-1), which yields nothing.
            IEnumerable<string> uploadIdsForDeletion = uploadInfo.UploadIds.Take(uploadInfo.UploadIds.Length - 1);
            DeleteTempUploads(uploadIdsForDeletion);
            var uploadId = uploadInfo.UploadIds.LastOrDefault();
            if (uploadId != null)
            {
                // Only an imported-file variable with at least one upload has its previous file
                // dropped from the repository. That file is found through the variable's origin id
                // and its own id.
                if (hasFileUpload)
                {
                    IAmVariablesContainer variableParent = GetVariableParent(repository, importedFileVariable.OriginId);
                    AmVariable variableToDelete = GetVariable(variableParent, importedFileVariable.Id);
                    if (variableToDelete != null && variableToDelete.Value is ImportedFile fileVariable)
                    {
                        repository.DeleteImportedFile(fileVariable);
                    }
                }
            }
        }

        public ImportedFileSystemObject ImportFile(Guid environmentId, ImportedFileSystemObject variableValue)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;
            string uploadId = variableValue.Id.ToString();
            // An existing temp folder named after the value's id marks a fresh upload; otherwise
            // the value refers to an item that is already stored.
            bool hasUploads = Directory.Exists(AmTemp.GetTempPath(uploadId));
            // Uploaded content is looked up in that folder by the value's name.
            string sourcePath = hasUploads ? Path.Combine(AmTemp.GetTempPath(uploadId), variableValue.Name) : repository.GetImportedFileSystemObjectPath(variableValue);
            ImportedFileSystemObject importedFileObject = null;
            if (hasUploads)
            {
                if (variableValue is ImportedFile file)
                {
                    importedFileObject = repository.ImportFile(sourcePath, file.ExtensionFilter, variableValue.PackageGuid, Guid.Empty);
                }
                else if (variableValue is ImportedFolder)
                {
                    importedFileObject = repository.ImportFolder(sourcePath, variableValue.PackageGuid, Guid.Empty);
                }
                // The temp folder is deleted only after the repository import has read from it.
                _fileService.Delete(uploadId);
            }
            else
            {
                Guid newId = Guid.NewGuid();
                var name = Path.GetFileNameWithoutExtension(variableValue.Name);
                // The copy branch duplicates a stored item under a new id. For example, setup.msi
                // becomes setup.<newId>.msi, while a folder value is given a .zip extension.
                var extension = variableValue is ImportedFile ? Path.GetExtension(variableValue.Name) : ".zip";
                var destinationDir = GetDestinationDirectory(repository, environmentId, variableValue);
                var destinationPath = Path.Combine(destinationDir, $"{name}.{newId}{extension}");
                // File.Copy without overwrite throws if the target already exists; the new id in
                // the name keeps targets distinct.
                System.IO.File.Copy(sourcePath, destinationPath);

                if (variableValue is ImportedFile)
                {
                    importedFileObject = new ImportedFile
                    {
                        Id = newId,
                        PackageGuid = variableValue.PackageGuid,
                        ExtensionFilter = ((ImportedFile)variableValue).ExtensionFilter,
                        Name = variableValue.Name
                    };
                }
                else if (variableValue is ImportedFolder)
                {
                    importedFileObject = new ImportedFolder
                    {
                        Id = newId,
                        PackageGuid = variableValue.PackageGuid,
                        Name = variableValue.Name
                    };
                }
            }

            // Null when the value is neither an ImportedFile nor an ImportedFolder.
            return importedFileObject;
        }

        private IAmVariablesContainer GetVariableParent(IAMRepository repository, string parentId)
        {
            // The id is tried as a plugin first, then as a package; the result is null when it
            // matches neither.
            AmPlugin plugin = repository.GetPlugin(GuidUtilities.ParseGuid(parentId));
            if (plugin != null)
            {
                return plugin;
            }
            AmPackage package = repository.GetPackage(GuidUtilities.ParseGuid(parentId));
            if (package != null)
            {
                return package;
            }
            return null;
        }

        private AmVariable GetVariable(IAmVariablesContainer parent, string variableId)
        {
            if (parent != null)
            {
                // Global variables are searched before private ones, and the id string is parsed
                // again for each comparison.
                return parent.GlobalVariables.FirstOrDefault(v => v.Id == GuidUtilities.ParseGuid(variableId)) ??
                       parent.PrivateVariables.FirstOrDefault(v => v.Id == GuidUtilities.ParseGuid(variableId));
            }

            return null;
        }

        private string GetDestinationDirectory(IAMRepository repository, Guid environmentId, ImportedFileSystemObject fsObject)
        {
            var variableParentId = fsObject.PackageGuid;
            var destinationDir = string.Empty;
            // Plugin files go to the environment's shared config\files folder under the central
            // path, and package files go to config\packages\<package id>\Files. An id that matches
            // neither gives an empty string.
            var plugin = repository.GetPlugin(variableParentId);
            if (plugin != null)
            {
                destinationDir = Path.Combine(AmRegistry.GetCentralPath(), environmentId.ToString(), "config", "files");
            }

            if (string.IsNullOrEmpty(destinationDir))
            {
                var package = repository.GetPackage(variableParentId);
                if (package != null)
                {
                    destinationDir =
                        Path.Combine(AmRegistry.GetCentralPath(), environmentId.ToString(), "config", "packages", package.Id.ToString(), "Files");
                }
            }

            return destinationDir;
        }

        private void DeleteTempUploads(IEnumerable<string> uploadIds)
        {
            // Each superseded id is passed to the file service's Delete in turn.
            foreach (var uploadId in uploadIds)
            {
                _fileService.Delete(uploadId);
            }
        }
    }
}
