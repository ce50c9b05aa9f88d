using System;
using AutomationMachine.Data.Types;

namespace AutomationMachine.Data.Domain.Models.Lightweight
{
    /// <summary>
    /// What lists show of a stored object, without the rest of it.
    /// </summary>
    public class AmLightweightObject
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public AmLightweightObject Parent { get; set; }
    }

    public class AmLockableLightweightObject : AmLightweightObject
    {
        public AMVersion Version { get; set; }

        public bool Locked { get; set; }

        public string Description { get; set; }

        public static AmLockableLightweightObject From(AmObject amObject, AmLightweightObject parent)
        {
            return new AmLockableLightweightObject
            {
                Id = amObject.Id, Name = amObject.Name, Description = amObject.Description, Version = amObject.Version, Locked = amObject.Locked, Parent = parent
            };
        }
    }
}
