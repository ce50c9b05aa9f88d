/*
 * Each WriteToLog call appends one line (the local time as yyyy-MM-dd HH:mm:ss, a space, then the
 * message) to the file given at construction, creating the file if it is absent; lock(this) orders
 * the calls made on one instance.
 */
using System;
using System.IO;

namespace AutomationMachine.Logging
{
    /// <summary>
    /// Appends time-stamped lines to a log file.
    /// </summary>
    public class FileLogger
    {
        private readonly string _filePath;

        public FileLogger(string filePath)
        {
            _filePath = filePath;
        }

        public void WriteToLog(string message)
        {
            lock (this)
            {
                File.AppendAllText(_filePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + System.Environment.NewLine);
            }
        }
    }
}
