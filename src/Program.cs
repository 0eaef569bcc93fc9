/*
 * Entry point for the update agent process. It first optionally routes tracing to a CSV file under
 * the common application data folder. It then runs the update agent service, either under the
 * Windows service control manager or, when started from a console, by calling the service's start
 * and stop handlers directly. Logging is set up first so that messages written during startup
 * reach the chosen provider.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [ExcludeFromCodeCoverage]
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            DebugLogger();
            RunService();
        }

        static void DebugLogger()
        {
            try
            {
                // A missing LogToFile setting makes this line throw. The empty catch below
                // swallows that and any other setup error, leaving tracing at its default.
                if (ConfigurationManager.AppSettings["LogToFile"].Equals("1"))
                {
                    string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "Logs");
                    Directory.CreateDirectory(logDirectory);
                    string logPath = Path.Combine(logDirectory, "VdaUpdateServiceLogs.csv");
                    // The path is built with a .csv extension just above, so this always picks
                    // CsvProvider, named after the file name without its extension.
                    ITraceProvider tp = Path.GetExtension(logPath).Equals(".csv", StringComparison.OrdinalIgnoreCase) ? CsvProvider.Create(Path.GetFileNameWithoutExtension(logPath), logPath, true) : LogFileProvider.Create(Path.GetFileNameWithoutExtension(logPath), logPath, true);

                    // The loader ignores both arguments and returns the same provider for any
                    // request.
                    TraceProviderFactory.ExternalProviderLoader = (string providerTypeString, string moduleName) =>
                    {
                        return tp;
                    };
                    TraceProviderFactory.ProviderType = ",";
                }
            }
            catch
            {
            }
        }

        static void RunService()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
             {
                new UpdateAgentService()
             };
            // UserInteractive is true when the process is launched from a console rather than by
            // the service control manager.
            if (Environment.UserInteractive)
            {
                // In interactive mode we invoke "OnStart"
                RunInteractive(ServicesToRun);
            }
            else
            {
                ServiceBase.Run(ServicesToRun);
            }
        }

        static void RunInteractive(ServiceBase[] services)
        {
            CustomLogger.TraceInfo("Services running in interactive mode.");

            // OnStart and OnStop are protected, so reflection is needed to call them outside the
            // service host. OnStart gets an empty argument array, and OnStop takes none.
            MethodInfo onStartMethod = typeof(ServiceBase).GetMethod("OnStart",
                BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in services)
            {
                CustomLogger.TraceInfo("Starting service: " + service.ServiceName + " ...");
                onStartMethod.Invoke(service, new object[] { new string[] { } });
            }

            Console.WriteLine();
            Console.WriteLine("Press any key to stop the process.");
            Console.ReadKey();
            Console.WriteLine();

            MethodInfo onStopMethod = typeof(ServiceBase).GetMethod("OnStop",
               BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (ServiceBase service in services)
            {
                CustomLogger.TraceInfo("Stopping service: " + service.ServiceName + " ...");
                onStopMethod.Invoke(service, null);
            }

            CustomLogger.TraceInfo("All services stopped.");
        }
    }
}
