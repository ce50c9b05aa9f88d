/*
 * Forwards the given environment id to the static EnvironmentsInfoUtilities.Initialize call and
 * keeps no state of its own.
 */
using AutomationMachine.Data;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;

namespace AM.Web.Services
{
    public class DataPortalEnvironmentService : IDataPortalEnvironmentService
    {
        public void Initialize(string environmentId)
        {
            EnvironmentsInfoUtilities.Initialize(environmentId, "");
        }
    }
}
