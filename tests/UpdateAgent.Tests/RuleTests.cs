/*
 * Checks agent rules that need no controller: InstallManager state shared through the registry,
 * choosing a version among products that share an upgrade code, and how trace messages are
 * formatted. Each test that reads machine data reseeds the registry, and it passes a port that no
 * controller listens on.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Xunit;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    public class RuleTests
    {
        [Fact]
        public void InstallManagerState_LivesInTheRegistry_AndResetClearsIt()
        {
            Machine.Seed(Machine.NextPort());
            // The values are set on one instance and read back through a new one, so they must be
            // stored outside the instance, in the registry.
            var first = new InstallManager(null, null)
            {
                Reboot = true,
                Resume = true,
                State = InstallManager.InstallManagerState.InProgress,
                UpdateFile = "/downloads/setup.exe",
                UpgradeInfo = new UpgradeInfo { UpgradeId = "u1", ComponentType = ComponentType.PluginPack }
            };

            var second = new InstallManager(null, null);
            Assert.True(second.Reboot && second.Resume);
            Assert.Equal(InstallManager.InstallManagerState.InProgress, second.State);
            Assert.Equal("/downloads/setup.exe", second.UpdateFile);
            Assert.Equal(ComponentType.PluginPack, second.UpgradeInfo.ComponentType);

            // Resetting through second clears what first sees, since both read the same store.
            second.Reset();
            Assert.False(first.Reboot || first.Resume);
            Assert.Equal(InstallManager.InstallManagerState.Idle, first.State);
            Assert.Equal("", first.UpdateFile);
            Assert.Null(first.UpgradeInfo);

            // Start with CriticalError already set leaves the state as it was, as seen through the
            // other instance.
            first.State = InstallManager.InstallManagerState.CriticalError;
            first.Start();
            Assert.Equal(InstallManager.InstallManagerState.CriticalError, second.State);
        }

        [Fact]
        public void ProductVersion_OfSeveralProductsWithTheUpgradeCode_IsTheOneWhoseNameMatches()
        {
            Machine.Seed(Machine.NextPort());
            // Single throws unless exactly one configuration is for the Plugin Pack.
            var config = ComponentConfiguration.GetAll().Single(component => component.ComponentType == ComponentType.PluginPack);
            using (var agent = new UpdateAgent(null))
            {
                Assert.True(agent.GetVersion(config, out string single));
                Assert.Equal("2.1.0.0", single);

                RegistryKey other = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5B0C6D1E-2F3A-4B5C-8D9E-0F1A2B3C4D09}");
                other.SetValue("DisplayName", "Obrotro Plugin Helper");
                other.SetValue("DisplayVersion", "9.0.0.0");
                other.SetValue("UpgradeCode", config.UpgradeCode);
                Assert.True(agent.GetVersion(config, out string named));
                Assert.Equal("2.1.0.0", named);

                // No installed product has this name, so GetVersion returns false even though two
                // products carry the upgrade code.
                config.Name = "Obrotro Plugin Suite";
                Assert.False(agent.GetVersion(config, out string _));
                // Seed does not remove Uninstall entries, so the added product is deleted here.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{5B0C6D1E-2F3A-4B5C-8D9E-0F1A2B3C4D09}");
            }
        }

        [Fact]
        public void Trace_FormatsValues_AndKeepsBracesOfMessagesThatHaveNone()
        {
            MemoryTrace trace = Machine.Trace;
            // A value is given, so it is formatted in; its leading and trailing spaces give the
            // double space in the expected line.
            CustomLogger.TraceInfo("default command is {0}", " /quiet ");
            // No values follow, so the JSON braces are kept as they are instead of being read as
            // format items.
            CustomLogger.TraceWarn("config: {\"Name\":\"VDA\"}");
            // A value is passed, but the braces are not a format item; the test expects the text
            // to come through unchanged.
            CustomLogger.TraceError("body {\"State\":1}", nameof(Trace_FormatsValues_AndKeepsBracesOfMessagesThatHaveNone));

            Assert.Equal(1, trace.Count("Info default command is  /quiet "));
            Assert.Equal(1, trace.Count("Warning config: {\"Name\":\"VDA\"}"));
            Assert.Equal(1, trace.Count("Error body {\"State\":1}"));
        }
    }
}
