using System;
using AutomationMachine.Data.Types;

namespace AutomationMachine.Data.Domain.Models.Lightweight
{
    /// <summary>
    /// The id, name and parent of an object, without the rest of it.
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
    }

    /// <summary>
    /// A package, layer or collection as the tenant dashboard lists it.
    /// </summary>
    public class TenantDashboardObject
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string ObjectType { get; set; }

        public string Author { get; set; }

        public AMVersion Version { get; set; }

        public DateTime LastChange { get; set; }
    }
}
