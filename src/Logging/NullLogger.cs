/*
 * Implements ILogger with every member empty, so code holding this logger can call any logging
 * method and nothing is recorded or output.
 */
namespace Logging
{
    internal sealed class NullLogger : Logging.ILogger
    {
        public NullLogger()
        {
        }

        public void Log(string message, string source, string details, Diagnostics.LogCategory category)
        {
        }

        /// <summary>
        /// Enabled has only a setter, which ignores the value, so it cannot be read back.
        /// </summary>
        public bool Enabled
        {
            set
            {
            }
        }

        public void Log(System.Exception exception, string source, Diagnostics.LogCategory category)
        {
        }

        public void LogSimple(System.Exception exception, string source, Diagnostics.LogCategory category)
        {
        }

        public void LogWithTime(string message)
        {
        }
    }
}
