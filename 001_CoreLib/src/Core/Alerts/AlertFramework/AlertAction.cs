using System;
using Seldevel.Controller;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;
using Seldevel.Licensing;
using Utils;
using Seldevel.Settings;
using MetaUI;
using Seldevel.Model;
using CoreLib;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Base class for all alert actions.
	/// </summary>
	public abstract class AlertAction : SettingsBase
	{
        public string Name { get; set; } = string.Empty;
        public ConditionStateTrigger StateTrigger { get; set; } = ConditionStateTrigger.WhenAlertConditionsStart;

        public abstract string TypeID { get; }
        public abstract string TypeName { get; }

        #region Instance settings
        /// <summary>
        /// Indicate to the app whether the action should be shown in the client-side alert action list
        /// </summary>
        public virtual bool ClientSide { get; protected set; }

        /// <summary>
        /// ID of the alert action's database config record
        /// </summary>
        public int ConfigID { get; set; }

        /// <summary>
        /// Type of the alert action
        /// </summary>
        public string ActionType { get; set; }

        /// <summary>
        /// An optional attached collector, if one is required and is available.
        /// </summary>
        public ICollector Collector { get; set; }

        /// <summary>
        /// An optional attached host, if one is required and is available.
        /// </summary>
        public IHost Host { get; set; }

        /// <summary>
        /// The alert that this action belongs to.
        /// </summary>
        [MetaSettingIgnore]
        public Alert Alert { get; set; }

        [MetaSettingIgnore]
        public IPingServer PingServer { get; set; }

        [MetaSettingIgnore]
        public IAlertSystem AlertSystem { get; set; }

        [MetaSettingIgnore]
        public ILicenseService LicenseService { get; set; }

        #endregion
        #region Others
        /// <summary>
        /// An exception occurred (maybe delayed) outside of the usual alert exception mechanism.
        /// </summary>
        public event Action<Exception> ContextException;

        protected void TriggerContextException(Exception ex)
        {
            // Raising is skipped when nothing is subscribed, so the exception is then dropped
            // without any report.
            if (ContextException != null)
                ContextException(ex);
        }
        #endregion
        #region derived classes API
        /// <summary>
        /// A user-visible string that describes the result of the last perform operation.
        /// </summary>
        public string LastPerformResultDescription { get; protected set; }
        #endregion

        #region internal implementation
        /// <summary>
        /// true if Start() has been called
        /// </summary>
        public bool Started { get; private set; }

        public override string ToString()
        {
            // Name always wins when non-empty. Without an Alert the raw ActionType is returned,
            // which may be null.
            if (Alert == null)
            {
                if (!string.IsNullOrEmpty(Name))
                    return Name;
                return ActionType;
            }
            else
            {
                // With an Alert attached, AlertSystem must also be set, because the display name
                // is looked up through it.
                if (!string.IsNullOrEmpty(Name))
                    return Name;
                return AlertSystem.GetAlertActionName(this.ActionType);
            }
        }
        #region Harness (instance control)
        /// <summary>
        /// Initialize the alert action from persisted configuration.
        /// </summary>
        public void Init(
            IPingServer pingServer, 
            ILicenseService licenseService, IAlertSystem alertSystem, 
            Alert alert, AlertActionConfig config, ICollector collector, IHost host)
        {
            // Every field is assigned before LoadFromConfig, so overrides can already read Alert,
            // Collector, Host and the config fields. config must not be null.
            this.PingServer = pingServer;
            this.LicenseService = licenseService;
            this.AlertSystem = alertSystem;
            this.ConfigID = config.ID;
            this.Name = config.Name;
            this.ActionType = config.ActionType;
            this.StateTrigger = config.StateTrigger;
            this.Alert = alert;
            this.Collector = collector;
            this.Host = host;
            this.LoadFromConfig(config);
        }

        /// <summary>
        /// Non-persisting test of the alert action. Called by the UI to test the action from the
        ///     UI.
        /// </summary>
        public virtual string TestAlert(Alert alert, ICollector collector, IHost host)
        {
            // The alert, collector and host replace the ones already attached to this instance,
            // and they stay replaced after the test returns.
            this.Alert = alert;
            this.Collector = collector;
            this.Host = host;
            var result = this.PerformTestAlert();
            return result;
        }

        /// <summary>
        /// Load the action-specific configuration from the config record. Called during
        /// initialization before Start is called. The base implementation does nothing. Actions
        /// that require persisted configuration should install a handler.
        /// </summary>
        protected virtual void LoadFromConfig(AlertActionConfig config)
        {

        }

        /// <summary>
        /// Subscribe to the condition for state changes. Exceptions may be thrown due to missing 
        /// configuration. These will be caught in the manager and shown in the UI.
        /// </summary>
        public void Start()
        {
            // Started is set before PerformStart runs. If PerformStart throws, the action still
            // counts as started, so a retry throws "Already started" until Stop is called.
            if (this.Started)
                throw new Exception("Already started");
            this.Started = true;
            this.PerformStart();
        }

        /// <summary>
        /// Stop the action.
        /// </summary>
        public void Stop()
        {
            if (!this.Started)
                throw new Exception("Not started");
            // Started is cleared before PerformStop runs, so the action reads as stopped even if
            // PerformStop throws.
            this.Started = false;
            this.PerformStop();
        }

        /// <summary>
        /// Persist this action's configuration to a config record. Changes in serialized derived types
        /// may require updating this method to handle upgrading.
        /// </summary>
        public virtual AlertActionConfig GetConfig()
        {
            // Name, ActionType, StateTrigger and ConfigID sit beside ConfigData; Init reads these
            // same fields back. A null Name is stored as an empty string.
            var cfg = this.SerializeAsJObject();
            var result = new AlertActionConfig
            {
                ID = this.ConfigID,
                Name = this.Name ?? string.Empty,
                ActionType = this.ActionType,
                ConfigData = cfg,
                StateTrigger = StateTrigger
            };
            return result;
        }
        #endregion

        #endregion
        #region incomplete
        /// <summary>
        /// Perform the test alert. Return value is the description of what the action did.
        /// </summary>
        public abstract string PerformTestAlert();

        protected abstract void PerformStart();

        protected abstract void PerformStop();
        #endregion

        public virtual void StubPerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs)
        {

        }

        /// <summary>
        /// Perform the alert. The implementation should treat 'change' conditions as simple true/false
        /// conditions as specified from the state and the didChange flag.
        /// </summary>
        public abstract void PerformAction(DatabaseFactory state, bool didChange, ITraceEventArgs traceEventArgs);

        /// <summary>
        /// Return the filename of the attachment to create. May return an empty string.
        /// </summary>
        protected static string GetAttachmentFilename(ICollector collector, string attachmentType)
        {
            // Unknown attachment types produce an empty string. collector is only dereferenced for
            // the known types. The local time uses dashes only, with no colons or spaces, so the
            // timestamp can go into a file name.
            string filename = "";
            if (attachmentType == "WinINetPingCaptureAttachment")
            {
                filename = String.Format("Ping trace captured from {0} at {1}",
                    collector.TargetHost.PreferredName,
                    DateTime.Now.ToString(@"yyyy-MM-dd-HH-mm-ss"));
            }
            else if (attachmentType == "PerformanceSampleDataCollectorAttachment" || 
                attachmentType == "TelnetDataCollectorAttachment" ||
                attachmentType == "HttpGetDataCollectorAttachment")
            {
                filename = String.Format("{0}-data-captured-from-{1}-at-{2}",
                    attachmentType,
                    collector.TargetHost.PreferredName,
                    DateTime.Now.ToString(@"yyyy-MM-dd-HH-mm-ss"));
            }
            return filename;
        }

        /// <summary>
        /// Create the default template data source for this action.
        /// </summary>
        protected AlertTemplateDataSource CreateDefaultTemplateDataSource()
        {
            // AlertName is empty when no Alert is attached. Collector and Host may be null.
            var result = new AlertTemplateDataSource()
            {
                AlertAction = this,
                AlertName = this.Alert?.Name ?? string.Empty,
                Collector = this.Collector,
                Host = this.Host,
            };
            return result;
        }

        public string RenderTemplate(string template,
            AlertTemplateDataSource dataSource = null, Mustache.FormatCompiler formatCompiler = null,
            bool RemoveNewlines = false)
        {
            dataSource = dataSource ?? this.CreateDefaultTemplateDataSource();
            formatCompiler = formatCompiler ?? new Mustache.FormatCompiler();
            // The flag is written onto the compiler even when the caller passed one in, so a
            // shared compiler keeps this setting afterwards.
            formatCompiler.RemoveNewLines = RemoveNewlines;
            var gen = formatCompiler.Compile(template);
            string rendered = gen.Render(dataSource);
            return rendered;
        }

        public string RenderTemplateFilePath(string template, 
            AlertTemplateDataSource dataSource = null, Mustache.FormatCompiler formatCompiler = null)
        {
            dataSource = dataSource ?? this.CreateDefaultTemplateDataSource();
            formatCompiler = formatCompiler ?? new Mustache.FormatCompiler();
            var gen = formatCompiler.Compile(template);
            // Each substituted value is turned into a string and passed through RemoveAspect
            // before it is inserted; literal template text is left as is. The handler is attached
            // after Compile so that it applies to this Render.
            gen.KeyFound += (s, e) => e.Substitute = e.Substitute.ToString().RemoveAspect();
            string rendered = gen.Render(dataSource);
            return rendered;
        }
    }

}
