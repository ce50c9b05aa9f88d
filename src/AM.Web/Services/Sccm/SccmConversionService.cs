/*
 * Finds connection details for an SCCM server, lists its programs, and turns a chosen program into
 * an AM package. GetServerConnectionInfo reads the host and credentials variables of the SCCM
 * connector plugin, either from a collection's plugin variables or from the plugin's global
 * variables in the environment. GetSccmPackages queries the server through SccmConnectorFacade and
 * rewrites each display name into an AM-compatible package name. Unless told otherwise, it then
 * drops programs whose converted name matches a package already in the environment.
 * ConvertSccmProgramToAmPackage delegates to SccmProgramConverter and maps the new package's
 * global variables into a view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Variables;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Data.Types;
using AM.Data.WellKnown;
using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Sccm;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using AutomationMachine.SccmConnector;
using AutomationMachine.SccmConnector.Models;
using AutomationMachine.SccmConnector.Utilities;

namespace AM.Web.Services.Sccm
{
    public class SccmConversionService : ISccmConversionService
    {
        /// <summary>
        /// Ids of the SCCM connector plugin and of its host and credentials variables, looked up in
        /// both the collection and the plugin paths.
        /// </summary>
        private readonly Guid _sccmPluginId = WellKnown.Plugins.SccmConnector.Id;
        private readonly Guid _sccmServerCredentialsVariableId = WellKnown.Plugins.SccmConnector.SccmServerCredentialsVariable.Id;
        private readonly Guid _sccmServerHostVariableId = WellKnown.Plugins.SccmConnector.SccmServerHostVariable.Id;
        /// <summary>
        /// Filled with the id of the variable that could not be found.
        /// </summary>
        private const string MissingVariableMessage = "Variable under id '{0}' not found.";

        public SccmConnectionInfo GetServerConnectionInfo(CollectionIdentifier collectionIdentifier)
        {
            // An empty collection id selects the environment-wide plugin settings; any other id
            // reads the variables visible to that collection.
            return collectionIdentifier.CollectionId == Guid.Empty ? GetConnectionInfoFromPlugin(collectionIdentifier.EnvironmentId) : GetConnectionInfoFromCollection(collectionIdentifier);
        }

        private SccmConnectionInfo GetConnectionInfoFromCollection(CollectionIdentifier collectionIdentifier)
        {
            // Resolves the environment's data manager by id, then loads the collection from its
            // repository.
            var amCollection = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetById(collectionIdentifier.EnvironmentId)
                .Repository.GetCollection(collectionIdentifier.CollectionId);
            var connectionInfo = new SccmConnectionInfo();
            var sccmConnectionInfoVariable = amCollection.VariableHandler.GetPluginVariables(_sccmPluginId).FirstOrDefault(v => v.Id == _sccmServerHostVariableId);
            // A missing host variable throws ObjectNotFoundException carrying the variable's id.
            if (sccmConnectionInfoVariable == null)
            {
                throw new ObjectNotFoundException(string.Format(MissingVariableMessage, _sccmServerHostVariableId));
            }

            connectionInfo.Server = sccmConnectionInfoVariable.Value.ToString();

            var sccmConnectionCredentialsVariable = amCollection.VariableHandler.GetPluginVariables(_sccmPluginId).FirstOrDefault(v => v.Id == _sccmServerCredentialsVariableId);
            if (sccmConnectionCredentialsVariable == null)
            {
                throw new ObjectNotFoundException(string.Format(MissingVariableMessage, _sccmServerCredentialsVariableId));
            }
            // A credentials value that is not a Credentials instance leaves User and Password
            // unset and returns only the server. The plugin path throws in that case instead.
            if (sccmConnectionCredentialsVariable.Value is Credentials credentials)
            {
                connectionInfo.User = credentials.UserName;
                connectionInfo.Password = credentials.Password;
            }
            return connectionInfo;
        }

        private SccmConnectionInfo GetConnectionInfoFromPlugin(Guid environmentId)
        {
            var sccmPlugin = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetById(environmentId)
                .Repository.GetPlugin(_sccmPluginId);

            // The host is read with ToString on the global variable's value.
            var serverAddress = sccmPlugin.GlobalVariables.GetItem(_sccmServerHostVariableId).Value.ToString();
            var connectionCredentials = sccmPlugin.GlobalVariables.GetItem(_sccmServerCredentialsVariableId).Value;

            // A null or non-Credentials value fails this pattern match, so an unconfigured plugin
            // raises InvalidOperationException naming the environment.
            if (!(connectionCredentials is Credentials credentials))
                throw new InvalidOperationException($"Sccm connector plugin is not configured for environment '{environmentId}'.");

            return new SccmConnectionInfo { Server = serverAddress, User = credentials.UserName, Password = credentials.Password };
        }

        public SccmProgramsModel GetSccmPackages(SccmProgramsQuerySettings programQuerySettings, bool excludeExistingSccmPackages = true)
        {
            var sccmConnectorFacade = new SccmConnectorFacade();
            // Copies the caller-supplied server, user and password into the connector's input
            // type.
            var inPutInfo = new InboundServerVariables { Password = programQuerySettings.Password, ServerUrl = programQuerySettings.Server, UserName = programQuerySettings.User };
            var programs = sccmConnectorFacade.GetAllSccmPrograms(inPutInfo);

            var sccmProgramsModel = new SccmProgramsModel();
            // Each program keeps its package id and unique id; only the display name is changed
            // afterwards.
            sccmProgramsModel.SccmPrograms.AddRange(programs.Select(programModel => new SccmProgramModel
            {
                DisplayName = programModel.GetDisplayName(),
                PackageId = programModel.PackageId,
                UniqueId = programModel.UniqueId
            }));
            // Renaming happens before exclusion, so existing packages are compared against the
            // converted names.
            AdaptProgramNamesToAm(sccmProgramsModel.SccmPrograms);
            if (excludeExistingSccmPackages)
                ExcludeAmPackagesExistingInEnvironment(sccmProgramsModel, GuidUtilities.ParseGuid(programQuerySettings.EnvironmentId));
            return sccmProgramsModel;
        }

        private static void AdaptProgramNamesToAm(List<SccmProgramModel> sccmPrograms)
        {
            sccmPrograms.ForEach(p => p.DisplayName = AmPackage.GetAmCompatiblePackageNameFrom(p.DisplayName));
        }

        private static void ExcludeAmPackagesExistingInEnvironment(SccmProgramsModel sccmProgramsModel, Guid environmentId)
        {
            var existingPackageNames = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository.GetAllPackages().Select(p => p.Name);
            // Matching uses string ==, an exact, case-sensitive ordinal comparison of the
            // converted display name and the existing package name.
            sccmProgramsModel.SccmPrograms.RemoveAll(sccmPackage => existingPackageNames.Any(existingName => existingName == sccmPackage.DisplayName));
        }


        public AmVariablesContainerModel ConvertSccmProgramToAmPackage(RootedSccmProgramModel rootedSccmPackageModel)
        {
            // The converter also adds the new package to the environment's repository, so this
            // call stores a package and does not just build a preview.
            var converter = new SccmProgramConverter(rootedSccmPackageModel);
            var amConvertedPackage = converter.ConvertSccmProgram();
            return new AmVariablesContainerModel
            {
                Id = amConvertedPackage.Id.ToString(),
                Name = amConvertedPackage.Name,
                IsSccmProgram = true,
                AmVariableModels = amConvertedPackage.GlobalVariables.Select(AmVariableModel.CreateAmVariableModel).ToList()
            };
        }
    }
}
