// Stand-in for ObrotroUpgradeAgent_x64.msi, the maker's agent package, which can't be had here.
// Run (by the self-update stand-in), it records the product where installed products are kept:
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{product code}. With
// STANDIN_INSTALL_FAIL=1 it changes nothing and returns 1603, a failed install.
using System;
using Microsoft.Win32;

static class AgentMsi
{
    const string Version = "7.45.0.0";

    static int Main()
    {
        if (Environment.GetEnvironmentVariable("STANDIN_INSTALL_FAIL") == "1")
        {
            return 1603;
        }

        using (RegistryKey product = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5B0C6D1E-2F3A-4B5C-8D9E-0F1A2B3C4D03}"))
        {
            product.SetValue("DisplayName", "Obrotro Upgrade Agent");
            product.SetValue("DisplayVersion", Version);
            product.SetValue("UpgradeCode", "{0A7E2A1C-3B61-4E4C-9D57-6A1B2C3D4E03}");
        }

        return 0;
    }
}
