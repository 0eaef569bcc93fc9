using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class Utility
    {
        /// <summary>
        /// "Class.Member", to name where an event comes from.
        /// </summary>
        public static string GetMemberName(object instance, string memberName) => instance.GetType().Name + "." + memberName;

        /// <summary>
        /// The machine SID, S-1-5-21-x-y-z. Its three sub-authorities are the last 12 bytes of the
        /// account domain's V value, little-endian, which LocalSystem can read.
        /// </summary>
        public static string GetMachineSid()
        {
            using (RegistryKey account = Registry.LocalMachine.OpenSubKey(@"SAM\SAM\Domains\Account"))
            {
                byte[] v = (byte[])account.GetValue("V");
                return "S-1-5-21-" + string.Join("-", Enumerable.Range(0, 3).Select(i => System.BitConverter.ToUInt32(v, v.Length - 12 + 4 * i)));
            }
        }

        /// <summary>
        /// Runs the program, waits for it and returns its exit code.
        /// </summary>
        public static int RunProcessSync(string fileName, string arguments, bool noWindow)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = noWindow }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the program; the task ends with its exit code.
        /// </summary>
        public static Task<int> RunProcessAsync(string fileName, string arguments)
        {
            var exited = new TaskCompletionSource<int>();
            var process = new Process { StartInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }, EnableRaisingEvents = true };
            process.Exited += (sender, e) => exited.TrySetResult(process.ExitCode);
            process.Start();
            return exited.Task;
        }

        /// <summary>
        /// Restarts the machine now.
        /// </summary>
        public static void Reboot()
        {
            CustomLogger.TraceInfo("Restarting the machine");
            RunProcessSync("shutdown.exe", "/r /f /t 0", true);
        }
    }

    internal static class VersionHelper
    {
        public static string GetStringRegistryKeyValue(string keyName, string valueName) =>
            GetRegistryKeyValue<string>(keyName, valueName, null);

        /// <summary>
        /// keyName is the full path, HKEY_LOCAL_MACHINE\...; a missing key or value, or one of
        /// another type, gives defaultValue.
        /// </summary>
        public static T GetRegistryKeyValue<T>(string keyName, string valueName, T defaultValue) =>
            Registry.GetValue(keyName, valueName, defaultValue) is T value ? value : defaultValue;
    }
}
