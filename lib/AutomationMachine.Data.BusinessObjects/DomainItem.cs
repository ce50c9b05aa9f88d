using System;

namespace AutomationMachine.Data.BusinessObjects
{
    /// <summary>
    /// A stored object as lists hand it out: its light form.
    /// </summary>
    public class DomainItem
    {
        public DomainItem(IBusinessPlaceholderItem businessItem)
        {
            BusinessItem = businessItem;
        }

        public IBusinessPlaceholderItem BusinessItem { get; }
    }

    public class BusinessPlaceholderItem : IBusinessPlaceholderItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public static class DomainItemExtensions
    {
        public static DomainItem GetDomainItem(this IBusinessObject businessObject)
        {
            return new DomainItem(new BusinessPlaceholderItem { Id = businessObject.Id, Name = businessObject.Name });
        }
    }
}
