using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;
using Newtonsoft.Json.Linq;
using Seldevel.Alerts;
using Seldevel.Alerts.Conditions;
using Seldevel.Model;
using Seldevel.Tests.Engine;
using Xunit;

namespace Seldevel.Tests.Alerts
{
    /// <summary>A paused trace of 127.0.0.1 with samples, and alerts built as AlertSystem builds them.</summary>
    public sealed class TracedHost : IDisposable
    {
        public RunningService Service { get; } = new RunningService();
        public FunctionFactory Collector { get; }
        public WindowList Host { get; }
        public AlertSystem Alerts => Service.Host.Alerts;

        public TracedHost(bool inSquad = false)
        {
            if (inSquad)
                Service.Host.Server.StartNewSquad("squad"); // summaries are kept in a squad
            string collectorID = Service.Host.Server.CreateNewTrace("127.0.0.1", IPAddress.Loopback, "localhost", Service.Host.Server.GetDefaultConfigID(), TimeSpan.FromMilliseconds(200), null, true);
            Collector = Service.Host.Server.EnableServer(collectorID);
            var hops = new CountdownEvent(3);
            Collector.TraceHopEvent += args => { if (!hops.IsSet) hops.Signal(); };
            Assert.True(hops.Wait(TimeSpan.FromSeconds(10)));
            Collector.Pause();
            Host = Collector.GenerateAction;
        }

        public Alert Build(string conditionType, object conditionData, params (string Type, ConditionStateTrigger Trigger, object Data)[] actions)
        {
            int id = 0;
            var alert = new Alert(Alerts, new AlertConfig { ID = 1, Name = "test alert" }, Collector, Host,
                Alerts.ConstructAlertCondition(null, new AlertConditionConfig { ID = 1, ConditionType = conditionType, ConfigData = JObject.FromObject(conditionData) }, Collector, Host),
                actions.Select(a => Alerts.ConstructAlertAction(null, new AlertActionConfig { ID = ++id, ActionType = a.Type, StateTrigger = a.Trigger, ConfigData = JObject.FromObject(a.Data) }, Collector, Host)).ToList());
            return alert;
        }

        /// <summary>A hop of the target in its last sample set, as the collector reports it to the host's events.</summary>
        public void Hop(bool traceComplete = true)
        {
            WindowStream.JoinDisk(Collector.GetHostEvents(Host.HostID)).Allocate(new ActionStream(Collector.CollectorID, Host.HostID, Collector.Entities.RemoveAspect) { Latency = 0.1f, TraceComplete = traceComplete, HopNumber = 1 });
        }

        public void Dispose()
        {
            Collector.Close(false);
            Service.Dispose();
        }
    }

    public class AlertEvaluationTests
    {
        private static readonly object Fail = new { SamplesToExamine = 1, SamplesOver = 1, OverMS = -2f };

        [Theory]
        [InlineData(1, 1)] // start: once, when the condition starts failing
        [InlineData(2, 1)] // end: once, when it passes again
        [InlineData(3, 2)] // each fail
        [InlineData(4, 2)] // each pass
        [InlineData(5, 4)] // always
        public void Actions_fire_by_their_trigger(int trigger, int expected)
        {
            using var traced = new TracedHost();
            string log = Path.Combine(traced.Service.DataFolder, "trigger.log");
            var alert = traced.Build(nameof(LatencySampleCountCondition), new { SamplesToExamine = 1, SamplesOver = 1, OverMS = 1000f },
                ("LogToFile", ConditionStateTrigger.GetFromValue(trigger), new { LogFile = log }));
            int fired = 0;
            alert.AlertActionFired += (a, action, condition, state, changed, args) => fired++;
            alert.Start();
            var condition = (LatencySampleCountCondition)alert.Condition;
            // pass (first state: nothing fires), fail, fail, pass, pass
            foreach (float overMS in new[] { 1000f, -2f, -2f, 1000f, 1000f })
            {
                condition.OverMS = overMS;
                traced.Hop();
            }
            alert.Stop();
            Assert.Equal(expected, fired);
        }

        [Theory]
        [InlineData(nameof(LatencyOverTimeCondition), "{SecondsToExamine: 600, PercentOver: 0, OverMS: 1000}", "{SecondsToExamine: 600, PercentOver: 0, OverMS: -2}")]
        [InlineData(nameof(RouteHasIPCondition), "{UserEnteredIP: '203.0.113.10'}", "{UserEnteredIP: '127.0.0.1'}")]
        [InlineData(nameof(MOSCondition), "{MOS: 1}", "{MOS: 5}")]
        public void A_condition_passes_or_fails_on_the_hosts_samples(string conditionType, string passing, string failing)
        {
            using var traced = new TracedHost();
            var states = new[] { passing, failing }.Select(settings =>
            {
                var alert = traced.Build(conditionType, JObject.Parse(settings));
                alert.Start();
                traced.Hop();
                alert.Stop();
                return alert.Condition.CurrentConditionState;
            });
            Assert.Equal(new[] { DatabaseFactory.activeData, DatabaseFactory.firstContainer }, states);
        }

