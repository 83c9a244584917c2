using System;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CoreLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Remoting;
using ScreenService;
using Seldevel.Alerts;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Alerts
{
    public class AlertClientTests
    {
        // The alert editor runs in the service: a client acts on its page (specialpages/alerteditor) with these parameters.
        private static string Edit(OutlineInfo screens, object parameters)
        {
            var requestParams = JsonConvert.DeserializeObject<ExpandoObject>(JsonConvert.SerializeObject(parameters), new ExpandoObjectConverter());
            return screens.DoAction(new ToolboxCollection { Page = "specialpages/alerteditor", RequestParams = requestParams }).HTML;
        }

        [Fact]
        public void A_client_creates_edits_and_deletes_an_alert_in_the_editor_and_no_alert_starts_in_free_mode()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var alerts = new TemplateLoader(client.GetSingletonServiceIDByName(Constants.AlertService), client);
                var screens = new OutlineInfo(client.GetSingletonServiceIDByName(nameof(IScreenService)), client);
                string collectorID = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(500), null, true);
                var collector = server.GetCollectorByID(collectorID);
                var hop = new TaskCompletionSource<Seldevel.Model.ITraceEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                collector.TraceHopEvent += args => hop.TrySetResult(args);
                Assert.True(hop.Task.Wait(TimeSpan.FromSeconds(10)));
                string sessionID = collector.SessionID;
                int hostID = collector.TargetHost.HostID;

                string created = Edit(screens, new
                {
                    action = "finish", name = "slow", conditionType = "LatencySampleCountCondition", actionType = "LogToFile", trigger = 3,
                    condition = JsonConvert.SerializeObject(new { SamplesToExamine = 3, SamplesOver = 2, OverMS = 250 }),
                    settings = JsonConvert.SerializeObject(new { LogFile = "slow.log" }),
                    targets = new[] { new { SessionID = sessionID, HostID = hostID } },
                    mask = "127.0.0.0/8",
                });
                var store = service.Host.Alerts.ConfigStorage.OpenStore();
                var config = Assert.Single(store.AlertConfigs);
                Assert.Contains("Saved alert slow (" + config.ID + ").", created);
                Assert.Equal(250, (float)Assert.Single(store.ConditionConfigs).ConfigData["OverMS"]);
                var actionConfig = Assert.Single(store.ActionsConfigs);
                Assert.Equal("LogToFile", actionConfig.ActionType);
                Assert.Equal(ConditionStateTrigger.EachTimeAlertConditionsFail, actionConfig.StateTrigger);
                Assert.Equal("slow.log", (string)actionConfig.ConfigData["LogFile"]);
                Assert.Equal("127.0.0.0/8", Assert.Single(store.HostMaskAlertBindings).IPMask.ToString());
                Assert.Equal(1, alerts.GetAlertConfigCount());
                var bound = Assert.Single(alerts.GetAllAlertConfigsForSession(sessionID));
                Assert.Equal((config.ID, hostID), (bound.AlertID, bound.HostID));
                // Free mode (the licence server refuses): the bound alert does not run.
                Assert.False(collector.HostHasAlert(hostID));

                Assert.Contains("Saved alert slower (" + config.ID + "). An invalid IP address was specified.", Edit(screens, new { action = "finish", alertID = config.ID, name = "slower", condition = "{\"OverMS\": 500}", trigger = 1, mask = "not a mask" }));
                store = service.Host.Alerts.ConfigStorage.OpenStore();
                Assert.Equal("slower", Assert.Single(store.AlertConfigs).Name);
                Assert.Equal(500, (float)Assert.Single(store.ConditionConfigs).ConfigData["OverMS"]);
                Assert.Equal(ConditionStateTrigger.WhenAlertConditionsStart, Assert.Single(store.ActionsConfigs).StateTrigger);

                Assert.Contains("Deleted alert", Edit(screens, new { action = "delete", alertID = config.ID }));
                Assert.Equal(0, alerts.GetAlertConfigCount());
                Assert.Empty(service.Host.Alerts.ConfigStorage.OpenStore().HostMaskAlertBindings);
                Assert.Empty(alerts.GetAlertLogEntries());
                collector.Close(false);
            }
        }

        [Fact]
        public void The_alert_log_keeps_its_newest_entries()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var alerts = new TemplateLoader(client.GetSingletonServiceIDByName(Constants.AlertService), client);
                foreach (string fired in new[] { "first", "second", "third" })
                    service.Host.Alerts.ConfigStorage.SaveSolution(new AlertLogEntry { AlertID = 1, AlertActionType = "LogToFile", SessionID = "session", ActionDesc = fired, Timestamp = DateTime.UtcNow }, 2); // as AlertSystem logs a fired action, keeping 2
                Assert.Equal(new[] { "second", "third" }, alerts.GetAlertLogEntries().Select(entry => entry.ActionDesc).OrderBy(desc => desc));
            }
        }
    }
}
