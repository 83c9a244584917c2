/*
 * Supplies values for alert templates: the host, collector, alert name and action, plus values
 * derived from the collector and from the clock.
 */
using System;
using CoreLib;
using Seldevel.Controller;
using Seldevel.Model;

namespace Seldevel.Alerts
{
    public class AlertTemplateDataSource
    {
        public IHost Host { get; set; }
        [ContextConverter]
        public ICollector Collector { get; set; }
        public string AlertName { get; set; }
        [ContextConverter]
        public AlertAction AlertAction { get; set; }
        /// <summary>
        /// Computed on every read; a null Collector gives a null host and an empty configuration
        /// name.
        /// </summary>
        public IHost DestinationHost => Collector?.TargetHost;
        public string ConfigName => Collector?.GetConfigurationName() ?? string.Empty;
        /// <summary>
        /// Now and UtcNow read the clock on each access, so two reads in one template can differ.
        /// </summary>
        public DateTime Now => DateTime.Now;
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
