/*
 * Gives the tests a private machine and a way to drive the agent service without running it as a
 * real service. Machine's static constructor runs on first use of any Machine member (every
 * Controller does this through NextPort). It points the Mono registry and event log at a
 * per-process folder, puts the run folder's bin first on PATH and sends every trace module to one
 * in-memory MemoryTrace. Controller reseeds the registry to call a StandInController on a fresh
 * pair of ports and writes the schedule file that it serves. ServiceRun calls the service's
 * protected OnStart through reflection and then invokes the agent's private timer callbacks on the
 * test's thread. The assembly attribute turns off parallel test collections, so the shared
 * registry, trace and port counter serve one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using ControllerStandIn;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obrotro.Diagnostics.Tracing;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    /// <summary>
    /// The machine the tests run on: a registry and event log of their own, the stand-ins that
    /// stubs/setup.sh made in stubs/run, and the traces of the agent kept in memory.
    /// </summary>
    internal static class Machine
    {
        /// <summary>
        /// The process id in the folder name keeps two test processes on one host from sharing a
        /// registry or event log.
        /// </summary>
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "updateagent-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Run = FindRun();
        /// <summary>
        /// Read from the agent's own LogParser, so tests look for install logs in the folder the
        /// agent parses.
        /// </summary>
        public static readonly string InstallLogs = Utils.LogParser.LogDirectory;
        /// <summary>
        /// One instance for the whole process: lines build up across tests, so a test counts before
        /// acting and compares afterwards, as ServiceRun.Start does.
        /// </summary>
        public static readonly MemoryTrace Trace = new MemoryTrace();
        /// <summary>
        /// NextPort adds 2 before returning, so the first controller gets 18002 for HTTP and 18003
        /// (Port + 1) for HTTPS, and the next gets 18004 and 18005, so no two pairs overlap.
        /// </summary>
        private static int s_port = 18000;

        static Machine()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Temp, "eventlog"));
            // A program the agent starts by bare name is found in Run/bin before any copy
            // elsewhere on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Run, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // GetProvider returns null when either the loader or ProviderType is null, so both
            // must be set; the loader ignores both of its arguments and returns the same
            // MemoryTrace for every module.
            TraceProviderFactory.ExternalProviderLoader = (type, module) => Trace;
            TraceProviderFactory.ProviderType = "memory";
        }

        public static string EventLogFolder => Path.Combine(Temp, "eventlog");

        public static int NextPort() => s_port += 2;

        /// <summary>
        /// Clears the agent's state and seeds the machine as stubs/setup.sh does, for a controller on port.
        /// </summary>
        public static void Seed(int port, string productType = "WS", string serverVdi = "0")
        {
            // Passing false means a missing key is not an error. Only SOFTWARE\Obrotro is removed,
            // so Uninstall entries that a test adds stay until that test deletes them; SeedMachine
            // overwrites only its own two products.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro", false);
            // SeedMachine reads these as controller address, product type and ServerVDI, and
            // parses ServerVDI with int.Parse, so serverVdi must be a number.
            SeedMachine.Main(new[] { $"http://localhost:{port}/", productType, serverVdi });
        }

        /// <summary>
        /// Uses the agent's own hash routine, so an expected hash is computed the way the agent
        /// checks downloads.
        /// </summary>
        public static string Hash(string file) => PackageHashValidation.CalculateSHA256Hash(Path.Combine(Run, "files", file));

        public static string Thumbprint(string signer) => new X509Certificate2(Path.Combine(Run, "pki", signer + ".crt")).Thumbprint;

        /// <summary>
        /// A missing file yields no lines instead of an exception, so a test can read a log before
        /// anything has written it.
        /// </summary>
        public static string[] Lines(string file) => File.Exists(file) ? File.ReadAllLines(file) : new string[0];

        /// <summary>
        /// The condition is checked before any wait, so a condition that already holds returns at
        /// once; after that it is polled every 50 ms, and the assertion fails the test once the
        /// elapsed time reaches the limit.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Walks up from the test binaries to the first folder holding stubs/setup.sh. It throws if
        /// stubs/run does not exist there, or if no such folder is found before the root.
        /// </summary>
        private static string FindRun()
        {
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
            {
                if (File.Exists(Path.Combine(folder.FullName, "stubs", "setup.sh")))
                {
                    string run = Path.Combine(folder.FullName, "stubs", "run");
                    return Directory.Exists(run) ? run : throw new InvalidOperationException("Run bash stubs/setup.sh first.");
                }
            }

            throw new InvalidOperationException("stubs/setup.sh not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }

    /// <summary>
    /// Each line is kept as the TraceLevel name, a space and the message, e.g. "Info default
    /// command is  /quiet ", and Count matches substrings of these lines.
    /// </summary>
    internal sealed class MemoryTrace : ITraceProvider
    {
        private readonly List<string> m_lines = new List<string>();
        /// <summary>
        /// Set by the traced thread once it stops, so the test knows the pause has been reached.
        /// </summary>
        private readonly ManualResetEventSlim m_paused = new ManualResetEventSlim();
        /// <summary>
        /// Set by the test to release the paused thread.
        /// </summary>
        private readonly ManualResetEventSlim m_resume = new ManualResetEventSlim();
        private string m_pauseAt;

        /// <summary>
        /// The line is recorded and the pause decided under one lock. m_pauseAt is cleared there,
        /// so one PauseAt stops a single thread. The wait happens outside the lock, so other
        /// threads can go on tracing and the test can call Count while one thread is held.
        /// </summary>
        public void Write(string moduleName, TraceLevel level, string message)
        {
            bool pause;
            lock (m_lines)
            {
                m_lines.Add(level + " " + message);
                pause = m_pauseAt != null && message.Contains(m_pauseAt);
                if (pause)
                {
                    m_pauseAt = null;
                }
            }

            if (pause)
            {
                m_paused.Set();
                // No timeout: the thread stays blocked until Resume is called.
                m_resume.Wait();
            }
        }

        /// <summary>
        /// The next thread that traces a line holding text waits there until Resume.
        /// </summary>
        public void PauseAt(string text)
        {
            // Both events are reset before the text is armed, so signals left from an earlier
            // pause can neither satisfy WaitForPause nor let the next paused thread run on at
            // once.
            m_paused.Reset();
            m_resume.Reset();
            lock (m_lines)
            {
                m_pauseAt = text;
            }
        }

        public void WaitForPause() => Assert.True(m_paused.Wait(TimeSpan.FromSeconds(60)), "Timed out waiting for the pause");

        public void Resume() => m_resume.Set();

        /// <summary>
        /// Counts every matching line recorded since the process started, not just those of the
        /// current test.
        /// </summary>
        public int Count(string text)
        {
            lock (m_lines)
            {
                return m_lines.Count(line => line.Contains(text));
            }
        }
    }

    /// <summary>
    /// The controller stand-in on a port of its own, with the machine seeded to call it.
    /// </summary>
    internal sealed class Controller : IDisposable
    {
        /// <summary>
        /// Named after the port, so each controller reads its own schedule file under Temp.
        /// </summary>
        private readonly string m_schedule;

        /// <summary>
        /// Pass seed false to keep the registry as it is (only the new ports are taken); otherwise
        /// the machine is reseeded to call this controller.
        /// </summary>
        public Controller(string productType = "WS", string serverVdi = "0", bool seed = true)
        {
            Port = Machine.NextPort();
            if (seed)
            {
                Machine.Seed(Port, productType, serverVdi);
            }

            m_schedule = Path.Combine(Machine.Temp, $"schedule-{Port}.json");
            // HTTP is served on Port and HTTPS on Port + 1, the port that Serve writes into
            // DownloadLink.
            StandIn = new StandInController(new Dictionary<string, string>
            {
                ["port"] = Port.ToString(),
                ["https-port"] = (Port + 1).ToString(),
                ["files"] = Path.Combine(Machine.Run, "files"),
                ["cert"] = Path.Combine(Machine.Run, "pki", "server.cer"),
                ["key"] = Path.Combine(Machine.Run, "pki", "server.pvk"),
                ["schedule"] = m_schedule
            });
            StandIn.Start();
        }

        public int Port { get; }

        public StandInController StandIn { get; }

        /// <summary>
        /// Serves a schedule of stubs/run/schedules with its downloads on this stand-in. An edit
        /// changes it and signs its package list again with the signer's key.
        /// </summary>
        public void Serve(string name, Action<UpgradeInfo> edit = null)
        {
            // Reads the named template from the run folder, then points its downloads at this
            // controller's HTTPS port.
            var upgrade = JsonConvert.DeserializeObject<UpgradeInfo>(File.ReadAllText(Path.Combine(Machine.Run, "schedules", name + ".json")));
            upgrade.DownloadLink = $"https://localhost:{Port + 1}/files";
            if (edit != null)
            {
                // The edit runs before signing, so the new signature covers the edited installer
                // list. Without an edit, the template's own signature is kept unchanged.
                edit(upgrade);
                using (var signer = new X509Certificate2(Path.Combine(Machine.Run, "pki", "signer.pfx"), "standin"))
                using (RSA key = signer.GetRSAPrivateKey())
                {
                    // Signs the UTF-8 JSON of VDAPackageInfo.Installers with RSA, SHA-256 and
                    // PKCS#1 padding.
                    upgrade.VDAPackageInfo.Signature = Convert.ToBase64String(key.SignData(
                        Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(upgrade.VDAPackageInfo.Installers)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            }

            // Replaces the whole schedule file that was passed to StandInController as its
            // schedule.
            File.WriteAllText(m_schedule, JsonConvert.SerializeObject(upgrade));
        }

        /// <summary>
        /// urlPart is matched as a substring, so "/components" also matches the per-component URLs
        /// such as "/components/VDA".
        /// </summary>
        public RecordedCall[] Calls(string method, string urlPart) =>
            StandIn.Calls().Where(call => call.Method == method && call.Url.Contains(urlPart)).ToArray();

        /// <summary>
        /// The status reports, as "State: Message".
        /// </summary>
        public string[] Statuses() => Calls("PUT", "/state")
            .Select(call => JsonConvert.DeserializeAnonymousType(call.Body, new { State = "", Message = "" }))
            .Select(status => status.State + ": " + status.Message).ToArray();

        public void Dispose() => StandIn.Dispose();
    }

    /// <summary>
    /// The service started as Program starts it (OnStart), and the agent it holds.
    /// </summary>
    internal sealed class ServiceRun
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        private ServiceRun(UpdateAgent agent)
        {
            Agent = agent;
        }

        public UpdateAgent Agent { get; }

        /// <summary>
        /// A service start; returns when the updater's first tick has ended.
        /// </summary>
        public static ServiceRun Start()
        {
            // The count is taken first because the shared trace holds ticks from earlier tests;
            // only a rise above it marks this run's first tick.
            int ticks = Machine.Trace.Count("OnTimerTickUpdater Checking for Updates");
            var run = Begin();
            Machine.WaitFor(() => Machine.Trace.Count("OnTimerTickUpdater Checking for Updates") > ticks, "the first tick");
            // Seeing the trace line only shows that a tick has begun. Entering and leaving the
            // agent's private m_timerLockUpdater blocks until the thread that holds it lets go, so
            // Start does not return while a tick holding that lock is still running.
            lock (typeof(UpdateAgent).GetField("m_timerLockUpdater", Hidden).GetValue(run.Agent))
            {
            }

            return run;
        }

        /// <summary>
        /// A service start; returns at once, while the updater's first tick runs.
        /// </summary>
        public static ServiceRun Begin()
        {
            var service = new UpdateAgentService();
            // OnStart is protected on ServiceBase, so it is called through reflection with an
            // empty argument list; the agent is then read from the service's private _UpdateAgent
            // field.
            typeof(ServiceBase).GetMethod("OnStart", Hidden).Invoke(service, new object[] { new string[0] });
            return new ServiceRun((UpdateAgent)typeof(UpdateAgentService).GetField("_UpdateAgent", Hidden).GetValue(service));
        }

        public void Tick() => Invoke("OnTimerTickUpdater");

        public void RefreshKeys() => Invoke("OnTimerTickKeydataRefresher");

        /// <summary>
        /// Runs the private timer callback on the calling thread with a null state and returns when
        /// it ends; an exception it throws reaches the test wrapped in TargetInvocationException.
        /// </summary>
        private void Invoke(string timerCallback) => typeof(UpdateAgent).GetMethod(timerCallback, Hidden).Invoke(Agent, new object[] { null });
    }
}
