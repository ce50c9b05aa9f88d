/*
 * Keeps the bookkeeping for one image creation run: a fresh Guid for each named step, a map that
 * places subtasks under a parent step at a position, and a cancel flag. NewTaskInfo builds the
 * full step set, then removes the steps that the creation source, the finalization action and the
 * snapshot setting rule out, and clears the VM detail fields that source does not use. The lookup
 * helpers turn a step Guid, or its string form, back into its key and report whether a step is
 * grouped and how large its group is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Web.Imaging;
using AM.Web.Models.Imaging;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Hypervisor.Entities;

namespace AM.Web.Services.Imaging
{
    public class ImageCreationTaskInfo
    {
        public Guid TaskId { get; private set; }

        /// <summary>
        /// Each instance makes its own Guids in the constructor, so step ids differ between runs;
        /// keys removed by NewTaskInfo are absent from this map.
        /// </summary>
        public Dictionary<string, Guid> TaskIdDictionary { get; private set; }

        /// <summary>
        /// Keyed by subtask key; each value names the parent step and the subtask's 1-based
        /// position, so startVm has 2 subtasks and joinVmToAd has 7. NewTaskInfo does not trim
        /// these entries when it removes steps.
        /// </summary>
        public Dictionary<string, GroupedTaskInfo> TaskGroups { get; private set; }

        public bool IsCanceled { get; set; }

        public ImageCreationTaskInfo(Guid taskId) 
        {
            TaskId = taskId;

            TaskIdDictionary = new Dictionary<string, Guid>
                {
                    { "waitInQueue", Guid.NewGuid()},
                    { "getComputerName", Guid.NewGuid()},
                    { "copyVirtualDisk",  Guid.NewGuid()},
                    { "createVm", Guid.NewGuid()},
                    { "startVm", Guid.NewGuid()},
                    { "startVmSubtask", Guid.NewGuid()},
                    { "waitForIpSubtask", Guid.NewGuid()},
                    { "joinVmToAd", Guid.NewGuid()},
                    { "addVmToTrustedHostsSubtask", Guid.NewGuid()},
                    { "renameVmSubtask", Guid.NewGuid()},
                    { "rebootVmAfterRenameSubtask", Guid.NewGuid()},
                    { "waitForBootAfterRenameSubtask", Guid.NewGuid()},
                    { "joinVmToAdSubtask", Guid.NewGuid()},
                    { "rebootVmSubtask", Guid.NewGuid()},
                    { "waitForIpRegistrationSubtask", Guid.NewGuid()},
                    { "initializeAm", Guid.NewGuid()},
                    { "createSnapshot",  Guid.NewGuid()},
                    { "convertVmToTemplate",  Guid.NewGuid()},
                    { "detachVirtualDiskFromVm",  Guid.NewGuid()},
                    { "moveVirtualDisk", Guid.NewGuid() },
                    { "deleteVm", Guid.NewGuid() }
                };

            TaskGroups = new Dictionary<string, GroupedTaskInfo>
                {
                    { "startVmSubtask", new GroupedTaskInfo("startVm", 1) },
                    { "waitForIpSubtask",  new GroupedTaskInfo("startVm", 2)},
                    { "addVmToTrustedHostsSubtask", new GroupedTaskInfo("joinVmToAd", 1)},
                    { "renameVmSubtask", new GroupedTaskInfo("joinVmToAd", 2)},
                    { "rebootVmAfterRenameSubtask", new GroupedTaskInfo("joinVmToAd", 3)},
                    { "waitForBootAfterRenameSubtask", new GroupedTaskInfo("joinVmToAd", 4)},
                    { "joinVmToAdSubtask", new GroupedTaskInfo("joinVmToAd", 5)},
                    { "rebootVmSubtask", new GroupedTaskInfo("joinVmToAd", 6)},
                    { "waitForIpRegistrationSubtask", new GroupedTaskInfo("joinVmToAd", 7)}
                };
        }

        /// <summary>
        /// Linear scan over the steps. An unknown or removed id matches nothing, and the default
        /// pair's null Key is returned.
        /// </summary>
        public string GetTaskKeyById(Guid id)
        {
            return TaskIdDictionary.FirstOrDefault(t => t.Value == id).Key;
        }

        /// <summary>
        /// The Guid constructor throws on a null or malformed string, so a bad id fails here rather
        /// than returning null.
        /// </summary>
        public string GetTaskKeyById(String id)
        {
            return GetTaskKeyById(new Guid(id));
        }

        /// <summary>
        /// Looks up the parent of taskKey and counts every subtask with that parent,
        /// case-insensitively; for example, "renameVmSubtask" gives joinVmToAd and then 7. A key
        /// that is not grouped throws KeyNotFoundException, so check IsGroupedTask first.
        /// </summary>
        public int GetGroupedTaskCount(string taskKey)
        {
            return TaskGroups.Values.Count(t => t.ParentTaskKey.Equals(TaskGroups[taskKey].ParentTaskKey, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsGroupedTask(string taskKey)
        {
            // Dictionary.ContainsKey throws on a null key, so null is answered here.
            if (taskKey == null)
            {
                return false;
            }
            return TaskGroups.ContainsKey(taskKey);
        }

        /// <summary>
        /// Besides building the step list, this writes to virtualMachineDetails and nulls the
        /// fields the chosen source does not use.
        /// </summary>
        public static ImageCreationTaskInfo NewTaskInfo(Guid taskId, AmCollection collection, VirtualMachineDetailsModel virtualMachineDetails)
        {
            var taskInfo = new ImageCreationTaskInfo(taskId);

            // The disk copy step and the disk and guest OS fields are kept only when creating from
            // a virtual disk.
            if (virtualMachineDetails.CreateFromOption != CreateFromOption.VirtualDisk.Name)
            {
                virtualMachineDetails.VirtualDisk = null;
                virtualMachineDetails.GuestOperatingSystem = null;
                taskInfo.TaskIdDictionary.Remove("copyVirtualDisk");
            }

            var finalizationAction = ImageCreationPluginVariablesHandler.GetImageFinalizationAction(collection);
            if (finalizationAction != ImageFinalizationActionType.ConvertToTemplate)
            {
                taskInfo.TaskIdDictionary.Remove("convertVmToTemplate");
            }

            // moveVirtualDisk, and with it Template, survive only for a Template source combined
            // with StoreDisk; for instance, Template with ConvertToTemplate also nulls Template.
            if (virtualMachineDetails.CreateFromOption != CreateFromOption.Template.Name 
                || finalizationAction != ImageFinalizationActionType.StoreDisk)
            {
                virtualMachineDetails.Template = null;
                taskInfo.TaskIdDictionary.Remove("moveVirtualDisk");
            }

            if (!ImageCreationPluginVariablesHandler.ShouldCreateSnapshot(collection))
            {
                taskInfo.TaskIdDictionary.Remove("createSnapshot");
            }

            // Only StoreDisk keeps the detach and delete steps; for example, a Template source
            // with StoreDisk and no snapshot ends without copyVirtualDisk, convertVmToTemplate or
            // createSnapshot.
            if (finalizationAction != ImageFinalizationActionType.StoreDisk)
            {
                taskInfo.TaskIdDictionary.Remove("detachVirtualDiskFromVm");
                taskInfo.TaskIdDictionary.Remove("deleteVm");
            }

            return taskInfo;
        }

    }
}
