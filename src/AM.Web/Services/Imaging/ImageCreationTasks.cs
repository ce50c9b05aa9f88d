/*
 * Holds string keys for image-creation tasks and subtasks. They are const, so other assemblies
 * copy the values at compile time and must be rebuilt after any value changes.
 */
namespace AM.Web.Services.Imaging
{
    public static class ImageCreationTasks
    {
        /// <summary>
        /// The only key whose field name ends in neither Task nor Subtask.
        /// </summary>
        public const string WaitInQueue = "waitInQueue";
        public const string GetComputerNameTask = "getComputerName";
        public const string CopyVirtualDiskTask = "copyVirtualDisk";
        public const string CreateVmTask = "createVm";
        /// <summary>
        /// Subtask values keep the Subtask suffix in the string, while task values drop the Task
        /// suffix.
        /// </summary>
        public const string RebootVmSubtask = "rebootVmSubtask";
        public const string InitializeAmTask = "initializeAm";
        public const string StartVmTask = "startVm";
        public const string StartVmSubtask = "startVmSubtask";
        public const string WaitForIpSubtask = "waitForIpSubtask";
        public const string WaitForIpRegistrationSubtask = "waitForIpRegistrationSubtask";
        public const string JoinVmToAdTask = "joinVmToAd";
        public const string AddVmToTrustedHostsSubtask = "addVmToTrustedHostsSubtask";
        public const string RenameVmSubtask = "renameVmSubtask";
        public const string RebootVmAfterRenameSubtask = "rebootVmAfterRenameSubtask";
        public const string WaitForBootAfterRenameSubtask = "waitForBootAfterRenameSubtask";
        public const string JoinVmToAdSubtask = "joinVmToAdSubtask";
        /// <summary>
        /// Field and value differ here: the value is createSnapshot, not createVmSnapshot, so
        /// search by value when tracing usages.
        /// </summary>
        public const string CreateVmSnapshotTask = "createSnapshot";
        public const string ConvertVmToTemplateTask = "convertVmToTemplate";
        public const string DetachVirtualDiskFromVmTask = "detachVirtualDiskFromVm";
        public const string MoveVirtualDiskTask = "moveVirtualDisk";
        public const string DeleteVmTask = "deleteVm";
    }
}
