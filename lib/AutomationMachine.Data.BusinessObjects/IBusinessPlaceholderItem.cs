using System;

namespace AutomationMachine.Data.BusinessObjects
{
    /// <summary>
    /// The light form of a stored object (environment, package, layer, collection...): what lists show of it.
    /// </summary>
    public interface IBusinessPlaceholderItem
    {
        Guid Id { get; }
    }
}
