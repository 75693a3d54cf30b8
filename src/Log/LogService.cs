/*
 * Each line gets a millisecond local timestamp and the eLogType name, and any exception is
 * flattened onto the same line. Folder creation and the append both run under one lock held by the
 * single shared instance.
 */
using System;
using System.IO;

namespace MELTETIX.WGT.Log
{
    /// <summary>
    /// Each line shows the member name as written, so Error and ERROR give different tags.
    /// </summary>
    public enum eLogType
    {
        Normal,
        Debug,
        Warning,
        Error,
        INFO,
        ERROR
    }

    /// <summary>
    /// Appends one line per call to a daily file in the Log folder beside the running program.
    /// </summary>
    public class LogService
    {
        private static readonly LogService _LogService = new LogService();
        public static LogService Instance
        {
            get { return _LogService; }
        }

        /// <summary>
        /// It only orders callers inside this process; another process appending to the same file
        /// is not held back by it.
        /// </summary>
        private readonly object _lock = new object();

        private LogService()
        {
        }

        public void AddLog(eLogType type, string message)
        {
            AddLog(type, message, null);
        }

        public void AddLog(eLogType type, string message, Exception ex)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}";
            if (ex != null)
            {
                // Exception text spans several lines; replacing each newline with " | " keeps one
                // entry per line.
                line += " " + ex.ToString().Replace(Environment.NewLine, " | ");
            }
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                // The file name comes from the current local date, so the first call after
                // midnight starts a new file.
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
            }
        }
    }
}
