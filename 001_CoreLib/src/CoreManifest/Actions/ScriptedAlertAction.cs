/*
 * Runs an alert action's lifecycle through a JavaScript script executed by the Jint engine inside
 * an IconQueue. PerformAction, PerformTestAlert, PerformStart and PerformStop each load the script
 * when the engine has no files yet. Each then rebinds the same globals: action name, collector,
 * host, alert, ping server, alert system, an expand template function and the action itself as
 * settings. Each finally invokes the script function that matches it. Errors go to
 * TriggerContextException, except in the test path, which lets them propagate and returns the
 * function's result as a string.
 */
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
            // The engine is built here, before any Script value is assigned, so the script itself
            // is loaded later by LoadScript.
            Engine = new CoreLib.IconQueue(null, new Type[] { typeof(AlertAction) }, false);
        }

        [Setting]
        public ExpandoObject Settings { get; set; }

        /// <summary>
        /// The script text: it defines the functions execute, start, stop and testAlert.
        /// </summary>
        [Setting]
        public string Script { get; set; }

        private void LoadScript()
        {
            // Skips loading when Engine.FileNames is non-empty, and loads a null Script as empty
            // text.
            if (Engine.FileNames.Count == 0)
                Engine.LoadSolution(Script ?? string.Empty);
        }

        [MetaUI.MetaSettingIgnore]
        public CoreLib.IconQueue Engine { get; private set; }

        public override string TypeID
            => "ScriptedAlertAction";

        public override string TypeName
            => "Scripted Alert Action";

        public override void PerformAction(CoreLib.DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            try
            {
                LoadScript();
                // Globals are rebound on every call, so the script sees the current collector,
                // host and alert.
                var actionObj = Engine.SetValue("action", Name);
                var collectorObj = Engine.SetValue("collector", Collector);
                var hostObj = Engine.SetValue("host", Host);
                var alertObj = Engine.SetValue("alert", this.Alert);
                var pingServerObj = Engine.SetValue("pingServer", PingServer);
                var alertSystemObj = Engine.SetValue("alertSystem", this.AlertSystem);
                // Lets the script render a template string with this action's template data.
                var not = Engine.SetValue("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                // The settings global exposes the whole action, whose members include Settings and
                // Script.
                var settingsObj = Engine.SetValue("settings", this);
                // The script's execute function receives state, didChange and the trace event, in
                // that order.
                var ret = Engine.JintEngine.Invoke("execute", new object[] { state, didChange, traceEventArgs });
            }
            catch (Exception err)
            {
                // Errors from loading or running the script are reported instead of being thrown
                // back to the caller.
                this.TriggerContextException(err);
            }
        }
        
        public override string PerformTestAlert()
        {
            LoadScript();
            var actionObj = Engine.SetValue("action", Name);
            var collectorObj = Engine.SetValue("collector", Collector);
            var hostObj = Engine.SetValue("host", Host);
            var alertObj = Engine.SetValue("alert", this.Alert);
            var pingServerObj = Engine.SetValue("pingServer", PingServer);
            var alertSystemObj = Engine.SetValue("alertSystem", this.AlertSystem);
            var not = Engine.SetValue("expand", new Func<string, string>(template =>
            {
                return RenderTemplate(template);
            }));

            var settingsObj = Engine.SetValue("settings", this);
            // testAlert receives the alert, collector and host. Its return value is converted with
            // ToString, and errors here are not caught.
            return Engine.JintEngine.Invoke("testAlert", new object[] { this.Alert, Collector, Host }).ToString();
        }

        protected override void PerformStart()
        {
            try
            {
                LoadScript();
                var actionObj = Engine.SetValue("action", Name);
                var collectorObj = Engine.SetValue("collector", Collector);
                var hostObj = Engine.SetValue("host", Host);
                var alertObj = Engine.SetValue("alert", this.Alert);
                var pingServerObj = Engine.SetValue("pingServer", PingServer);
                var alertSystemObj = Engine.SetValue("alertSystem", this.AlertSystem);
                var not = Engine.SetValue("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                var settingsObj = Engine.SetValue("settings", this);
                // The script's start function is called with no arguments.
                var ret = Engine.JintEngine.Invoke("start", new object[] { });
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
                LoadScript();
                var actionObj = Engine.SetValue("action", Name);
                var collectorObj = Engine.SetValue("collector", Collector);
                var hostObj = Engine.SetValue("host", Host);
                var alertObj = Engine.SetValue("alert", this.Alert);
                var pingServerObj = Engine.SetValue("pingServer", PingServer);
                var alertSystemObj = Engine.SetValue("alertSystem", this.AlertSystem);
                var not = Engine.SetValue("expand", new Func<string, string>(template =>
                {
                    return RenderTemplate(template);
                }));

                var settingsObj = Engine.SetValue("settings", this);
                // The script's stop function is called with no arguments, after the globals are
                // rebound.
                var ret = Engine.JintEngine.Invoke("stop", new object[] { });
            }
            catch (Exception err)
            {
                this.TriggerContextException(err);
            }
        }
    }
}
