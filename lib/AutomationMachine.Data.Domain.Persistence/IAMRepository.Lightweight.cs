using System;
using System.Collections.Generic;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AutomationMachine.Data.Domain.Persistence
{
    public partial interface IAMRepository
    {
        /// <summary>
        /// The collections (those of one event map, when given) in their light form.
        /// </summary>
        IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight(Guid? eventMapId = null);
    }
}
