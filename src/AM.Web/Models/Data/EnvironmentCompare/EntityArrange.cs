/*
 * Plain carrier types for arranging, moving or importing a single entity between environments; the
 * only logic is the defaults set when an EntityMoveRequest is created.
 */
using System;
using System.Collections.Generic;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Models.Variables;

namespace AM.Web.Models.Data.EnvironmentCompare
{
    public class EntityArrangeModel
    {
        public Guid EntityId { get; set; }
        public ObjectType ObjectType { get; set; }
        public Guid SourceEnvironmentId { get; set; }
    }

    public class EntityImportRequest
    {
        public string UploadId { get; set; }
        public string FileNameIdentifier { get; set; }
        public string SubscriberGroupName { get; set; }
        /// <summary>
        /// Not created by default, so this stays null until a caller sets it.
        /// </summary>
        public EntityMoveRequest MoveRequest { get; set; }
    }

    public class EntityMoveRequest
    {
        /// <summary>
        /// Pre-fills both variable lists and both environment keys so callers can add items or read
        /// key fields without null checks; a new key has an empty AmServerId and so counts as
        /// local.
        /// </summary>
        public EntityMoveRequest()
        {
            CollectionLevelVariableOverrides = new List<AmVariableModel>();
            ModifiedPackageVariables = new List<AmVariableModel>();
            SourceEnvironmentKey = new EnvironmentCompareKey();
            TargetEnvironmentKey = new EnvironmentCompareKey();
        }

        public EnvironmentCompareKey SourceEnvironmentKey { get; set; }
        public EnvironmentCompareKey TargetEnvironmentKey { get; set; }
        public Guid EntityId { get; set; }
        public ObjectType ObjectType { get; set; }
        public bool IncludeMedia { get; set; }

        public bool PreferSourceValues { get; set; }
        
        public List<AmVariableModel> CollectionLevelVariableOverrides { get; set; }
        public List<AmVariableModel> ModifiedPackageVariables { get; set; }
    }
}
