/*
 * Deletes the stored error reports of one computer. It looks the computer up in its environment's
 * repository, builds that computer's error folder under the central path, and deletes each .xml
 * file found directly in that folder.
 */
using System;
using System.IO;
using AM.Web.Utilities;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Exceptions;

namespace AM.Web.Services.Actions
{
    public class ComputerErrorService : IComputerErrorService
    {
        public void ClearErrors(Guid environmentId, Guid computerId)
        {
            IEnvironmentManager environmentManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);

            var computer = environmentManager.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException(string.Format("Computer with {0} not found.", computerId));
            }

            // The path is <central path>/<environmentId>/monitoring/systems/<computer id>/errors.
            string errorsPath = Path.Combine(AmRegistry.GetCentralPath(), environmentId.ToString(), "monitoring", "systems", computer.Id.ToString(), "errors");

            // A missing folder means there is nothing to clear, so the method returns without
            // error.
            if (Directory.Exists(errorsPath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(errorsPath);

                // This search does not recurse, so files in subfolders and files that are not .xml
                // stay in place.
                var fileInfos = directoryInfo.GetFiles("*.xml");
                foreach (var fileInfo in fileInfos)
                {
                    fileInfo.Delete();
                }
            }
        }
    }
}
