/*
 * Builds an AM package for one SCCM program and stores it in the program's environment.
 * ConvertSccmProgram creates the package, names it after the program's display name, and adds an
 * action set for the deployment plugin. That set holds an action item made from the SCCM install
 * template, with its package id and program name fields filled from the program. The deployment
 * plugin's execution variable is then overridden to true for this package. Only after these steps
 * is the package added to the repository. The repository and environment are resolved on each use
 * from the model's EnvironmentId string.
 */
using System;
using System.Linq;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AM.Data.WellKnown;
using AM.Web.Models.Sccm;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services.Sccm
{
    public class SccmProgramConverter
    {
        private readonly Guid _deploymentPluginId = WellKnown.Plugins.Deployment.Id;
        private readonly Guid _deploymentPluginEnabledVariableId = WellKnown.Plugins.Deployment.ExecuteDeploymentActionsVariable.Id;
        /// <summary>
        /// Template and field ids are kept as strings and parsed back with Guid.Parse wherever they
        /// are compared or looked up.
        /// </summary>
        private readonly string _sccmInstallActionItemTemplateId = WellKnown.ActionItemTemplates.SccmInstallTemplate.Id.ToString();
        private readonly string _actionItemSccmPackageIdVariableId = WellKnown.ActionItemTemplates.SccmInstallTemplate.SccmPackageIdField.Id.ToString();
        private readonly string _actionItemSccmProgramNameVariableId = WellKnown.ActionItemTemplates.SccmInstallTemplate.SccmProgramNameField.Id.ToString();
        private readonly RootedSccmProgramModel _rootedSccmPackageModel;

        public SccmProgramConverter(RootedSccmProgramModel rootedSccmPackageModel)
        {
            _rootedSccmPackageModel = rootedSccmPackageModel;
        }

        public AmPackage ConvertSccmProgram()
        {
            // The package is fully populated first, then added to the repository.
            var package = AmPackage.NewPackage(GetEnvironmentId(), false);
            package.Name = GetConvertedPackageName(_rootedSccmPackageModel);
            AddSccmActionItem(package);
            EnableDeploymentPlugin(package);
            GetAmRepository().AddPackage(package);
            return package;
        }

        private void EnableDeploymentPlugin(AmPackage package)
        {
            var executionVariable = package.VariableHandler.GetPluginVariables(_deploymentPluginId).FirstOrDefault(v => v.Id == _deploymentPluginEnabledVariableId);
            // The override turns on deployment actions for this package alone, through package
            // scope and the package's own id as the scope element.
            var overriddenExecutionVariable = AmOverriddenVariable.OverrideVariable(executionVariable);
            overriddenExecutionVariable.Value = true;
            overriddenExecutionVariable.SetParent(package);
            overriddenExecutionVariable.Scope = AutomationMachine.Data.Scope.Package;
            overriddenExecutionVariable.ScopeElementId = package.Id;
            package.OverriddenVariables.Add(overriddenExecutionVariable);
        }

        private void AddSccmActionItem(AmPackage package)
        {
            //Add the action set
            var actionSet = AmActionSet.NewActionSet();
            actionSet.Name = "Sccm install action set";
            actionSet.Enabled = true;
            actionSet.SetParent(package);
            // The action set is bound to the deployment plugin, whose execution variable is
            // enabled below.
            actionSet.PluginId = _deploymentPluginId;
            package.ActionSets.Add(actionSet);

            //Add the templated action item and set the variable values
            var actionItemTemplate = GetAmRepository().GetActionItemTemplate(Guid.Parse(_sccmInstallActionItemTemplateId));
            // CreateInstance receives both the package and the new action set; the returned item's
            // fields are set right after.
            var actionItem = actionItemTemplate.CreateInstance(package, actionSet);
            SetValuesForSccmInstallActionItem(actionItem);
        }

        private void SetValuesForSccmInstallActionItem(AmActionItem actionItem)
        {
            // a Sccm install action item requires a package id.
            var sccmPackageIdVariable = actionItem.Variables.FirstOrDefault(v => v.Id == Guid.Parse(_actionItemSccmPackageIdVariableId));
            // A field that is not found on the item is skipped without error.
            if(sccmPackageIdVariable != null)
                sccmPackageIdVariable.Value = _rootedSccmPackageModel.PackageId;
            // a Sccm install action item also requires a filter onto the program name to reduce unexpected behavior.
            var sccmProgramNameVariable = actionItem.Variables.FirstOrDefault(v => v.Id == Guid.Parse(_actionItemSccmProgramNameVariableId));
            if(sccmProgramNameVariable != null)
                sccmProgramNameVariable.Value = _rootedSccmPackageModel.UniqueId;
        }

        public static string GetConvertedPackageName(SccmProgramModel sccmProgramModel)
        {
            // The display name is used unchanged; in the GetSccmPackages flow it has already been
            // converted to an AM-compatible name.
            return sccmProgramModel.DisplayName;
        }

        /// <summary>
        /// Each call resolves the environment's repository again through the data manager
        /// container.
        /// </summary>
        private IAMRepository GetAmRepository() => ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(GetEnvironmentId()).Repository;
        private Guid GetEnvironmentId() => AutomationMachine.Data.GuidUtilities.ParseGuid(_rootedSccmPackageModel.EnvironmentId);
    }
}
