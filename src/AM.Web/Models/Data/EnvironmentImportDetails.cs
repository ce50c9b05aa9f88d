/*
 * Adds a tenant Id to the identifiers inherited from ImportDetails.
 */
using System;

namespace AM.Web.Models.Data
{
    public class EnvironmentImportDetails : ImportDetails
    {
        public Guid TenantId { get; set; }
    }
}
