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

        public TracedHost()
        {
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

        /// <summary>A hop of the target, as the collector reports it to the host's events.</summary>
        public void Hop(bool traceComplete = true)
        {
            WindowStream.JoinDisk(Collector.GetHostEvents(Host.HostID)).Allocate(new ActionStream(Collector.CollectorID, Host.HostID, DateTime.UtcNow) { Latency = 0.1f, TraceComplete = traceComplete, HopNumber = 1 });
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
    }
}
