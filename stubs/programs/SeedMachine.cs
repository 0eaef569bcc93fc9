// Stand-in for the Windows machine the agent runs on: seeds the registry values that the agent
// reads (machine SID, installed VDA version and product type, installed products, the update
// controller's address) and the key data file. Run with MONO_REGISTRY_PATH set to the registry
// folder that the service will use.
//
//   mono SeedMachine.exe CONTROLLER-ADDRESS [WS|TS] [SERVERVDI 0|1]
using System;
using System.IO;
using Microsoft.Win32;

static class SeedMachine
{
    internal static void Main(string[] args)
    {
        // The account domain's V value ends with the three sub-authorities of S-1-5-21-1111111111-2222222222-3333333333.
        var v = new byte[48];
        for (int i = 0; i < 3; i++)
        {
            BitConverter.GetBytes(1111111111u * (uint)(i + 1)).CopyTo(v, 36 + 4 * i);
        }

        Registry.LocalMachine.CreateSubKey(@"SAM\SAM\Domains\Account").SetValue("V", v, RegistryValueKind.Binary);
        RegistryKey vda = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent");
        vda.SetValue("ProductVersion", "2203.0.0.0");
        vda.SetValue("ServerVDI", args.Length > 2 ? int.Parse(args[2]) : 0, RegistryValueKind.DWord);
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Install\HDX").SetValue("ProductType", args.Length > 1 ? args[1] : "WS");
        AddProduct("{5B0C6D1E-2F3A-4B5C-8D9E-0F1A2B3C4D02}", "Obrotro Plugin Pack", "2.1.0.0", "{0A7E2A1C-3B61-4E4C-9D57-6A1B2C3D4E02}");
        AddProduct("{5B0C6D1E-2F3A-4B5C-8D9E-0F1A2B3C4D03}", "Obrotro Upgrade Agent", "7.40.0.0", "{0A7E2A1C-3B61-4E4C-9D57-6A1B2C3D4E03}");
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\UpdateServices\UpdateAgent").SetValue("UpdateControllerAddress", args[0]);

        string keyData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "Keydata.json");
        Directory.CreateDirectory(Path.GetDirectoryName(keyData));
        File.WriteAllText(keyData, "{\"CustomerId\":\"standin-customer\",\"ApiKey\":\"standin-key-1\"}");
        Console.WriteLine("Seeded the registry in " + Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + " and " + keyData);
    }

    static void AddProduct(string productCode, string name, string version, string upgradeCode)
    {
        RegistryKey product = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode);
        product.SetValue("DisplayName", name);
        product.SetValue("DisplayVersion", version);
        product.SetValue("UpgradeCode", upgradeCode);
    }
}
