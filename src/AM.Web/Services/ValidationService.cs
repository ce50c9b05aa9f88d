/*
 * Accepts an environment id only when it equals a key in the environment id info from
 * EnvironmentsInfoUtilities.
 */
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using System.Linq;

namespace AM.Web.Services
{
    public class ValidationService : IValidationService
    {
        public bool ValidateEnvironmentId(string environmentId)
        {
            return EnvironmentsInfoUtilities.GetEnvironmentsIdInfo().Any(environment => environment.Key == environmentId);
        }
    }
}
