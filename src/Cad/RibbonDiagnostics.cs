using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// The plug-in's diagnostic log: timestamped lines in the temp folder's ribbon log, the latest of them kept for
    /// SSG_RIBBONDIAG. Logging never throws.
    /// </summary>
    internal static class RibbonDiagnostics
    {
        private const int MaxRecentEvents = 50;

        private static readonly Queue<string> Recent = new Queue<string>();
        private static readonly HashSet<string> LoggedKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Which load path Initialize took.</summary>
        public static string InitializeBranch { get; set; } = "(Initialize has not run)";

        public static string LogFilePath => Path.Combine(Path.GetTempPath(), HostInfo.RibbonLogFileName);

        /// <summary>This session's latest events, oldest first.</summary>
        public static IReadOnlyList<string> RecentEvents
        {
            get { lock (Recent) return Recent.ToArray(); }
        }

        public static void LogOnly(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message;
            lock (Recent)
            {
                Recent.Enqueue(line);
                while (Recent.Count > MaxRecentEvents) Recent.Dequeue();
                try
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch (Exception)
                {
                    // The log is best effort; a locked or missing temp folder must not break a command.
                }
            }
        }

        /// <summary>Logs the message only the first time the key is seen in this session.</summary>
        public static void LogOnce(string key, string message)
        {
            bool first;
            lock (LoggedKeys) first = LoggedKeys.Add(key);
            if (first) LogOnly(message);
        }

        /// <summary>Tells the user on the active drawing's command line, when there is one, and logs it.</summary>
        public static void Report(string message)
        {
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);
            }
            catch (Exception)
            {
                // No command line to write to: the log below still has it.
            }
            LogOnly(message);
        }
    }
}