        [Fact]
        public void RouteChanged_fails_on_a_new_hop_outside_its_route_mask()
        {
            using var traced = new TracedHost();
            var states = new[] { "", "127.0.0.0/8" }.Select(mask =>
            {
                var alert = traced.Build(nameof(RouteChangedCondition), new { RouteMask = mask });
                ((RouteChangedCondition)alert.Condition).PreviousRoute = new WindowTable(); // the route before had none of its hops
                alert.Start();
                traced.Hop();
                alert.Stop();
                return alert.Condition.CurrentConditionState;
            });
            Assert.Equal(new[] { DatabaseFactory.firstContainer, DatabaseFactory.activeData }, states);
        }

        [Fact]
        public void ModifySummary_adds_the_host_to_the_summary()
        {
            using var traced = new TracedHost(inSquad: true);
            var summary = traced.Service.Host.Server.CreateNewSummary("alerted");
            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("ModifySummary", ConditionStateTrigger.EachTimeAlertConditionsFail, new { SummaryID = summary.UniqueID, AddToSummary = true }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop();
            traced.Hop();
            alert.Stop();
            Assert.Equal(traced.Host.HostID, Assert.Single(traced.Service.Host.Server.FindSummaryByUniqueID(summary.UniqueID).Hosts).HostID);
        }

        [Fact]
        public void An_error_of_a_tested_action_goes_to_the_services_exception_log()
        {
            using var traced = new TracedHost();
            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("ModifySummary", ConditionStateTrigger.WhenAlertConditionsStart, new { }));
            Assert.Equal(string.Empty, traced.Alerts.TestAlert(alert.Actions[0], alert, new AlertTarget { SessionID = traced.Collector.SessionID, HostID = traced.Host.HostID }));
            var logged = Enumerable.Range(0, 50).Select(_ => { Thread.Sleep(100); return traced.Service.Host.ExceptionLog.LoadSolution(-1); }).First(l => l.Any()); // written by the log's queue
            Assert.Contains("Summary must be selected.", logged.Single().ExceptionMessages.First());
        }

