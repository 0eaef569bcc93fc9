using System;
using System.IO;
using System.Linq;

namespace Obrotro.UpdateServices.UpdateAgent.Utils
{
    internal static class LogParser
    {
        /// <summary>
        /// Where the installers write their logs.
        /// </summary>
        public static string LogDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "InstallLogs");

        /// <summary>
        /// The lines of the newest installer log that tell of an error; empty when there is no log.
        /// </summary>
        public static string GetInstallationErrorLogs()
        {
            FileInfo latest = Directory.Exists(LogDirectory)
                ? new DirectoryInfo(LogDirectory).GetFiles("*.log").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()
                : null;
            return latest == null ? string.Empty : string.Join(Environment.NewLine,
                File.ReadLines(latest.FullName).Where(line => line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
