/*
 * Checks what the agent sends to the controller: the installed component versions, status reports
 * and their retries, and the key headers before and after a key refresh, and that a key refresh
 * overlapping the first tick does not deadlock. Each test builds a Controller, which reseeds the
 * registry and takes new ports, starts the service and then inspects the calls recorded by
 * StandInController.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Xunit;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    public class ReportingTests
    {
        [Fact]
        public void FirstTick_ReportsTheVersionsWithTheKeysAndStoresTheMachineId()
        {
            using (var controller = new Controller())
            {
                ServiceRun.Start();

                // The SID in the query is the one derived from the seeded account domain value.
                var idRequest = controller.Calls("GET", "/machines?sid=S-1-5-21-1111111111-2222222222-3333333333").First();
                var bulk = controller.Calls("POST", "/components").First();
                // The versions come from the seed: the VDA's ProductVersion, and the
                // DisplayVersion of the Plugin Pack and Upgrade Agent Uninstall entries, in that
                // order.
                Assert.Equal(
                    "[{\"ComponentType\":\"VDA\",\"Version\":\"2203.0.0.0\"},{\"ComponentType\":\"PluginPack\",\"Version\":\"2.1.0.0\"},{\"ComponentType\":\"UpdateAgentService\",\"Version\":\"7.40.0.0\"}]",
                    bulk.Body);
                Assert.Equal("standin-key-1", bulk.Headers["ApiKey"]);
                Assert.Equal("standin-customer", idRequest.Headers["CustomerId"]);
                Assert.Contains("/machines/" + UpdateAgent.MachineId + "/components", bulk.Url);
                Assert.Equal(36, UpdateAgent.MachineId.Length);
            }
        }

        [Fact]
        public void RefusedBulkPost_FallsBackToOnePostPerComponent()
        {
            using (var controller = new Controller())
            {
                // The bulk POST is answered 404, which should make the agent post each component
                // to its own URL.
                controller.StandIn.RefuseBulk = true;
                ServiceRun.Start();

                Assert.Equal(404, controller.Calls("POST", "/components").First().Status);
                Assert.Equal("{\"Version\":\"2203.0.0.0\"}", controller.Calls("POST", "/components/VDA").First().Body);
                Assert.Equal("{\"Version\":\"2.1.0.0\"}", controller.Calls("POST", "/components/PluginPack").First().Body);
                Assert.Equal("{\"Version\":\"7.40.0.0\"}", controller.Calls("POST", "/components/UpdateAgentService").First().Body);
            }
        }

        [Fact]
        public void RefusedStatus_IsRepublishedOnLaterTicks_UntilTakenOrOutOfRetries()
        {
            using (var controller = new Controller())
            {
                var run = ServiceRun.Start();
                // Refusal starts only after Start, so the first tick's reports are accepted.
                controller.StandIn.RefuseStatus = true;
                run.Agent.ReportStatus("kept", MachineScheduleState.Failed, "refused");
                for (int tick = 0; tick < 10; tick++)
                {
                    run.Tick();
                }

                // The first report, then one retry on each of nine ticks; the tenth tick sends nothing.
                Assert.Equal(10, controller.Calls("PUT", "/kept/state").Length);

                // This report is refused once when sent (503); the next tick republishes it and it
                // is taken (200), and the tick after that sends nothing more.
                run.Agent.ReportStatus("taken", MachineScheduleState.Succeeded, "refused first");
                controller.StandIn.RefuseStatus = false;
                run.Tick();
                run.Tick();
                Assert.Equal(new[] { 503, 200 }, controller.Calls("PUT", "/taken/state").Select(call => call.Status));
            }
        }

        [Fact]
        public void KeyRefresh_MakesLaterCallsCarryTheKeysNowInTheFile()
        {
            using (var controller = new Controller())
            {
                var run = ServiceRun.Start();
                // Rewriting the file alone changes nothing: the following tick still sends
                // standin-key-1 until RefreshKeys reloads the file.
                File.WriteAllText(UpdateControllerClient.KeyDataPath, "{\"CustomerId\":\"standin-customer\",\"ApiKey\":\"standin-key-2\"}");
                run.Tick();
                Assert.Equal("standin-key-1", controller.StandIn.Calls().Last().Headers["ApiKey"]);

                run.RefreshKeys();
                run.Tick();

                Assert.Equal("standin-key-2", controller.StandIn.Calls().Last().Headers["ApiKey"]);
            }
        }

        [Fact]
        public void KeyRefresh_DuringTheFirstTick_WaitsForItAndBothEnd()
        {
            using (new Controller())
            {
                // The first tick holds the updater lock and has not yet taken the reporter lock.
                Machine.Trace.PauseAt("Reporting Versions once from RunUpdater");
                // Begin returns while the first tick is held at the paused trace line.
                var run = ServiceRun.Begin();
                Machine.Trace.WaitForPause();
                // A background thread cannot keep the test process alive if the two end up waiting
                // on each other.
                var refresher = new Thread(run.RefreshKeys) { IsBackground = true };
                refresher.Start();
                // Gives the refresher time to block on its lock before the tick goes on, so the
                // two really overlap.
                Thread.Sleep(500);
                Machine.Trace.Resume();

                // A join that times out shows that the refresh and the tick are waiting on each
                // other.
                Assert.True(refresher.Join(TimeSpan.FromSeconds(20)), "the key refresh and the first tick wait on each other");
            }
        }
    }
}