        [Fact]
        public async Task SavePP2Action_writes_the_session_to_a_pp2_file()
        {
            using var traced = new TracedHost();
            string file = Path.Combine(traced.Service.DataFolder, "alerts", "localhost.pp2");
            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("SavePP2Action", ConditionStateTrigger.EachTimeAlertConditionsFail,
                new { PP2Path = Path.Combine(traced.Service.DataFolder, "alerts", "{{Host.PreferredName}}.pp2"), SecondsToSave = 600 }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop();
            traced.Hop();
            alert.Stop();
            byte[] pp2 = null;
            for (int i = 0; i < 100 && !(pp2?.Length > 0); i++) // written by the action's own task
            {
                await Task.Delay(100);
                try { pp2 = File.ReadAllBytes(file); } catch (IOException) { }
            }
            var progress = traced.Service.Host.Server.CreateProgressInfo();
            string loadedID = await traced.Service.Host.Server.LoadPP2(pp2, progress.LoaderID, -1, false, null, null);
            Assert.Equal(IPAddress.Loopback, traced.Service.Host.Server.GetCollectorByID(loadedID).GetTargetHost().IPAddress);

            File.WriteAllText(Path.Combine(traced.Service.DataFolder, "taken"), ""); // a path whose folder cannot be made: the error is logged
            alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("SavePP2Action", ConditionStateTrigger.EachTimeAlertConditionsFail,
                new { PP2Path = Path.Combine(traced.Service.DataFolder, "taken", "{{Host.PreferredName}}.pp2"), SecondsToSave = 600 }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop();
            traced.Hop();
            alert.Stop();
            Assert.Contains(Enumerable.Range(0, 50).Select(_ => { Thread.Sleep(100); return traced.Service.Host.ExceptionLog.LoadSolution(-1); }).First(l => l.Any()),
                e => e.ExceptionMessages.Any(m => m.Contains("Unable to Save PP2")));
        }

        [Fact]
        public void LogToFile_writes_a_line_when_the_condition_fails()
        {
            using var traced = new TracedHost();
            string log = Path.Combine(traced.Service.DataFolder, "alert.log");
            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("LogToFile", ConditionStateTrigger.EachTimeAlertConditionsFail, new { LogFile = log }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop();
            traced.Hop();
            alert.Stop();
            Assert.NotEmpty(File.ReadAllText(log).Trim());
        }
            [Fact]
        public void ScriptedAction_runs_the_scripts_execute()
        {
            using var traced = new TracedHost();
            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("ScriptedAlertAction", ConditionStateTrigger.EachTimeAlertConditionsFail,
                new { Script = "var runs = 0; function start() {} function stop() {} function execute(state, changed, args) { runs++; }" }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop();
            traced.Hop();
            alert.Stop();
            Assert.Equal(1.0, ((Seldevel.Alerts.Actions.ScriptedAlertAction)alert.Actions[0]).Engine.JintEngine.GetValue("runs").AsNumber());
        }

        [Fact]
        public async Task WebRestCall_requests_the_templated_address_when_fired_and_when_tested()
        {
            using var traced = new TracedHost();
            int port = RunningService.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var alert = traced.Build(nameof(LatencySampleCountCondition), new { SamplesToExamine = 1, SamplesOver = 1, OverMS = 1000f }, ("WebRestCall", ConditionStateTrigger.WhenAlertConditionsStart,
                new { RestAddress = "http://127.0.0.1:" + port + "/alert?host={{Host.PreferredName}}", RestMethod = "GET", RetrySeconds = 60, DiscardDuplicateFailures = true }));
            alert.AlertActionFired += (a, action, condition, state, changed, args) => { };
            alert.Start();
            traced.Hop(); // passes
            ((LatencySampleCountCondition)alert.Condition).OverMS = -2f;
            traced.Hop(); // starts failing: the call is queued and sent by the action's worker
            var fired = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            fired.Response.Close();
            alert.Stop();
            var tested = Task.Run(() => alert.Actions[0].TestAlert(alert, traced.Collector, traced.Host));
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            foreach (var request in new[] { fired.Request, context.Request })
            {
                Assert.Equal("/alert", request.Url.AbsolutePath);
                Assert.Equal(traced.Host.PreferredName, request.QueryString["host"]);
            }
            context.Response.Close();
            await tested;
        }

        [Fact]
        public void SendEmail_and_the_email_settings_test_reach_the_loopback_smtp_peer()
        {
            using var traced = new TracedHost();
            int port = RunningService.FreePort();
            using var smtp = netDumbster.smtp.SimpleSmtpServer.Start(port);
            var settings = new Seldevel.Settings.Server.EmailSettings { SmtpServer = "127.0.0.1", ServerPort = port, ReturnAddress = "service@example.com" };
            Assert.NotNull(traced.Alerts.TestEmailSettings(new MetaUI.MetaSettings(settings), "admin@example.com")); // STARTTLS is on, the peer has none: nothing goes in plain text
            settings.UseStartTls = false;
            Assert.Null(traced.Alerts.TestEmailSettings(new MetaUI.MetaSettings(settings), "admin@example.com"));
            traced.Alerts.SaveEmailSettings(new MetaUI.MetaSettings(settings));
            Assert.Equal(port, traced.Alerts.EmailSettings.ServerPort);

            var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, ("SendEmail", ConditionStateTrigger.WhenAlertConditionsStart, new { Recipients = "ops@example.com" }));
            Assert.Equal("Sent an e-mail to ops@example.com", alert.Actions[0].TestAlert(alert, traced.Collector, traced.Host));
            Assert.Equal(2, smtp.ReceivedEmailCount);
            Assert.Contains(smtp.ReceivedEmail, mail => mail.ToAddresses[0].Address == "ops@example.com");
        }

        [Theory]
        [InlineData("TrayNotification")]
        [InlineData("PlaySound")]
        public void ClientSide_actions_reach_a_subscribed_client(string actionType)
        {
            using var traced = new TracedHost();
            var (client, server) = traced.Service.Connect();
            using (client)
            {
                var alerts = new TemplateLoader(client.GetSingletonServiceIDByName(Constants.AlertService), client);
                var tested = new TaskCompletionSource<IClientAlertActionEventArgs>();
                alerts.ClientAlertActionTested += args => tested.TrySetResult(args);
                alerts.GetAlertConfigCount(); // a round trip: the subscription has arrived
                var alert = traced.Build(nameof(LatencySampleCountCondition), Fail, (actionType, ConditionStateTrigger.WhenAlertConditionsStart, new { }));
                Exception error = null;
                traced.Alerts.ContextException += ex => error = ex;
                traced.Alerts.TestAlert(alert.Actions[0], alert, new AlertTarget { SessionID = traced.Collector.SessionID, HostID = traced.Host.HostID });
                var args = tested.Task.Wait(TimeSpan.FromSeconds(10)) ? tested.Task.Result : null;
                Assert.Null(error);
                Assert.NotNull(args);
                Assert.Equal(actionType, args.AlertActionType);
                Assert.Equal(traced.Host.HostID, args.HostID);
            }
        }
    }
}
