/*
 * Reads and resets package tracking data on a remote computer through PowerShell remoting. Both
 * public methods resolve the computer, take the service account from its collection, open a remote
 * runspace with CredSSP connection info and run a script from CommandStorage. After the run, the
 * first record in the error stream is rethrown as an exception. GetTrackingData turns the nested
 * PowerShell collections it gets back into TrackingDataItem objects. ResetTrackingData builds its
 * script by inserting quoted, comma-separated lists of package and action ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using AM.Actions.Remote;
using AM.Web.Imaging;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Tracking;
using AutomationMachine.Data.Types;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities;
using Newtonsoft.Json;
using PowerShell = System.Management.Automation.PowerShell;

namespace AM.Web.Services.Actions
{
    public class TrackingDataService : ITrackingDataService
    {
        public async Task<IEnumerable<TrackingDataItem>> GetTrackingData(Guid environmentId, Guid computerId)
        {
            IEnvironmentManager environmentOrchestrator = ApplicationContext.Current
                                                                            .GetContext<IDataManagerContainer>()
                                                                            .GetById(environmentId);
            var computer = environmentOrchestrator.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException($"Computer with {computerId} not found");
            }

            // The collection found here supplies the credentials for the remote session.
            AmCollection amCollection = AmCollection.GetCollection(computer.CollectionId, environmentId);

            var pluginVariablesHandler = new ImageCreationPluginVariablesHandler();
            Credentials serviceAccount = pluginVariablesHandler.GetServiceAccount(amCollection);
            string computerName = computer.GetHostName();
            // The host name and the service account make up the connection. CredSSP lets the
            // remote script pass these credentials on to further machines.
            var connInfo = CredSspConnectionBuilder.BuildConnectionInfo(computerName, serviceAccount);

            using Runspace remoteRunspace = RunspaceFactory.CreateRunspace(new AMPSHost(new AMPSHostDefaultUI(), "CustomPSHost"), connInfo);
            // The runspace is opened before any script runs, and the using declaration closes the
            // remote session when the method ends.
            remoteRunspace.Open();
            remoteRunspace.CreatePipeline();

            using (PowerShell psRemoteExecutor = PowerShell.Create())
            {
                // Binding to the remote runspace makes the script run on the target computer
                // instead of locally.
                psRemoteExecutor.Runspace = remoteRunspace;
                psRemoteExecutor.AddScript(CommandStorage.Commands["track-data"]);

                try
                {
                    // Invoke blocks, so it runs on a thread-pool task to keep the caller's await
                    // asynchronous.
                    var invokeResult = await Task.Run(() => psRemoteExecutor.Invoke());

                    // Non-terminating errors do not make Invoke throw. This check turns the first
                    // such error into an exception, and any later errors are dropped.
                    if (psRemoteExecutor.Streams.Error.Any())
                    {
                        var error = psRemoteExecutor.Streams.Error.First();
                        throw error.Exception;
                    }

                    return GetTrackingDataFromPsObject(invokeResult);
                }
                catch (Exception ex)
                {
                    string errorResult = "Invokation error: " + ex.Message + " / " + ex.StackTrace;
                    throw ex;
                }
            }
        }

        /// <summary>
        /// The lookup and connection steps match GetTrackingData. Only the script differs, and the
        /// script's output is ignored.
        /// </summary>
        public async Task ResetTrackingData(Guid environmentId, Guid computerId, string[] actionIds, string[] packageIds)
        {
            IEnvironmentManager environmentOrchestrator = ApplicationContext.Current
                                                                            .GetContext<IDataManagerContainer>()
                                                                            .GetById(environmentId);
            var computer = environmentOrchestrator.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException($"Computer with {computerId} not found");
            }

            AmCollection amCollection = AmCollection.GetCollection(computer.CollectionId, environmentId);

            var pluginVariablesHandler = new ImageCreationPluginVariablesHandler();
            Credentials serviceAccount = pluginVariablesHandler.GetServiceAccount(amCollection);
            string computerName = computer.GetHostName();
            var connInfo = CredSspConnectionBuilder.BuildConnectionInfo(computerName, serviceAccount);

            using Runspace remoteRunspace = RunspaceFactory.CreateRunspace(new AMPSHost(new AMPSHostDefaultUI(), "CustomPSHost"), connInfo);
            remoteRunspace.Open();
            remoteRunspace.CreatePipeline();

            using (PowerShell psRemoteExecutor = PowerShell.Create())
            {
                psRemoteExecutor.Runspace = remoteRunspace;
                // The template's {0} receives the package ids and {1} the action ids, each quoted
                // and joined by commas. For example, packageIds [a, b'c] and actionIds [x] give
                // 'a','b''c' and 'x'. Empty arrays give empty strings, and a null array throws
                // before the script runs.
                var commandscript = string.Format(CommandStorage.Commands["reset-track-data"], string.Join(",", packageIds.Select(p => QuoteForPowerShell(p))), string.Join(",", actionIds.Select(a => QuoteForPowerShell(a))));
                psRemoteExecutor.AddScript(commandscript);

                try
                {
                    await Task.Run(() => psRemoteExecutor.Invoke());

                    // Success is decided only by the error stream.
                    if (psRemoteExecutor.Streams.Error.Any())
                    {
                        var error = psRemoteExecutor.Streams.Error.First();
                        throw error.Exception;
                    }

                    return;
                }
                catch (Exception ex)
                {
                    string errorResult = "Invokation error: " + ex.Message + " / " + ex.StackTrace;
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Escapes quote characters and wraps the value in single quotes, so each id reaches
        /// PowerShell as a literal string. A null value becomes ''.
        /// </summary>
        private static string QuoteForPowerShell(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        /// <summary>
        /// Each returned object is expected to wrap an ArrayList of items with Id, Name, Category
        /// and ActionSets. Action sets carry Id, Name, Completed and Actions, and actions carry Id,
        /// Name and Completed. Completed arrives as a string, and bool.Parse accepts only "true" or
        /// "false" in any letter case.
        /// </summary>
        private static List<TrackingDataItem> GetTrackingDataFromPsObject(IEnumerable<PSObject> psObjects)
        {
            var resultObjects = new List<TrackingDataItem>();

            // Flattens the ArrayList of every output object into one list of item objects. An
            // output whose base object is not an ArrayList becomes null and fails at ToArray.
            foreach (var topLevelPsObject in psObjects.Select(a => a.BaseObject as ArrayList).SelectMany(p => p.ToArray()).Cast<PSObject>().ToList())
            {
                var trackingDataItem = new TrackingDataItem()
                {
                    Id = (string)topLevelPsObject.Properties["Id"].Value,
                    Name = (string)topLevelPsObject.Properties["Name"].Value,
                    Category = (string)topLevelPsObject.Properties["Category"].Value
                };

                var psActionSetsObj = AmPowerShellUtilities.GetPsObjectList(topLevelPsObject.Properties["ActionSets"].Value)
                                                           .Select(a => a.BaseObject as ArrayList).ToList();

                var actionSetList = psActionSetsObj.SelectMany(a => a.ToArray()).Cast<PSObject>()
                                                   .Select(psActionSetObject => new TrackingActionSet()
                                                   {
                                                       Id = (string)psActionSetObject.Properties["Id"].Value,
                                                       Name = (string)psActionSetObject.Properties["Name"].Value,
                                                       Completed = bool.Parse((string)psActionSetObject.Properties["Completed"].Value),
                                                       Actions = AmPowerShellUtilities.GetPsObjectList(psActionSetObject.Properties["Actions"].Value)
                                                                                      .Select(a => a.BaseObject as ArrayList)
                                                                                      .Where(a => a != null)
                                                                                      .SelectMany(a => a.ToArray()).Cast<PSObject>().Select(pso => new TrackingAction()
                                                                                      {
                                                                                          Id = (string)pso.Properties["Id"].Value,
                                                                                          Name = (string)pso.Properties["Name"].Value,
                                                                                          Completed = bool.Parse((string)pso.Properties["Completed"].Value)
                                                                                      })
                                                   }).ToList();

                trackingDataItem.ActionSets = actionSetList;
                resultObjects.Add(trackingDataItem);
            }

            return resultObjects;
        }
    }
}
