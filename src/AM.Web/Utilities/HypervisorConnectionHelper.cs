/*
 * Builds hypervisor connection details from one of two sources. A non-empty CollectionId reads the
 * connection from that collection's variables, and certificate handling then comes from a global
 * variable of the hypervisor plugin. An empty CollectionId uses the environment-wide server
 * configuration of the plugin, including its own certificate setting. The two Guid overloads wrap
 * their arguments in a CollectionIdentifier and go through the same method.
 */
using System;
using System.Linq;
using AM.Web.Imaging;
using AM.Web.Models.Utilities;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Hypervisor.Entities;
using WellKnown = AM.Data.WellKnown.WellKnown;

namespace AM.Web.Utilities
{
    public class HypervisorConnectionHelper
    {
        /// <summary>
        /// One handler instance is shared by every call of this class.
        /// </summary>
        private static readonly ImageCreationPluginVariablesHandler VariableHandler = new ImageCreationPluginVariablesHandler();

        public static ConnectionInfo GetConnectionInfo(CollectionIdentifier model)
        {
            ConnectionInfo connectionInfo;
            // Guid.Empty, the value of an unset CollectionId, selects the environment-wide
            // configuration in the else branch.
            if (model.CollectionId != Guid.Empty)
            {
                var collection = AmCollection.GetCollection(model.CollectionId, model.EnvironmentId);
                connectionInfo = VariableHandler.GetConnectionInfo(collection);
                var plugin = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, model.EnvironmentId);
                var serverAcceptAllCertificates = plugin.GlobalVariables.FirstOrDefault(v =>
                    v.Id == WellKnown.Plugins.Hypervisor.ServerAcceptAllCertificatesVariable.Id);
                // Value is unboxed to bool?. When the variable is missing or its value is null the
                // result is true, so certificate errors are ignored by default. A value that is
                // not a bool makes the cast throw InvalidCastException.
                var acceptAllCertificates = (bool?)serverAcceptAllCertificates?.Value ?? true;
                connectionInfo.IgnoreCertificateErrors = acceptAllCertificates;
            }
            else
            {
                var vCenterConfiguration = ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(model.EnvironmentId);
                connectionInfo = new ConnectionInfo()
                {
                    User = vCenterConfiguration.ServiceAccount,
                    Password = vCenterConfiguration.ServiceAccountPassword,
                    Server = vCenterConfiguration.Server,
                    IgnoreCertificateErrors = vCenterConfiguration.AcceptAllCertificates
                };
            }
            return connectionInfo;
        }

        public static ConnectionInfo GetConnectionInfo(Guid environmentId)
        {
            // CollectionId stays Guid.Empty, so this overload always takes the environment-wide
            // branch.
            return GetConnectionInfo(new CollectionIdentifier{EnvironmentId = environmentId});
        }

        public static ConnectionInfo GetConnectionInfo(Guid environmentId, Guid recipeId)
        {
            // recipeId is used as the collection id, so an empty recipeId also falls back to the
            // environment-wide branch.
            return GetConnectionInfo(new CollectionIdentifier{ CollectionId = recipeId, EnvironmentId = environmentId});
        }
    }
}
