/*
 * Describes what an export archive contains: the main object's id and type, then lists of packages
 * (each with its category), layers and collections. Each entry says whether the object already
 * exists. The lists start empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutomationMachine.Data.Types.Import
{
    public class ImportObjectInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool AlreadyExists { get; set; }
    }

    public class PackageInfo
    {
        public ImportObjectInfo Package { get; set; }

        public ImportObjectInfo PackageCategoryInfo { get; set; }
    }

    /// <summary>
    /// What an exported archive holds: its main object and the objects that come with it.
    /// </summary>
    public class ImportManifest
    {
        public Guid ObjectId { get; set; }

        public string ObjectType { get; set; }

        public List<PackageInfo> Packages { get; set; } = new List<PackageInfo>();

        public List<ImportObjectInfo> Layers { get; set; } = new List<ImportObjectInfo>();

        public List<ImportObjectInfo> Collections { get; set; } = new List<ImportObjectInfo>();
    }

    public class CollectionPackageInfo
    {
        public Guid CollectionId { get; set; }

        public bool AlreadyExists { get; set; }

        public static CollectionPackageInfo FromIdNamePair(ImportObjectInfo collection)
        {
            // A null collection gives null rather than an info with an empty id.
            return collection == null ? null : new CollectionPackageInfo { CollectionId = collection.Id, AlreadyExists = collection.AlreadyExists };
        }
    }
}
