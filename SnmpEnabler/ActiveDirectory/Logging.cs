/*
 * Collects timestamped log lines in memory and writes them out only when Flush is called. Every
 * logging method funnels into Add, which drops entries less severe than the level shared by all
 * instances through SetTraceLevel, then formats the message and appends it under a lock. Flush
 * reads the file path from the app settings, then appends the whole list and empties it under the
 * same lock, so entries added during a flush wait for the next one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace SnmpEnabler.ActiveDirectory
{
    /// <summary>
    /// Keeps log entries up to the level set and appends them to the file LogFilePath names on Flush
    /// </summary>
    public class Logging
    {
        /// <summary>
        /// Static, so SetTraceLevel changes filtering for every instance; at the default Warning,
        /// Error and Warning entries are kept.
        /// </summary>
        private static TraceLevel _traceLevel = TraceLevel.Warning;

        private readonly List<string> _entries = new List<string>();
        private readonly object _lock = new object();

        public static void SetTraceLevel(TraceLevel level)
        {
            _traceLevel = level;
        }

        public void Debug(string context, string format, params object[] args)
        {
            Add(TraceLevel.Verbose, context, format, args);
        }

        public void Debug(string context, Exception exception)
        {
            Add(TraceLevel.Verbose, context, exception.ToString(), null);
        }

        public void Info(string context, string format, params object[] args)
        {
            Add(TraceLevel.Info, context, format, args);
        }

        public void Warning(string context, string format, params object[] args)
        {
            Add(TraceLevel.Warning, context, format, args);
        }

        public void Error(string context, string format, params object[] args)
        {
            Add(TraceLevel.Error, context, format, args);
        }

        public void Error(string context, Exception exception)
        {
            Add(TraceLevel.Error, context, exception.ToString(), null);
        }

        /// <summary>
        /// Appends the kept entries to the log file
        /// </summary>
        public void Flush()
        {
            string path = ConfigurationManager.AppSettings["LogFilePath"];
            if (string.IsNullOrEmpty(path))
            {
                // Without a configured path nothing is written and the entries stay in memory for
                // a later flush.
                return;
            }

            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllLines(path, _entries);
                _entries.Clear();
            }
        }

        private void Add(TraceLevel level, string context, string format, object[] args)
        {
            // TraceLevel orders Off < Error < Warning < Info < Verbose, so at Warning an Info
            // entry (3 > 2) is dropped before any formatting.
            if (level > _traceLevel)
            {
                return;
            }

            // Format runs only with arguments, so exception text or messages holding braces pass
            // unchanged instead of being parsed as placeholders.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (_lock)
            {
                _entries.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, context, message));
            }
        }
    }
}
