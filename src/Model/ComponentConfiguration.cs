using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    public enum ComponentType
    {
        VDA,
        VDACoreProduct,
        PluginPack,
        UpdateAgentService
    }

    public enum CheckType
    {
        /// <summary>
        /// The version of the installed product with UpgradeCode.
        /// </summary>
        ProductName,

        /// <summary>
        /// The registry value ValueName under RegKey.
        /// </summary>
        RegistryKey
    }

    /// <summary>
    /// A component whose version is reported, as the data file beside the program lists it.
    /// </summary>
    public class ComponentConfiguration
    {
        public const string FileName = "ComponentConfiguration.json";

        public string Name { get; set; }

        public ComponentType ComponentType { get; set; }

        public string VersionType { get; set; }

        public CheckType CheckType { get; set; }

        /// <summary>
        /// Full key path, such as HKEY_LOCAL_MACHINE\SOFTWARE\...
        /// </summary>
        public string RegKey { get; set; }

        public string ValueName { get; set; }

        public string UpgradeCode { get; set; }

        public static List<ComponentConfiguration> GetAll()
        {
            return JsonConvert.DeserializeObject<List<ComponentConfiguration>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName)));
        }
    }

    public class CompVersion
    {
        public CompVersion(ComponentType componentType, string version)
        {
            ComponentType = componentType;
            Version = version;
        }

        public ComponentType ComponentType { get; }

        public string Version { get; }
    }
}
