using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Models.Lightweight;

namespace AutomationMachine.Data.XmlPersistor
{
    public partial class EnvironmentXmlRepository
    {
        public IEnumerable<AmLockableLightweightObject> GetAllCollectionsLightweight(Guid? eventMapId = null)
        {
            return GetAllCollections()
                .Where(c => eventMapId == null || c.EventMapId == eventMapId)
                .Select(c => AmLockableLightweightObject.From(c, c.Parent == null ? null : new AmLightweightObject { Id = c.Parent.Id, Name = c.Parent.Name }))
                .ToList();
        }
    }
}
