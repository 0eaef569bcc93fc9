/*
 * The install tooling finds this installer through RunInstaller. It registers the agent as an
 * automatically started service that runs under LocalSystem, using the same service name the
 * service class sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [RunInstaller(true)]
    public class UpdateAgentServiceInstaller : Installer
    {
        public UpdateAgentServiceInstaller()
        {
            var spInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            Installers.Add(spInstaller);

            var installer = new ServiceInstaller
            {
                ServiceName = "ObrotroUpgradeAgent",
                StartType = ServiceStartMode.Automatic,
                Description = "Obrotro Update Services Update Agent"
            };
            Installers.Add(installer);
        }
    }
}
