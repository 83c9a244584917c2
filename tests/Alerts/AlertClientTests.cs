using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CoreLib;
using Newtonsoft.Json.Linq;
using Remoting;
using Seldevel.Alerts;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Alerts
{
    public class AlertClientTests
    {
        // The proxy, with the service's editor calls that IAlertSystem does not list.
        private sealed class AlertClient : TemplateLoader
        {
            public AlertClient(string objRef, IClientTransport transport) : base(objRef, transport) { }
            public void DeleteAlertByID(int id) => DoRemoteFunction("DeleteAlertByID", id);
            public void DeleteAction(int id) => DoRemoteFunction("DeleteAction", id);
        }

        private static AlertComponentConfigBundle Bundle(int id, string name)
        {
            return new AlertComponentConfigBundle
            {
                AlertConfig = new AlertConfig { ID = id, Name = name },
                ConditionConfig = new AlertConditionConfig { ConditionType = "LatencySampleCountCondition", ConfigData = JObject.FromObject(new { SamplesToExamine = 1, SamplesOver = 1, OverMS = 1000f }) },
                ActionConfigs = new List<AlertActionConfig> { new AlertActionConfig { ActionType = "LogToFile", StateTrigger = ConditionStateTrigger.WhenAlertConditionsStart, ConfigData = new JObject() } },
            };
        }

        [Fact]
        public void A_client_binds_and_deletes_an_alert_config_and_no_alert_starts_in_free_mode()
        {
            using var service = new RunningService();
            var (client, server) = service.Connect();
            using (client)
            {
                var alerts = new AlertClient(client.GetSingletonServiceIDByName(Constants.AlertService), client);
                // AlertComponentConfigBundle is no remoting contract (it cannot travel): stored in-process.
                service.Host.Alerts.SaveAlertConfigs(new[] { Bundle(0, "slow") });
                Assert.Equal(1, alerts.GetAlertConfigCount());
                int alertID = service.Host.Alerts.ConfigStorage.OpenStore().AlertConfigs.Single().ID;

                string collectorID = server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(500), null, true);
                var collector = server.GetCollectorByID(collectorID);
                var hop = new System.Threading.Tasks.TaskCompletionSource<Seldevel.Model.ITraceEventArgs>();
                collector.TraceHopEvent += args => hop.TrySetResult(args);
                hop.Task.Wait(TimeSpan.FromSeconds(10));
                string sessionID = collector.SessionID;
                int hostID = collector.TargetHost.HostID;
                alerts.AddHostToAlert(alertID, sessionID, hostID);
                Assert.Null(alerts.AddMaskToAlert(alertID, 0, "127.0.0.0/8"));
                Assert.NotNull(alerts.AddMaskToAlert(alertID, 0, "not a mask"));
                var bound = Assert.Single(alerts.GetAllAlertConfigsForSession(sessionID));
                Assert.Equal(alertID, bound.AlertID);
                Assert.Equal(hostID, bound.HostID);
                // Free mode (the licence server refuses): the bound alert does not run.
                Assert.False(collector.HostHasAlert(hostID));

                service.Host.Alerts.SaveAlertConfigs(new[] { Bundle(alertID, "renamed") });
                var stored = service.Host.Alerts.ConfigStorage.OpenStore();
                Assert.Equal("renamed", Assert.Single(stored.AlertConfigs).Name);
                Assert.Single(stored.HostMaskAlertBindings);

                alerts.DeleteAlertByID(alertID);
                Assert.Equal(0, alerts.GetAlertConfigCount());
                Assert.Empty(alerts.GetAlertLogEntries());
                collector.Close(false);
            }
        }
    }
}
