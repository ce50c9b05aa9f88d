/*
 * Deletes log files older than a cut-off from each environment's logging\systems folder under the
 * central data path, including its subfolders. Environments are handled one after another, each on
 * the thread pool. A flag set by CancelTask stops the work between files; it is checked only
 * before each delete, so a file already being deleted is still removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
namespace AM.Web.Services.File.LogFile
{
    public class LogFileCleaner
    {
        /// <summary>
        /// Set by CancelTask, which can be called from another thread, and read by the worker. It
        /// is never cleared, so a cleaner stops at once if it is started again after a cancel.
        /// </summary>
        private bool _taskCancelled;
        private readonly List<IBusinessPlaceholderItem> _amEnvironments;
        public LogFileCleaner(List<IBusinessPlaceholderItem> amEnvironments)
        {
            _amEnvironments = amEnvironments;
        }

        public async Task DeleteOldLogFiles(int daysToKeepLogFiles)
        {
            // Zero days means every file is kept.
            if (daysToKeepLogFiles == 0)
            {
                return;
            }

            // The cut-off is in local time: with 30 days, any file last written before this moment
            // 30 days ago is deleted.
            DateTime targetTime = DateTime.Now.Subtract(TimeSpan.FromDays(daysToKeepLogFiles));

            var centralPath = AutomationMachine.Data.DataFilePath.GetCentralPath();

            foreach (var environment in _amEnvironments)
            {
                var environmentPath = Path.Combine(centralPath, environment.Id.ToString(), "logging", "systems");

                await Task.Run(() => DeleteOldLogFilesFromEnvironment(environmentPath, targetTime));
            }
        }

        public void CancelTask()
        {
            _taskCancelled = true;
        }

        private void DeleteOldLogFilesFromEnvironment(string environmentPath, DateTime targetTime)
        {
            var environmentLogsDirectory = new DirectoryInfo(environmentPath);

            if (!environmentLogsDirectory.Exists)
            {
                return;
            }
            if (_taskCancelled)
            {
                return;
            }

            // The enumeration is lazy, so files are filtered as they are found; folders are left
            // in place even when they become empty.
            var logFiles = environmentLogsDirectory.EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(file => file.LastWriteTime.CompareTo(targetTime) < 0);

            foreach (var file in logFiles)
            {
                if (_taskCancelled)
                {
                    return;
                }

                System.IO.File.Delete(file.FullName);
            }
        }
    }
}
