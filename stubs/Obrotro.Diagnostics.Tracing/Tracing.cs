// Stand-in for Obrotro.Diagnostics.Tracing, the maker's tracing library, which can't be had here.
// A trace module gets its provider through TraceProviderFactory; CsvProvider and LogFileProvider
// append each trace line to a file. With no provider, traces go nowhere.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    public interface ITraceProvider
    {
        void Write(string moduleName, TraceLevel level, string message);
    }

    /// <summary>
    /// Appends one line for each trace to a file, shared by the threads of the process.
    /// </summary>
    public abstract class FileTraceProvider : ITraceProvider
    {
        private readonly object m_lock = new object();
        private readonly string m_path;

        protected FileTraceProvider(string path, bool append)
        {
            m_path = path;
            if (!append)
            {
                File.WriteAllText(path, string.Empty);
            }
        }

        public void Write(string moduleName, TraceLevel level, string message)
        {
            string line = FormatLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                level.ToString(), moduleName, Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture), message);
            lock (m_lock)
            {
                File.AppendAllText(m_path, line + Environment.NewLine);
            }
        }

        protected abstract string FormatLine(params string[] fields);
    }

    /// <summary>
    /// Rows of time, level, module, thread and message, quoted as CSV.
    /// </summary>
    public sealed class CsvProvider : FileTraceProvider
    {
        private CsvProvider(string path, bool append) : base(path, append)
        {
        }

        public static CsvProvider Create(string name, string path, bool append) => new CsvProvider(path, append);

        protected override string FormatLine(params string[] fields) =>
            string.Join(",", Array.ConvertAll(fields, f => "\"" + (f ?? string.Empty).Replace("\"", "\"\"") + "\""));
    }

    /// <summary>
    /// Plain lines: time, level, module and thread in brackets, then the message.
    /// </summary>
    public sealed class LogFileProvider : FileTraceProvider
    {
        private LogFileProvider(string path, bool append) : base(path, append)
        {
        }

        public static LogFileProvider Create(string name, string path, bool append) => new LogFileProvider(path, append);

        protected override string FormatLine(params string[] fields) =>
            $"{fields[0]} [{fields[1]}] [{fields[2]}] [{fields[3]}] {fields[4]}";
    }

    public static class TraceProviderFactory
    {
        /// <summary>
        /// Called with ProviderType and the module name; its result is the module's provider.
        /// </summary>
        public static Func<string, string, ITraceProvider> ExternalProviderLoader { get; set; }

        public static string ProviderType { get; set; }

        internal static ITraceProvider GetProvider(string moduleName) =>
            ExternalProviderLoader == null || ProviderType == null ? null : ExternalProviderLoader(ProviderType, moduleName);
    }

    /// <summary>
    /// The trace module named by T. The message is a format string when values follow it.
    /// </summary>
    public static class TraceModule<T>
    {
        public static void TraceVerbose(string format, params object[] args) => Trace(TraceLevel.Verbose, format, args);

        public static void TraceInformation(string format, params object[] args) => Trace(TraceLevel.Info, format, args);

        public static void TraceWarning(string format, params object[] args) => Trace(TraceLevel.Warning, format, args);

        public static void TraceError(string format, params object[] args) => Trace(TraceLevel.Error, format, args);

        private static void Trace(TraceLevel level, string format, object[] args)
        {
            ITraceProvider provider = TraceProviderFactory.GetProvider(typeof(T).Name);
            provider?.Write(typeof(T).Name, level, args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }
    }
}
