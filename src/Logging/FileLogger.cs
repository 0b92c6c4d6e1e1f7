/*
 * Writes log entries as text lines appended to one file. Every public method formats a single line
 * stamped with local time to milliseconds and hands it to Write. Write drops the line while
 * logging is switched off, else appends it under a lock. The exception overloads either flatten
 * the whole exception text onto one line or keep only the type name and message.
 */
namespace Logging
{
    using System;
    using System.IO;

    /// <summary>
    /// Appends each entry as one line to a text file: time, category, source, details and exception.
    /// </summary>
    internal sealed class FileLogger : ILogger
    {
        private string filePath;
        private bool enabled = true;
        /// <summary>
        /// Serializes appends from concurrent callers of this instance so lines do not interleave.
        /// </summary>
        private object locker = new object();

        public FileLogger(string path)
        {
            this.filePath = path;
        }

        /// <summary>
        /// Switches writing on and off.
        /// </summary>
        public bool Enabled
        {
            set
            {
                this.enabled = value;
            }
        }

        public void LogWithTime(string msg)
        {
            this.Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, msg));
        }

        public void Log(string exInfo, string exSourceInfo, string exOfInfo, Diagnostics.LogCategory exType)
        {
            // Field order in the line is time, [category], source, context, details.
            this.Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3} {4}", DateTime.Now, exType, exSourceInfo, exOfInfo, exInfo));
        }

        public void Log(Exception ex, string exOfInfo, Diagnostics.LogCategory exType)
        {
            // Newlines in the exception text, stack trace included, become spaces so the entry
            // stays on one line.
            this.Log(ex.ToString().Replace(Environment.NewLine, " "), ex.Source, exOfInfo, exType);
        }

        /// <summary>
        /// Type name and message only, without the stack trace.
        /// </summary>
        public void LogSimple(Exception ex, string exOfInfo, Diagnostics.LogCategory exType)
        {
            this.Log(ex.GetType().FullName + ": " + ex.Message, ex.Source, exOfInfo, exType);
        }

        private void Write(string line)
        {
            if (!this.enabled)
                return;

            lock (this.locker)
            {
                // Each line opens, appends and closes the file; the file is created when it does
                // not exist yet.
                File.AppendAllText(this.filePath, line + Environment.NewLine);
            }
        }
    }
}
