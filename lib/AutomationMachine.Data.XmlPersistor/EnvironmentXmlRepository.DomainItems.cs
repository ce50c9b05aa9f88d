using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Media;

namespace AutomationMachine.Data.XmlPersistor
{
    public partial class EnvironmentXmlRepository
    {
        public IEnumerable<DomainItem> GetDomainItemsOfType<T>()
        {
            IEnumerable<BusinessPlaceholderItem> items;
            if (typeof(T) == typeof(AmPackage))
            {
                items = GetAllPackages().Select(p => new BusinessPlaceholderItem { Id = p.Id, Name = p.Name });
            }
            else if (typeof(T) == typeof(AmLayer))
            {
                items = GetAllLayers().Select(l => new BusinessPlaceholderItem { Id = l.Id, Name = l.Name });
            }
            else if (typeof(T) == typeof(AmCollection))
            {
                items = GetAllCollections().Select(c => new BusinessPlaceholderItem { Id = c.Id, Name = c.Name });
            }
            else if (typeof(T) == typeof(AmComputer))
            {
                items = GetAllComputers().Select(c => new BusinessPlaceholderItem { Id = c.Id, Name = c.Name });
            }
            else if (typeof(T) == typeof(AmMediaInfo) && Directory.Exists(GetMediaFolder()))
            {
                items = Directory.GetFiles(GetMediaFolder(), "Media.xml", SearchOption.AllDirectories)
                                 .Select(f => XmlStore.Load<AmMediaInfo>(f))
                                 .Select(m => new BusinessPlaceholderItem { Id = m.Id, Name = m.Name });
            }
            else
            {
                items = Enumerable.Empty<BusinessPlaceholderItem>();
            }

            return items.Select(i => new DomainItem(i)).ToList();
        }
    }
}
