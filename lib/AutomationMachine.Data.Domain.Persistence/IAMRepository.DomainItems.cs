using System.Collections.Generic;
using AutomationMachine.Data.BusinessObjects;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        /// <summary>
        /// The stored objects of a kind (package, layer, collection, computer, user-targeted layer, media) in their light form.
        /// </summary>
        IEnumerable<DomainItem> GetDomainItemsOfType<T>();
    }
}
