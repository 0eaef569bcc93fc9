using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class RegistryConfiguration
    {
        /// <summary>
        /// Returns defValue when the key is missing, the value is absent, or the stored type is not
        /// exactly T. A DWORD reads back as int, so asking for long gives the default.
        /// </summary>
        public static T GetSetting<T>(string keyName, string valueName, T defValue)
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyName);
            if (rk != null)
            {
                var value = rk.GetValue(valueName);
                rk.Close();
                if (value is T)
                {
                    return (T)value;
                }
            }

            return defValue;
        }

        /// <summary>
        /// Creates the key under LocalMachine if it does not exist, so the process needs write
        /// rights there. The key is flushed at once, so a value set just before the process exits
        /// (VusUpdateConfig.OnInstall) is kept.
        /// </summary>
        public static void SetSetting<T>(string keyName, string valueName, T value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyName, true))
            {
                key.SetValue(valueName, value);
                key.Flush();
            }
        }
    }
}
