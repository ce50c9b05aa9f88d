/*
 * Persists image deployment tasks as JSON files, one per task id, under <central
 * path>/<environment id>/imagedeployment. StoreTask builds a task from image creation info and
 * writes it. The read methods load each file whose name is a GUID and skip any that cannot be
 * opened or parsed. CheckEnvironmentsForAbandonedTasks walks all environments, marks tasks still
 * Unstarted or Started as Failed, flags their first open step and rewrites the files. All members
 * are static and share one serializer settings object, so files are read back with the same type
 * handling they were written with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AM.Web.Services.Imaging;
using AM.Web.Utilities;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using Newtonsoft.Json;

namespace AM.Web.Imaging.Progress
{
    public class DeploymentTaskFileUtilities
    {
        /// <summary>
        /// TypeNameHandling.Auto writes $type wherever the runtime type differs from the declared
        /// one, so IProgressInfo values in Tasks deserialize back to their concrete classes. Null
        /// properties are left out of the JSON.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Builds the task record with one empty HypervisorProgressInfo per step key and writes it
        /// to disk before returning it.
        /// </summary>
        public static DeploymentTask StoreTask(Guid environmentId, AmCollection collection, ImageCreationTaskInfo imageCreationTaskInfo)
        {
            var task = new DeploymentTask
            {
                TaskId = imageCreationTaskInfo.TaskId,
                RecipeId = collection.Id,
                RecipeName = collection.Name,
            };

            // Keys that appear in TaskGroups are skipped, because ProgressReporter reports a
            // grouped subtask under its ParentTaskKey, not its own key.
            imageCreationTaskInfo.TaskIdDictionary.Where(t => !imageCreationTaskInfo.TaskGroups.ContainsKey(t.Key)).Select(t => t.Key).ToList().ForEach(key => { task.Tasks.Add(key, new HypervisorProgressInfo()); });

            // The snapshot step is removed when the collection does not call for a snapshot, so
            // that step never shows as pending.
            if (!ImageCreationPluginVariablesHandler.ShouldCreateSnapshot(collection))
            {
                task.Tasks.Remove("createSnapshot");
            }

            // Writing the file here means ReadTasksFromDirectory lists the task, with every step
            // pending, before any progress has been reported.
            SaveTaskToFile(environmentId, task);

            return task;
        }

        /// <summary>
        /// Creates the folder if it does not exist. The file name is the default GUID text plus
        /// .json, which is lowercase hex with hyphens and therefore matches the pattern in
        /// GetTaskFilePaths.
        /// </summary>
        private static string GetImageDeploymentFilePath(Guid environmentId, Guid taskId)
        {
            var imageDeploymentFolderPath = Path.Combine(AmRegistry.GetCentralPath(), environmentId.ToString(), "imagedeployment");

            var dir = new DirectoryInfo(imageDeploymentFolderPath);
            if (!dir.Exists)
            {
                dir.Create();
            }

            return Path.Combine(imageDeploymentFolderPath, $"{taskId}.json");
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another handle still has it open for
        /// writing.
        /// </summary>
        private static async Task<DeploymentTask> ReadTaskFromFile(string path)
        {
            string json;
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            json = await reader.ReadToEndAsync();

            return JsonConvert.DeserializeObject<DeploymentTask>(json, SerializerSettings);
        }

        /// <summary>
        /// Returns tasks sorted by StartingTime, with null times first, and an empty sequence when
        /// the folder is absent. EnvironmentId is set from the argument, so the folder decides its
        /// value, not the file contents.
        /// </summary>
        public static async Task<IEnumerable<DeploymentTask>> ReadTasksFromDirectory(Guid environmentId)
        {
            var tasks = new List<DeploymentTask>();
            var imagesDeploymentPath = Path.Combine(AmRegistry.GetCentralPath(), environmentId.ToString(), "imagedeployment");

            if (Directory.Exists(imagesDeploymentPath))
            {
                var filePaths = GetTaskFilePaths(imagesDeploymentPath);
                foreach (var file in filePaths)
                {
                    // A file that cannot be read or deserialized is skipped, so one bad file does
                    // not hide the others.
                    try
                    {
                        var model = await ReadTaskFromFile(file);
                        model.EnvironmentId = environmentId;
                        tasks.Add(model);
                    }
                    catch (Exception)
                    {

                    }
                }
            }

            return tasks.OrderBy(t => t.StartingTime);

        }

        /// <summary>
        /// Loads files the same way as ReadTasksFromDirectory, but takes an environment object and
        /// leaves the list unsorted.
        /// </summary>
        private static async Task<List<DeploymentTask>> ReadTasks(AmEnvironment environment)
        {
            var tasks = new List<DeploymentTask>();
            var imagesDeploymentPath = Path.Combine(AmRegistry.GetCentralPath(), environment.Id.ToString(), "imagedeployment");

            if (Directory.Exists(imagesDeploymentPath))
            {
                var filePaths = GetTaskFilePaths(imagesDeploymentPath);
                foreach (var file in filePaths)
                {
                    try
                    {
                        var model = await ReadTaskFromFile(file);
                        model.EnvironmentId = environment.Id;
                        tasks.Add(model);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return tasks;
        }

        /// <summary>
        /// Treats each task still Unstarted or Started as abandoned: its state becomes Failed, and
        /// the first step that is neither failed nor completed is flagged Failed. For example, with
        /// steps A completed, B pending and C pending, B is marked failed and C is left as it is.
        /// </summary>
        public static async Task CheckEnvironmentsForAbandonedTasks()
        {
            var persistor = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            var environments = persistor.GetAllEnvironments();
            foreach (var environment in environments)
            {
                var tasks = await ReadTasks(environment);
                foreach (var task in tasks)
                {
                    if (task.State != TaskState.Unstarted && task.State != TaskState.Started) continue;
                    task.State = TaskState.Failed;
                    // The dictionary is rebuilt from the same entries in enumeration order, and
                    // the values are the same objects already modified above.
                    var progressTasks = new Dictionary<string, IProgressInfo>();
                    var foundFirst = false;
                    foreach (var progressTask in task.Tasks)
                    {
                        if (!foundFirst && !progressTask.Value.Failed && !progressTask.Value.Completed)
                        {
                            progressTask.Value.Failed = true;
                            progressTasks.Add(progressTask.Key, progressTask.Value);
                            foundFirst = true;
                        }
                        else
                        {
                            progressTasks.Add(progressTask.Key, progressTask.Value);
                        }
                    }
                    task.Tasks = progressTasks;
                    // A failed save is ignored, so the sweep carries on with the remaining tasks
                    // and environments.
                    try
                    {
                        SaveTaskToFile(environment.Id, task);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }


        /// <summary>
        /// Keeps only files named as a lowercase GUID plus .json. Other JSON files, and GUID names
        /// written in uppercase, are ignored.
        /// </summary>
        public static string[] GetTaskFilePaths(string directory)
        {
            return Directory.GetFiles(directory, "*.json")
                .Where(fn => Regex.IsMatch(Path.GetFileName(fn), @"^[a-z0-9]{8}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{4}-[a-z0-9]{12}\.(json)$")).ToArray();
        }

        /// <summary>
        /// Overwrites any existing file for this task id with the whole serialized task.
        /// </summary>
        public static void SaveTaskToFile(Guid environmentId, DeploymentTask task)
        {
            var json = JsonConvert.SerializeObject(task, SerializerSettings);
            File.WriteAllText(GetImageDeploymentFilePath(environmentId, task.TaskId), json);
        }

        /// <summary>
        /// Does nothing when the file is absent, although GetImageDeploymentFilePath still creates
        /// the folder if it is missing.
        /// </summary>
        public static void DeleteTaskFile(Guid environmentId, Guid taskId)
        {
            var filePath = GetImageDeploymentFilePath(environmentId, taskId);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }
}
