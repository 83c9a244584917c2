/*
 * Holds the results of a project import run by StoreSettings. AspectStream gathers one
 * FunctionConverter per processed target and one ClientInfo per processed summary. Each
 * FunctionConverter carries either a created collector or the exception that stopped it. Each
 * ClientInfo ties a legacy summary to the live summary and to the collector/host pairs placed in
 * it. The lists start empty and have private setters, so callers fill them in place rather than
 * replacing them.
 */
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// Result container returned by the import task; a cancelled run returns it partly filled.
    /// </summary>
    public class AspectStream
    {
        /// <summary>
        /// One entry per dequeued target, in queue order, including targets that failed.
        /// </summary>
        private System.Collections.Generic.List<FunctionConverter> importTargetResults = new System.Collections.Generic.List<FunctionConverter>();

        /// <summary>
        /// One entry per dequeued summary; filled only after all targets have been processed.
        /// </summary>
        private System.Collections.Generic.List<ClientInfo> importSummaryResults = new System.Collections.Generic.List<ClientInfo>();

        public AspectStream()
        {
        }

        public System.Collections.Generic.List<FunctionConverter> ImportTargetResults
        {
            get
            {
                return importTargetResults;
            }

            private set
            {
                importTargetResults = value;
            }
        }

        public System.Collections.Generic.List<ClientInfo> ImportSummaryResults
        {
            get
            {
                return importSummaryResults;
            }

            private set
            {
                importSummaryResults = value;
            }
        }
    }

    /// <summary>
    /// Outcome for one target: after ReplaceControl, Collector is set on success and Exception on
    /// failure, with LegacyTarget set in both cases.
    /// </summary>
    public class FunctionConverter
    {
        private BitmapService legacyTarget;

        private Seldevel.Controller.ICollector collector;

        private System.Exception exception;

        private System.Collections.Generic.List<Seldevel.Model.IHost> visibleTimeGraphs = new System.Collections.Generic.List<Seldevel.Model.IHost>();

        public FunctionConverter()
        {
        }

        public BitmapService LegacyTarget
        {
            get
            {
                return legacyTarget;
            }

            set
            {
                legacyTarget = value;
            }
        }

        public Seldevel.Controller.ICollector Collector
        {
            get
            {
                return collector;
            }

            set
            {
                collector = value;
            }
        }

        public System.Exception Exception
        {
            get
            {
                return exception;
            }

            set
            {
                exception = value;
            }
        }

        public System.Collections.Generic.List<Seldevel.Model.IHost> VisibleTimeGraphs
        {
            get
            {
                return visibleTimeGraphs;
            }

            private set
            {
                visibleTimeGraphs = value;
            }
        }
    }

    public class ClientInfo
    {
        /// <summary>
        /// Source summary from the project; its Targets and TimeGraphs decide what goes into the
        /// two lists below.
        /// </summary>
        private TextFileInfo legacySummary;

        private Seldevel.Model.ISummary summary;

        /// <summary>
        /// Collector/host pairs for the summary's targets whose import produced a collector;
        /// targets that failed or were not matched are left out.
        /// </summary>
        private System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> summaryItems = new System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)>();

        /// <summary>
        /// Pairs for the legacy time graphs whose host could be traced back to a successfully
        /// imported target.
        /// </summary>
        private System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> visibleTimeGraphs = new System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)>();

        public ClientInfo()
        {
        }

        public TextFileInfo LegacySummary
        {
            get
            {
                return legacySummary;
            }

            set
            {
                legacySummary = value;
            }
        }

        public Seldevel.Model.ISummary Summary
        {
            get
            {
                return summary;
            }

            set
            {
                summary = value;
            }
        }

        public System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> SummaryItems
        {
            get
            {
                return summaryItems;
            }

            private set
            {
                summaryItems = value;
            }
        }

        public System.Collections.Generic.List<(Seldevel.Controller.ICollector, Seldevel.Model.IHost)> VisibleTimeGraphs
        {
            get
            {
                return visibleTimeGraphs;
            }

            private set
            {
                visibleTimeGraphs = value;
            }
        }
    }
}
