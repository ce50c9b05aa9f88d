/*
 * Writes image-creation progress and task results as lines in a log file for one computer, under
 * the environment's logging/systems directory. The constructor creates that directory and a
 * FileLogger for a new file named with a local timestamp and a random number, so each instance
 * normally gets its own file. Both Log overloads turn their input into a single line and pass it
 * through WriteToLog. WriteToLog drops any line identical to the one written just before it.
 */
using System;
using AutomationMachine.Data;
using AutomationMachine.Data.Threading;
using AutomationMachine.Logging;

namespace AM.Web.Services.Imaging
{
    public class ImageCreationLogger
    {
        /// <summary>
        /// Year, month, day, hour, minute and second run together without separators, so file names
        /// sort by creation time.
        /// </summary>
        private const string DateTimeFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// {0} is the timestamp and {1} is the random number.
        /// </summary>
        private const string LogFileName = "Deployment_{0}-{1}.log";

        /// <summary>
        /// {0} is the environment path and {1} is the computer id. The result ends with a slash, so
        /// the file name can be appended directly.
        /// </summary>
        private const string PathToLogDirectory = "{0}/logging/systems/{1}/";

        private const string TaskResultMessage = "{0}: {1}";

        /// <summary>
        /// The last line seen, used to skip consecutive duplicates. It starts null, so the first
        /// line is always written.
        /// </summary>
        private string _previousMessage;
        private FileLogger _logger;
        

        public ImageCreationLogger(string environmentPath, string computerId)
        {
            InitializeLogger(environmentPath, computerId);
        }

        public void Log(IProgressInfo progressInfo)
        {
            var infoToLog = ConstructLogMessage(progressInfo);

            WriteToLog(infoToLog);
        }

        public void Log(IAmTaskResult taskResult)
        {
            var taskResultType = "";
            // Unknown and Error both map to ERROR, and any value not listed maps to INFO.
            switch (taskResult.ResultType)
            {
                case AmTaskResultType.Unknown:
                    taskResultType = "ERROR";
                    break;
                case AmTaskResultType.Success:
                    taskResultType = "STATUS";
                    break;
                case AmTaskResultType.SuccessWithWarnings:
                    taskResultType = "WARN";
                    break;
                case AmTaskResultType.Error:
                    taskResultType = "ERROR";
                    break;
                default:
                    taskResultType = "INFO";
                    break;
            }

            //If no additional message has been specified by the task, we specify one by default
            if (string.IsNullOrWhiteSpace(taskResult.Message))
            {
                // The default text is written back onto the caller's taskResult, so its Message
                // stays changed after the call.
                switch (taskResult.ResultType)
                {
                    case AmTaskResultType.Unknown:
                        taskResult.Message = "Task result is unknown";
                        break;
                    case AmTaskResultType.Success:
                        taskResult.Message = "Success";
                        break;
                    case AmTaskResultType.SuccessWithWarnings:
                        taskResult.Message = "Succeeded with warnings";
                        break;
                    case AmTaskResultType.Error:
                        taskResult.Message = "One or more errors have occured";
                        break;
                    default:
                        taskResult.Message = "No additional information was provided by the task";
                        break;
                }
            }

            // Example: Success with a blank message becomes "STATUS: Success".
            var infoToLog = string.Format(TaskResultMessage, taskResultType, taskResult.Message);

            WriteToLog(infoToLog);
        }
        
        private void WriteToLog(string infoToLog)
        {
            if (ShouldAddToLog(infoToLog))
            {
                _logger.WriteToLog(infoToLog);

                _previousMessage = infoToLog;
            }
        }

        private void InitializeLogger(string environmentPath, string computerId)
        {
            var logFilesDirectory = string.Format(PathToLogDirectory, environmentPath, computerId);

            DirectoryUtilities.EnsureDirectoryCreated(logFilesDirectory);

            var pathToFile = logFilesDirectory + ComposeFileName();
            _logger = new FileLogger(pathToFile);
        }

        private static string ComposeFileName()
        {
            // Random.Next returns a non-negative int. It makes a name clash unlikely when two
            // loggers are created within the same second.
            var rnd = new Random().Next();
            var time = DateTime.Now.ToString(DateTimeFormat);

            return string.Format(LogFileName, time, rnd);
        }

        private static string ConstructLogMessage(IProgressInfo progressInfo)
        {
            // Text is preferred, and Details is used only when Text is null. An empty Text is
            // still used.
            var details = progressInfo.Text ?? progressInfo.Details;

            // Example: Progress 45 with Details "Copying" gives "45% Copying".
            var progress = progressInfo.Progress.ToString() + "%";

            return $"{progress} {details}";
        }

        private bool ShouldAddToLog(string infoToLog)
        {
            // string.Equals accepts null, so the initial null compares as different from any line.
            var isDifferent = !string.Equals(_previousMessage, infoToLog);
            _previousMessage = infoToLog;
            return isDifferent;
        }
    }
}
