/*
 * Declares how the repository returns its domain items of a given type.
 */
using System.Collections.Generic;
using AutomationMachine.Data.BusinessObjects;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        IEnumerable<DomainItem> GetDomainItemsOfType<T>();
    }
}
