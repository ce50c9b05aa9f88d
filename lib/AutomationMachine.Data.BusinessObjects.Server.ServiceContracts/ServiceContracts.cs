/*
 * Data classes for data portal calls. Criteria names the object by type, id and environment,
 * ContextInfo names the caller's environment and user, and DataPortalRequest bundles both with a
 * payload and a request type. Results come back wrapped in DataPortalResult or
 * DataPortalActionResponse. Every class also has a parameterless constructor with settable
 * properties, so it can be built empty and filled in afterwards.
 */
using System;

namespace AutomationMachine.Data.BusinessObjects.Server.ServiceContracts
{
    public class Criteria
    {
        public Criteria()
        {
        }

        public Criteria(Type objectType, string objectId, string environmentId)
        {
            // Keeps the assembly-qualified name as a string instead of the Type. A null type
            // leaves ObjectType null.
            ObjectType = objectType?.AssemblyQualifiedName;
            ObjectId = objectId;
            EnvironmentId = environmentId;
        }

        public string ObjectType { get; set; }

        public string ObjectId { get; set; }

        public string EnvironmentId { get; set; }
    }

    public class DataPortalResult
    {
        public DataPortalResult()
        {
        }

        public DataPortalResult(object result)
        {
            Result = result;
        }

        public object Result { get; set; }
    }
}

namespace AutomationMachine.Data.BusinessObjects.Server.ServiceContracts
{
    public class ContextInfo
    {
        public ContextInfo()
        {
        }

        public ContextInfo(Guid environmentId, string userName)
        {
            EnvironmentId = environmentId;
            UserName = userName;
        }

        public Guid EnvironmentId { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// A request to the data portal: what to do (RequestType) on which object (Id), with its data (Request).
    /// </summary>
    public class DataPortalRequest
    {
        public DataPortalRequest()
        {
        }

        public DataPortalRequest(Criteria criteria, ContextInfo context)
        {
            Criteria = criteria;
            Context = context;
            // Id copies the criteria's object id once, and is null when criteria is null. It does
            // not follow later changes to Criteria.ObjectId.
            Id = criteria?.ObjectId;
        }

        public Criteria Criteria { get; set; }

        public ContextInfo Context { get; set; }

        public object Request { get; set; }

        public string RequestType { get; set; }

        public string Id { get; set; }
    }

    public class DataPortalActionResponse
    {
        public object Result { get; set; }
    }
}
