/*
 * Defines the base of the environment's business objects and the package model built on it.
 * AmObject adds a version, a lock flag and AmMetadata to BusinessBase. Touch derives the next
 * version from that metadata, so the modifying user is set first. AmPackage holds global and
 * private variables, action sets and one media revision, and its Save picks insert or update from
 * IsNew. Members marked XmlIgnore, such as IsNew and each variable's Package back-reference, are
 * not read back from XML, which is what Attach makes up for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Models.Variables;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;

namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// AmCollection and AmLayer implement this by combining the results of their packages.
    /// </summary>
    public interface IMediaContainer
    {
        IEnumerable<AmMediaRevision> GetMediaRevisions();
    }

    public interface IAmActionSetParent
    {
        AmActionSets ActionSets { get; }
    }

    /// <summary>
    /// Who made an object and who changed it last.
    /// </summary>
    public class AmMetadata
    {
        public string Author { get; set; }

        public string LastModifiedBy { get; set; }

        public DateTime LastModified { get; set; }

        /// <summary>
        /// Not serialized, so it is false after reading; set it to let SetAuthor replace an
        /// existing author.
        /// </summary>
        [XmlIgnore]
        public bool OverrideAuthor { get; set; }

        public void SetAuthor(string author)
        {
            // Example: with Author "a" and OverrideAuthor false, SetAuthor("b") keeps "a"; with
            // Author null or empty, or with OverrideAuthor true, Author becomes "b".
            if (string.IsNullOrEmpty(Author) || OverrideAuthor)
            {
                Author = author;
            }
        }

        public void SetLastModifiedBy(string userName)
        {
            LastModifiedBy = userName;
        }
    }

    /// <summary>
    /// What the business objects of an environment share: their version, lock, metadata and state.
    /// </summary>
    public abstract partial class AmObject : BusinessBase
    {
        public string Description { get; set; }

        public AMVersion Version { get; set; } = new AMVersion(1, null);

        public bool Locked { get; set; }

        public AmMetadata Metadata { get; set; } = new AmMetadata();

        /// <summary>
        /// Not serialized: an object read from XML starts with IsNew false.
        /// </summary>
        [XmlIgnore]
        public bool IsNew { get; set; }

        public void MarkNew()
        {
            IsNew = true;
        }

        public void MarkOld()
        {
            IsNew = false;
        }

        /// <summary>
        /// A new version of the object, made by the given user.
        /// </summary>
        public void Touch()
        {
            // The new version takes the next number and the last modifier, falling back to Author
            // when LastModifiedBy is null, so SetLastModifiedBy must run before Touch for the
            // version to carry the current user. Example: version 3 with LastModifiedBy null and
            // Author "a" becomes version 4 by "a".
            Version = new AMVersion(Version.Number + 1, Metadata.LastModifiedBy ?? Metadata.Author);
            Metadata.LastModified = DateTime.UtcNow;
        }

        /// <summary>
        /// Resolved anew on each access from EnvironmentInfo.Id, and null when that environment has
        /// no repository.
        /// </summary>
        protected IAMRepository Repository => AmRepository.GetDataManagerRepository(EnvironmentInfo.Id);
    }

    public partial class AmPackageCategory : AmObject
    {
        public Guid ParentId { get; set; }

        [XmlIgnore]
        public AmPackageCategory Parent { get; set; }

        public static AmPackageCategory GetPackageCategory(Guid categoryId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetPackageCategory(categoryId);
        }

        public static AmPackageCategory NewPackageCategory(Guid environmentId)
        {
            return new AmPackageCategory { Id = Guid.NewGuid(), EnvironmentInfo = new IdObject(environmentId), IsNew = true };
        }

        public static bool TryGetPackageCategory(Guid categoryId, Guid environmentId, out AmPackageCategory category)
        {
            category = GetPackageCategory(categoryId, environmentId);
            return category != null;
        }

        public void Save()
        {
            // ParentId is always recomputed from Parent, and is Guid.Empty when there is no
            // parent.
            ParentId = Parent?.Id ?? Guid.Empty;
            // AddPackageCategory is called whether or not the category is new, and IsNew is
            // cleared afterwards.
            Repository.AddPackageCategory(this);
            IsNew = false;
        }
    }

    public class AmActionSets : List<AmActionSet>
    {
    }

    public class AmActionSet
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public int OrderNumber { get; set; }

        public Guid PluginId { get; set; }

        public string FilterExpression { get; set; }

        public AmActionSets ActionSets { get; set; } = new AmActionSets();

        public List<AmActionItem> ActionItems { get; set; } = new List<AmActionItem>();

        public static AmActionSet NewActionSet()
        {
            return new AmActionSet { Id = Guid.NewGuid() };
        }

        public void SetParent(AmPackage package)
        {
            // Only the order number is set, to the current count; the set is not added to
            // package.ActionSets here. Call it before adding so the set gets the next zero-based
            // slot. Example: a package with 2 sets gives OrderNumber 2.
            OrderNumber = package.ActionSets.Count;
        }
    }

    public class AmActionItem
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; }

        public int OrderNumber { get; set; }

        public Guid TemplateId { get; set; }

        /// <summary>
        /// Not serialized; TemplateId is the persisted reference to the template.
        /// </summary>
        [XmlIgnore]
        public AmActionItemTemplate ActionItemTemplate { get; set; }

        public List<AmActionItemVariable> Variables { get; set; } = new List<AmActionItemVariable>();
    }

    /// <summary>
    /// A package: the action sets that AM runs on a computer, with its variables and media.
    /// </summary>
    public partial class AmPackage : AmObject, IMediaContainer, IParent, IAmVariablesContainer, IAmActionSetParent
    {
        public Guid CategoryId { get; set; }

        [XmlIgnore]
        public AmPackageCategory PackageCategory { get; set; }

        public List<AmVariable> GlobalVariables { get; set; } = new List<AmVariable>();

        public List<AmVariable> PrivateVariables { get; set; } = new List<AmVariable>();

        /// <summary>
        /// The explicit interface members expose the same lists as read-only sequences.
        /// </summary>
        IEnumerable<AmVariable> IAmVariablesContainer.GlobalVariables => GlobalVariables;

        IEnumerable<AmVariable> IAmVariablesContainer.PrivateVariables => PrivateVariables;

        public List<AmOverriddenVariable> OverriddenVariables { get; set; } = new List<AmOverriddenVariable>();

        public AmActionSets ActionSets { get; set; } = new AmActionSets();

        public AmMediaRevision MediaRevision { get; set; }

        /// <summary>
        /// A new handler on each access over whatever OverriddenVariables holds when it runs; not
        /// serialized.
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public AmVariableHandler VariableHandler => new AmVariableHandler(EnvironmentInfo.Id, () => OverriddenVariables);

        public static AmPackage GetPackage(Guid packageId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetPackage(packageId);
        }

        public static AmPackage NewPackage(Guid environmentId, bool isNew = true)
        {
            return new AmPackage { Id = Guid.NewGuid(), EnvironmentInfo = new IdObject(environmentId), IsNew = isNew };
        }

        public static bool TryGetPackage(Guid packageId, Guid environmentId, out AmPackage package)
        {
            package = GetPackage(packageId, environmentId);
            return package != null;
        }

        /// <summary>
        /// The name without the symbols that AM does not allow in package names.
        /// </summary>
        public static string GetAmCompatiblePackageNameFrom(string name)
        {
            // Drops each listed symbol first and trims after, so spaces left at the ends by
            // removed symbols also go; null becomes an empty string. Example: " [App]:v2 " becomes
            // "Appv2".
            return new string((name ?? string.Empty).Where(c => !"/\\[]:;|=+*?<>@\"".Contains(c)).ToArray()).Trim();
        }

        public IEnumerable<AmMediaRevision> GetMediaRevisions()
        {
            // A revision whose MediaId is Guid.Empty counts as no media, so such a package yields
            // an empty sequence.
            return MediaRevision != null && MediaRevision.MediaId != Guid.Empty
                ? new[] { MediaRevision }
                : Enumerable.Empty<AmMediaRevision>();
        }

        public void Save()
        {
            if (IsNew)
            {
                Repository.InsertPackage(this);
            }
            else
            {
                Repository.UpdatePackage(this, true);
            }
        }

        /// <summary>
        /// Links the variables to the package after it was read.
        /// </summary>
        internal void Attach()
        {
            // Variable.Package is not serialized. Without this, ChangeGlobality on a loaded
            // variable only changes its scope and does not move it between the two lists. ToList
            // is needed because ForEach is a List method.
            GlobalVariables.Concat(PrivateVariables).ToList().ForEach(v => v.Package = this);
        }
    }
}
