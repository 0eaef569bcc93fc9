// Stand-in for Obrotro.Install, the maker's MSI support library, which can't be had here. msi.dll does
// not exist, so related products are read from where installed products are recorded:
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{product code}, values DisplayName,
// DisplayVersion and UpgradeCode.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obrotro.Install
{
    public class Product
    {
        public string ProductName { get; set; }

        public string ProductVersion { get; set; }
    }

    public static class MsiSupport
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The installed products that carry this upgrade code; none when nothing is installed.
        /// </summary>
        public static List<Product> EnumRelatedProducts(string upgradeCode)
        {
            var products = new List<Product>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                foreach (string productCode in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey product = uninstall.OpenSubKey(productCode))
                    {
                        if (string.Equals(product?.GetValue("UpgradeCode") as string, upgradeCode, StringComparison.OrdinalIgnoreCase))
                        {
                            products.Add(new Product
                            {
                                ProductName = product.GetValue("DisplayName") as string,
                                ProductVersion = product.GetValue("DisplayVersion") as string
                            });
                        }
                    }
                }
            }

            return products;
        }
    }
}
