/*
 * Builds data portal requests that address one object in an environment, and turns the JSON
 * payload of an incoming request back into objects. GetRequestObject resolves the target type by
 * name in the domain assembly and deserializes with shared settings. GetCriteria reads the same
 * Request payload as a Criteria with default settings.
 */
namespace AM.Web.Utilities
{
    using System;
    using AutomationMachine.Data.BusinessObjects;
    using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
    using AutomationMachine.Data.BusinessObjects.Utilities;
    using AutomationMachine.Data.Domain.Models;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public static class DataPortalUtilities
    {
        public static DataPortalRequest CreateDataPortalRequest(
            string environmentId,
            Type objectType,
            string objectId)
        {
            var criteria = new Criteria(objectType, objectId, environmentId);

            // new Guid(environmentId) throws FormatException unless environmentId is GUID text,
            // and ArgumentNullException when it is null.
            return new DataPortalRequest(
                criteria,
                new ContextInfo(new Guid(environmentId), string.Empty));
        }

        private const string AmDomainAssemblyName = "AM.Data.Domain";

        public static object GetRequestObject(DataPortalRequest request)
        {
            // Request must be a JObject; any other type makes the cast yield null, and ToString
            // then throws NullReferenceException.
            var jrequestObject = (request.Request as JObject);
            var requestObjectText = jrequestObject.ToString();
            // The assembly-qualified name takes the form "RequestType, AM.Data.Domain".
            // Type.GetType returns null when the name is not found in that assembly.
            var requestType = Type.GetType($"{request.RequestType}, {AmDomainAssemblyName}");
            var requestSerializerSettings = AmJsonSerializerSettings.GetDeserializerSettings();
            return JsonConvert.DeserializeObject(requestObjectText, requestType, requestSerializerSettings);
        }

        public static Criteria GetCriteria(DataPortalRequest request)
        {
            var jrequestCriteria = (request.Request as JObject);
            var requestCriteriaText = jrequestCriteria.ToString();
            return JsonConvert.DeserializeObject<Criteria>(requestCriteriaText);
        }
    }
}
