/*
 * Exposes a variable's id, name and a friendly name for display.
 */
using System;

namespace AM.Data.WellKnown.Interfaces
{
    public interface IWellKnownVariable
    {
        Guid Id { get; }

        string Name { get; }

        string FriendlyName { get; }
    }
}
