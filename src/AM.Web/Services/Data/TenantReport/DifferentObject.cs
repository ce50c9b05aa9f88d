/*
 * Pairs an object's id with the id of the environment it was found in.
 */
using System;

namespace AM.Web.Services.Data.TenantReport
{
    public class DifferentObject
    {
        public Guid Id;
        public Guid EnvironmentId;

        public DifferentObject(Guid id, Guid environmentId)
        {
            this.Id = id;
            this.EnvironmentId = environmentId;
        }
    }
}
