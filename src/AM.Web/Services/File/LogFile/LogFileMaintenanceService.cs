/*
 * Runs log file cleanup once a day in the background, following the persisted settings. Saving
 * settings writes them through LogFileMaintenanceConfiguration and then restarts the loop: the
 * previous loop's token is cancelled, and a new loop starts only when the stored settings say the
 * service is running. Each pass takes a snapshot of the environments from the lightweight service
 * and hands it to a LogFileCleaner, whose cancel flag is tied to the same token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Models.Utilities;
using Serilog;
namespace AM.Web.Services.File.LogFile
{
    public class LogFileMaintenanceService : ILogFileMaintenanceService
    {
        private CancellationTokenSource _cancellationTokenSource;
        private readonly int _maintenanceCycleInMilliseconds;
        private readonly ILightweightService _lightweightService;

        public LogFileMaintenanceService(ILightweightService lightweightService)
        {
            _lightweightService = lightweightService;
            // One day, 86,400,000 ms, which fits in an int.
            _maintenanceCycleInMilliseconds = (int)TimeSpan.FromDays(1).TotalMilliseconds;
        }

        public LogFileMaintenanceSettings GetLogFileMaintenanceSettings()
        {
            LogFileMaintenanceConfiguration configuration = new LogFileMaintenanceConfiguration();
            return configuration.GetLogFileMaintenanceSettings();
        }

        public LogFileMaintenanceSettings SetLogFileMaintenanceSettings(LogFileMaintenanceSettings logFileMaintenanceInstruction)
        {
            LogFileMaintenanceConfiguration configuration = new LogFileMaintenanceConfiguration();
            configuration.SaveLogFileMaintenanceSettings(logFileMaintenanceInstruction);

            // The restart reads the settings back from storage, so the loop uses what was just
            // saved. A stopped setting leaves only the cancellation of the old loop.
            StartLogFileMaintenance();

            // Returns a copy of the input rather than reading storage again.
            return new LogFileMaintenanceSettings { DaysToKeepLogFiles = logFileMaintenanceInstruction.DaysToKeepLogFiles, ServiceIsRunning = logFileMaintenanceInstruction.ServiceIsRunning };
        }

        public void StartLogFileMaintenance()
        {
            // This must come first: cancelling the old token ends the old loop and its cleaner, so
            // a second loop never runs alongside it.
            StopPreviousTask();

            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            var logFileMaintenanceInstruction = GetLogFileMaintenanceSettings();

            if (logFileMaintenanceInstruction.ServiceIsRunning)
            {
                // The task is started and not kept. Passing the token also stops it from starting
                // if a cancel comes before it is scheduled.
                Task.Run(() => ScheduleLogFileMaintenance(logFileMaintenanceInstruction.DaysToKeepLogFiles, token), token);
            }
        }

        private async Task ScheduleLogFileMaintenance(int daysToKeepLogFiles, CancellationToken token)
        {
            // The first pass runs at once, and each later pass starts a day after the previous one
            // finished.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await StartLogFileMaintenanceJob(daysToKeepLogFiles, token);
                }
                catch (Exception e) when (!token.IsCancellationRequested)
                {
                    // A file that cannot be deleted now (locked, access denied) is tried again at the next run
                    Log.Error(e, "Log file maintenance failed");
                }

                // Waits up to a day, but wakes as soon as the token is cancelled, which then ends
                // the loop.
                token.WaitHandle.WaitOne(_maintenanceCycleInMilliseconds);
            }
        }

        private void StopPreviousTask()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
        }

        private async Task StartLogFileMaintenanceJob(int daysToKeepLogFiles, CancellationToken token)
        {
            // The environment list is read before each pass, so environments added since the last
            // pass are included.
            var environments = _lightweightService.GetEnvironments().ToList();
            await Task.Run(async () =>
            {
                var logFileCleaner = new LogFileCleaner(environments);
                // Cancelling the token sets the cleaner's flag, so the cleaner stops before its
                // next file.
                token.Register(() => { logFileCleaner.CancelTask(); });
                await logFileCleaner.DeleteOldLogFiles(daysToKeepLogFiles);
            }, token);
        }
    }
}
