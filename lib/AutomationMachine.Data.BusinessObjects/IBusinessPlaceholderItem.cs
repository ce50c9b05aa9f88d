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

namespace AutomationMachine.Data.BusinessObjects
{
    public class BusinessPlaceholderItem : IBusinessPlaceholderItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// An object as the domain holds it, with its light form.
    /// </summary>
    public class DomainItem
    {
        public DomainItem(Guid id, string name, string description = null)
        {
            BusinessItem = new BusinessPlaceholderItem { Id = id, Name = name, Description = description };
        }

        public IBusinessPlaceholderItem BusinessItem { get; }
    }

    public static class DomainItemExtensions
    {
        public static DomainItem GetDomainItem(this BusinessBase businessObject)
        {
            return new DomainItem(businessObject.Id, businessObject.Name);
        }
    }
}
