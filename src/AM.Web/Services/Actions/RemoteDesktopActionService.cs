/*
 * Produces the text of a remote desktop connection file for one computer, addressed by the host
 * name resolved from the computer's record.
 */
using System;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Utilities.Rdp;

namespace AM.Web.Services.Actions
{
    public class RemoteDesktopActionService : IRemoteDesktopActionService
    {
        public string GetRdpFileContent(Guid environmentId, Guid computerId)
        {
            IEnvironmentManager environmentManager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);

            AmComputer computer = environmentManager.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException(string.Format("Computer with {0} not found.", computerId));
            }

            string computerName = computer.GetHostName();

            // A null or empty host name stops the call here, so the generator never receives an
            // empty address.
            if(string.IsNullOrEmpty(computerName))
            {
                throw new Exception($"Cannot resolve FQDN of the {computer.Name}.");
            }

            return RdpGenerator.GenerateContent(computerName);
        }
    }
}
