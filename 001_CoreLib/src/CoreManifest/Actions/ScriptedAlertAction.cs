using System;
using System.Dynamic;

using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Parser.Ast;

using Seldevel;
using Seldevel.Settings;
using Seldevel.Common;
using Seldevel.Model;

namespace Seldevel.Alerts.Actions
{
    public class ScriptedAlertAction : AlertAction
    {
        public ScriptedAlertAction()
        {
            Engine = new ScriptEngine(null, new Type[] { typeof(IAlertAction) }, false);
        }

        [Setting]
        public ExpandoObject Settings { get; set; }

        [MetaUI.MetaSettingIgnore]
        public ScriptEngine Engine { get; private set; }

        public override string TypeID
            => "ScriptedAlertAction";

        public override string TypeName
            => "Scripted Alert Action";

        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            try
            {
                var actionObj = Engine.ConvertToJsObject("action", Name);
                var collectorObj = Engine.ConvertToJsObject("collector", Collector);
                var hostObj = Engine.ConvertToJsObject("host", Host);
                var alertObj = Engine.ConvertToJsObject("alert", this.Alert);
                var pingServerObj = Engine.ConvertToJsObject("pingServer", PingServer);
                var alertSystemObj = Engine.ConvertToJsObject("alertSystem", this.AlertSystem);
                var not = Engine.ConvertToJsObject("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                var settingsObj = Engine.ConvertToJsObject("settings", this);
                var ret = Engine.OpenStub("execute", new object[] { state, didChange, traceEventArgs });
            }
            catch (Exception err)
            {
                this.TriggerContextException(err);
            }
        }
        
        public override string PerformTestAlert()
        {
            var actionObj = Engine.ConvertToJsObject("action", Name);
            var collectorObj = Engine.ConvertToJsObject("collector", Collector);
            var hostObj = Engine.ConvertToJsObject("host", Host);
            var alertObj = Engine.ConvertToJsObject("alert", this.Alert);
            var pingServerObj = Engine.ConvertToJsObject("pingServer", PingServer);
            var alertSystemObj = Engine.ConvertToJsObject("alertSystem", this.AlertSystem);
            var not = Engine.ConvertToJsObject("expand", new Func<string, string>(template =>
            {
                return RenderTemplate(template);
            }));

            var settingsObj = Engine.ConvertToJsObject("settings", this);
            return Engine.OpenStub("testAlert", new object[] { this.Alert, Collector, Host }).ToString();
        }

        protected override void PerformStart()
        {
            try
            {
                var actionObj = Engine.ConvertToJsObject("action", Name);
                var collectorObj = Engine.ConvertToJsObject("collector", Collector);
                var hostObj = Engine.ConvertToJsObject("host", Host);
                var alertObj = Engine.ConvertToJsObject("alert", this.Alert);
                var pingServerObj = Engine.ConvertToJsObject("pingServer", PingServer);
                var alertSystemObj = Engine.ConvertToJsObject("alertSystem", this.AlertSystem);
                var not = Engine.ConvertToJsObject("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                var settingsObj = Engine.ConvertToJsObject("settings", this);
                var ret = Engine.OpenStub("start", new object[] { });
            }
            catch (Exception err)
            {
                this.TriggerContextException(err);
            }
        }
            
        protected override void PerformStop()
        {
            try
            {
                var actionObj = Engine.ConvertToJsObject("action", Name);
                var collectorObj = Engine.ConvertToJsObject("collector", Collector);
                var hostObj = Engine.ConvertToJsObject("host", Host);
                var alertObj = Engine.ConvertToJsObject("alert", this.Alert);
                var pingServerObj = Engine.ConvertToJsObject("pingServer", PingServer);
                var alertSystemObj = Engine.ConvertToJsObject("alertSystem", this.AlertSystem);
                var not = Engine.ConvertToJsObject("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                var settingsObj = Engine.ConvertToJsObject("settings", this);
                var ret = Engine.OpenStub("stop", new object[] { });
            }
            catch (Exception err)
            {
                this.TriggerContextException(err);
            }
        }
    }
}
