/*
 * Formats a message, optional details or an exception, and sends it to the Application event log
 * at Information or Error level. Every public method funnels into Write.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Reflection;

namespace ActiveDirectory.Core.Helpers
    {
    /// <summary>
    /// Writes one entry to the Application event log per call, with the assembly's short name as
    /// source and the calling method's key before the text.
    /// </summary>
    public static class Logging
        {
        /// <summary>
        /// Computed once per process: the assembly's display name is split at commas, and only the
        /// simple name in front of the first comma is kept.
        /// </summary>
        private static string _product = Assembly.GetExecutingAssembly().FullName.Split(',')[0];

        public static void WriteInformation(string method, string message, string details = null)
            {
            Write(method, message + (details == null ? "" : Environment.NewLine + details), EventLogEntryType.Information);
            }

        public static void WriteError(string method, string message)
            {
            Write(method, message, EventLogEntryType.Error);
            }

        public static void WriteException(string method, Exception exception, string message = null)
            {
            // The optional message goes on its own line above the exception's ToString text, which
            // carries the type, message and stack trace.
            Write(method, (message == null ? "" : message + Environment.NewLine) + exception, EventLogEntryType.Error);
            }

        public static void WritePowerShellError(string method, ErrorRecord error)
            {
            Write(method, error.ToString(), EventLogEntryType.Error);
            }

        private static void Write(string method, string text, EventLogEntryType type)
            {
            // A fresh EventLog is opened and disposed on every call. Nothing here catches a
            // failure of WriteEntry, such as lacking the rights to register the source, so such a
            // failure reaches the caller.
            using (var eventLog = new EventLog("Application"))
                {
                eventLog.Source = _product;
                eventLog.WriteEntry(method + " " + text, type);
                }
            }
        }
    }
