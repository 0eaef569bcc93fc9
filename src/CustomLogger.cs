using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Traces through this program's trace module and writes entries to the Windows event log. A
    /// message is a format string only when values follow it; values that it has no place for,
    /// such as a caller's name, are left out.
    /// </summary>
    internal static class CustomLogger
    {
        public static void TraceVerb(string message, params object[] args) =>
            TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceVerbose(Format(message, args));

        public static void TraceInfo(string message, params object[] args) =>
            TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(Format(message, args));

        public static void TraceWarn(string message, params object[] args) =>
            TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceWarning(Format(message, args));

        public static void TraceError(string message, params object[] args) =>
            TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceError(Format(message, args));

        private static string Format(string message, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return message;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, message, args);
            }
            catch (FormatException)
            {
                // Braces that are not placeholders, such as JSON, are kept as they are.
                return message;
            }
        }

        internal static class EventLogManager
        {
            public static void DetectedInfo(string source, EventIds id, params string[] details) =>
                Write(source, id, EventLogEntryType.Information, details);

            public static void DetectedWarning(string source, EventIds id, params string[] details) =>
                Write(source, id, EventLogEntryType.Warning, details);

            public static void DetectedError(string source, EventIds id, params string[] details) =>
                Write(source, id, EventLogEntryType.Error, details);

            /// <summary>
            /// The entry's text is the event's name, then each detail on a line of its own. A failure
            /// to write is traced, so logging never stops the caller.
            /// </summary>
            private static void Write(string source, EventIds id, EventLogEntryType type, string[] details)
            {
                string message = string.Join(Environment.NewLine, new[] { id.ToString() }.Concat(details));
                try
                {
                    if (!EventLog.SourceExists(source))
                    {
                        EventLog.CreateEventSource(source, "Application");
                    }

                    EventLog.WriteEntry(source, message, type, (int)id);
                }
                catch (Exception ex)
                {
                    TraceError("Event log entry not written: " + message + " " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Names this program's trace module.
    /// </summary>
    internal class VdaUpdateServiceTraceModuleInstaller
    {
    }

    internal static class DefaultConstants
    {
        public const string ErrorMessage = "An unexpected error occurred: {0}";
    }
}
