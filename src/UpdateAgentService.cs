/*
 * Windows service that hosts the update agent through dependency injection. The constructor
 * registers the services, but the container is only built when the service starts; at that point
 * an UpdateAgent is resolved and kept in a field. The named HTTP clients read proxy settings when
 * their handlers are created. The REST client's handler looks up the API client through the built
 * provider, so it works only after OnStart has run. A factory delegate maps a component type to
 * the install configuration it uses.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.ServiceProcess;
using Obrotro.UpdateServices.UpdateAgent.Model;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [ExcludeFromCodeCoverage]
    internal class UpdateAgentService : ServiceBase
    {
        private System.ComponentModel.IContainer components;
        private UpdateAgent _UpdateAgent;
        private IServiceCollection _ServiceCollection;
        private IServiceProvider _ServiceProvider;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name must match the one the installer registers, because the service control
        /// manager finds the service by that name.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "ObrotroUpgradeAgent";
        }

        public UpdateAgentService()
        {
            ConfigureServices();
            InitializeComponent();
        }

        ~UpdateAgentService()
        {
        }

        protected override void OnStart(string[] args)
        {
            CustomLogger.TraceVerb("Entry");
            StartUpdateAgent();
            CustomLogger.TraceVerb("Exit");
        }

        protected override void OnStop()
        {
        }

        private void StartUpdateAgent()
        {
            CustomLogger.TraceVerb("Entry");
            // Assigning the provider here also makes it available to the ProxyForRest handler
            // lambda, which reads this field when it creates a handler.
            _ServiceProvider = _ServiceCollection.BuildServiceProvider();
            _UpdateAgent = _ServiceProvider.GetService<UpdateAgent>();
            CustomLogger.TraceVerb("Exit");
        }


        private void ConfigureServices()
        {
            _ServiceCollection = new ServiceCollection();
            _ServiceCollection.AddTransient<UpdateAgent, UpdateAgent>();
            // Singletons are shared for the provider's lifetime. Transient types such as
            // UpdateAgent and InstallManager get a new instance on each resolve.
            _ServiceCollection.AddSingleton<IApiClient, ApiClientBase>();
            _ServiceCollection.AddSingleton<IUpdateControllerClient, UpdateControllerClient>();
            _ServiceCollection.AddTransient<IInstallManager, InstallManager>();
            _ServiceCollection
              .AddHttpClient("ProxyForRest")
              .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
              {
                  Proxy = Proxy.ReadProxyInformation(_ServiceProvider.GetService<IApiClient>().GetUpdateControllerAddress())
              });
            _ServiceCollection
             .AddHttpClient("ProxyForCDN")
             .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
             {
                 Proxy = Proxy.ReadCDNProxyInformation()
             });
            _ServiceCollection.AddTransient<CvadUpdateConfig, CvadUpdateConfig>();
            _ServiceCollection.AddTransient<VusUpdateConfig, VusUpdateConfig>();
            _ServiceCollection.AddTransient<Func<ComponentType, IInstallConfig>>(serviceProvider =>
            {
                return (ComponentType componentType) =>
                {
                    // UpdateAgentService resolves CvadUpdateConfig, and every other component type
                    // falls back to VusUpdateConfig.
                    if (componentType == ComponentType.UpdateAgentService)
                    {
                        return serviceProvider.GetRequiredService<CvadUpdateConfig>();
                    }
                    else
                    {
                        return serviceProvider.GetRequiredService<VusUpdateConfig>();
                    }
                };
            });
        }
    }
}
