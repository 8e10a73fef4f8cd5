using System;
using System.Diagnostics;
using System.IO;

namespace Allanex.Client
{
    /// <summary>
    /// Error log of one indexing run. Each entry is traced and, when a log file is given, appended to it.
    /// </summary>
    public class InternalErrorHandler
    {
        public enum ErrorType
        {
            Error,
            Warning,
            Information
        }

        private readonly string logFile;
        private readonly object logLock = new object();

        public InternalErrorHandler(string logFile = null)
        {
            this.logFile = logFile;
        }

        public void Log(ErrorType type, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + type + "] " + message;
            Trace.WriteLine(line);
            if (string.IsNullOrEmpty(logFile))
                return;
            lock (logLock)
            {
                try
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // the log is a help only, indexing goes on without it
                }
            }
        }
    }
}
