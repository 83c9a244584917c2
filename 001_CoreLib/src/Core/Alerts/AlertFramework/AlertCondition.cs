using System;
using System.Linq;
using Seldevel.Controller;
using Seldevel.Settings;
using MetaUI;
using Seldevel.Model;
using CoreLib;

namespace Seldevel.Alerts
{
	/// <summary>
	/// Conditions that are provided by a given alert system should derive from this class.
	/// </summary>
	public abstract class AlertCondition : SettingsBase
	{
        public string Name { get; set; } = string.Empty;
        public string ConditionType { get; set; } = string.Empty;

        public abstract string TypeID { get; }
        public abstract string TypeName { get; }

        #region Instance settings
        /// <summary>
        /// This condition's ID in the configuration store. This is set during Init().
        /// </summary>
        public int ConfigID { get; set; }

        /// <summary>
        /// The alert profile that holds this condition
        /// </summary>
        [MetaSettingIgnore]
        public Alert Alert { get; set; }

        /// <summary>
        /// The collector connected to the conditions; supplies datasource samples.
        /// </summary>
        public ICollector Collector { get; private set; }

        /// <summary>
        /// The host used by the collector (NULLable).
        /// </summary>
        public IHost Host { get; private set; }
        #endregion
        #region Others
        protected string Data;
        #endregion
        #region derived classes API
        /// <summary>
        /// The collector's sample sets and routes.
        /// </summary>
        protected PaneTable Entities => ((FunctionFactory)Collector).Entities;
        #endregion

        #region internal implementation
        /// <summary>
        /// true if Start() has been called
        /// </summary>
        public bool Started { get; private set; }

        [MetaSettingIgnore]
        public DatabaseFactory CurrentConditionState { get; set; }

        #region Harness (instance control)
        /// <summary>
        /// Initialize the alert condition from persisted configuration.
        /// </summary>
        public void Init(Alert alert, AlertConditionConfig config, ICollector collector, IHost host)
        {
            // Collector and Host have private setters, so Init is the only place they are
            // assigned. Everything is set before LoadFromConfig so overrides can use it.
            this.ConfigID = config.ID;
            this.Name = config.Name;
            this.ConditionType = config.ConditionType;
            this.Alert = alert;
            this.Collector = collector;
            this.Host = host;
            this.LoadFromConfig(config);
        }

        /// <summary>
        /// Load the condition-specific configuration from the config record. Called during
        /// initialization before Start is called. The base implementation does nothing. Conditions that
        /// require persisted configuration should install a handler.
        /// </summary>
        protected virtual void LoadFromConfig(AlertConditionConfig config)
        {

        }

        /// <summary>
        /// Start the condition. Exceptions may be thrown due to missing 
        /// configuration. These will be caught in the manager and shown in the UI.
        /// </summary>
        public void Start()
        {
            if (this.Started)
                throw new Exception("Already started");
            // An Alert is required before start, and this check comes before Started is set, so a
            // failed check leaves the condition stopped. A PerformStart exception still leaves it
            // marked started.
            if (this.Alert == null)
                throw new Exception("Alert field is not set");
            this.Started = true;
            this.PerformStart();
        }

        /// <summary>
        /// Stop the condition.
        /// </summary>
        public void Stop()
        {
            if (!this.Started)
                throw new Exception("Not started");
            // Started is cleared first, so a throwing PerformStop still leaves the condition
            // stopped.
            this.Started = false;
            this.PerformStop();
        }

        /// <summary>
        /// Persist this condition's configuration to a config record. Changes in serialized derived types
        /// may require updating this method to handle upgrading.
        /// </summary>
        public virtual AlertConditionConfig GetConfig()
        {
            // Unlike actions, no state trigger is stored. A null Name is stored as an empty
            // string.
            var cfg = this.SerializeAsJObject();
            var result = new AlertConditionConfig
            {
                ID = this.ConfigID,
                Name = this.Name ?? string.Empty,
                ConditionType = this.ConditionType,
                ConfigData = cfg
            };
            return result;
        }
        #endregion

        #endregion

        #region incomplete
        protected abstract void PerformStart();

        protected abstract void PerformStop();


        #endregion

        /// <summary>
        /// The base ignores samples; conditions that evaluate incoming data override this.
        /// </summary>
        public virtual void NewSample(float sample, DateTime timestamp)
        {
        }
    }
}
