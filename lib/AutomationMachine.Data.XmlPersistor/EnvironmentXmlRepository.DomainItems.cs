/*
 * Turns every stored object of one kind into a plain DomainItem of id, name and, where the kind
 * has one, description. The loader is chosen by comparing the type argument against six known
 * kinds.
 */
using System;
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
        /// <summary>
        /// The objects of a kind, each as a domain item.
        /// </summary>
        public IEnumerable<DomainItem> GetDomainItemsOfType<T>()
        {
            var type = typeof(T);
            if (type == typeof(AmPackage))
            {
                return GetAllPackages().Select(p => new DomainItem(p.Id, p.Name, p.Description));
            }

            if (type == typeof(AmUserTargetedLayer))
            {
                return LoadAll<AmUserTargetedLayer>("UserTargetedLayers").Select(l => new DomainItem(l.Id, l.Name, l.Description));
            }

            if (type == typeof(AmLayer))
            {
                return GetAllLayers().Select(l => new DomainItem(l.Id, l.Name, l.Description));
            }

            if (type == typeof(AmCollection))
            {
                return GetAllCollections().Select(c => new DomainItem(c.Id, c.Name, c.Description));
            }

            if (type == typeof(AmComputer))
            {
                return GetAllComputers().Select(c => new DomainItem(c.Id, c.Name));
            }

            // Media are found by folder: each subfolder of the media folder is named by a media
            // id, whose info is read to take its name, or its software name when the name is null.
            if (type == typeof(AmMediaInfo))
            {
                return Directory.Exists(GetMediaFolder())
                    ? Directory.GetDirectories(GetMediaFolder()).Select(d => AmMediaInfo.GetMediaInfo(Guid.Parse(Path.GetFileName(d))))
                               .Select(m => new DomainItem(m.Id, m.Name ?? m.SoftwareName)).ToList()
                    : Enumerable.Empty<DomainItem>();
            }

            // Kinds are matched exactly, so a subclass of a listed type also ends here.
            throw new ArgumentOutOfRangeException(nameof(T), type.Name, "Unknown object type.");
        }
    }
}
