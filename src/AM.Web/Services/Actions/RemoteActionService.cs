/*
 * Runs a named remote command against one computer and pushes its progress to clients. The command
 * is built from the computer's record, its collection's service account and the command name. Its
 * change notifications are then wired to the SignalR group named by the subscriber id, and a
 * progress task is registered for that subscriber. The command runs synchronously, and the
 * progress task is finished afterwards whether or not the command throws.
 */
using System;
using System.Threading.Tasks;
using AM.Actions.Remote;
using AM.Web.Hubs;
using AM.Web.Imaging;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Exceptions;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;

namespace AM.Web.Services.Actions
{
    public class RemoteActionService : IRemoteActionService
    {
        private readonly IProgressTaskManager _progressTaskManager;
        private readonly IHubContext<ProgressHub> _progressHubContext;

        public RemoteActionService(IProgressTaskManager progressTaskManager, IHubContext<ProgressHub> progressHubContext)
        {
            _progressTaskManager = progressTaskManager;
            _progressHubContext = progressHubContext;
        }
        
        public Task Execute(Guid environmentId, Guid computerId, string commandName, string subscriberId, Guid actionId)
        {
            return ExecuteCommand(environmentId, computerId, commandName, subscriberId, actionId);
        }

        private async Task ExecuteCommand(Guid environmentId, Guid computerId, string commandName, string subscriberId, Guid actionId)
        {
            // Lookup failures throw here, before any handler or progress task exists.
            var command = CreateAmRemoteCommandInstance(environmentId, computerId, commandName, actionId);

            // The handler is attached before the command runs. Each notification is serialized to
            // JSON and sent to the subscriber's group as "SendNotification", and the handler
            // blocks until that send completes.
            command.OnChange += n =>
            {
                var notification = JsonConvert.SerializeObject(n);
                _progressHubContext.Clients.Group(subscriberId).SendAsync("SendNotification", notification).Wait();
            };

            // The task must exist before Execute so that the reporter can be bound to it.
            ProgressTask task = await _progressTaskManager.AddProgressTask(subscriberId);
            command.ProgressReporter = new ProgressReporter(task);

            try
            {
                command.Execute();
            }
            finally
            {
                // This runs whether Execute succeeds or throws, so the subscriber's task is always
                // closed while any exception still propagates.
                await _progressTaskManager.Finish(task.Id);
            }
        }

        private IAmRemoteCommand CreateAmRemoteCommandInstance(Guid environmentId, Guid computerId, string commandId, Guid actionId)
        {
            var environmentOrchestrator = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);

            var computer = environmentOrchestrator.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException(string.Format("Computer with {0} not found.", computerId));
            }

            var collection = AmCollection.GetCollection(computer.CollectionId, environmentId);
            var pluginVariablesHandler = new ImageCreationPluginVariablesHandler();
            // The service account comes from the collection's settings and is used by every
            // command type below.
            Credentials serviceAccount = pluginVariablesHandler.GetServiceAccount(collection);
            return GetCommand(commandId, environmentId, computer, serviceAccount, actionId);
        }

        private IAmRemoteCommand GetCommand(string commandId, Guid environmentId, AmComputer computer, Credentials serviceAccount, Guid actionId)
        {
            string computerName = computer.GetHostName();
            IAmRemoteCommand command;

            // "initialize-am" and "initialize-am-no-reboot" both build an initialize command, and
            // the flag passed to storage is true only for "initialize-am". "test-machine" takes
            // actionId through its constructor. Any other name is used as a key into
            // CommandStorage.Commands.
            switch (commandId)
            {
                case "initialize-am":
                case "initialize-am-no-reboot":
                    command = new AmRemoteInitializeCommand(computer.Id, computerName, serviceAccount, CommandStorage.GetInitializeAmCommand(environmentId, commandId == "initialize-am"))
                    {
                        Id = actionId
                    };
                    break;
                case "test-machine":
                    command = new TestConnectionCommand(actionId, computer.Id, computer.Name, computerName, serviceAccount);
                    break;
                default:
                    command = new AmRemoteCommand(computer.Id, computerName, serviceAccount, CommandStorage.Commands[commandId])
                    {
                        Id = actionId
                    };
                    break;
            }

            return command;
        }
    }
}
