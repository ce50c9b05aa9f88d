/*
 * Describes one server by Id and address, with its environments and tenants, and an ErrorMessage
 * field for failure text.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Data
{
    public class AmServerEnvironmentModel
    {
        public Guid Id { get; set; }
        public string Address { get; set; }
        public IEnumerable<EnvironmentModel> Environments { get; set; }
        public IEnumerable<TenantModel> Tenants { get; set; }
        public string ErrorMessage { get; set; }
    }
}
