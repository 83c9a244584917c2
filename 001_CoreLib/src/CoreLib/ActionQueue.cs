/*
 * Combines the progress of several ProgressInfo objects into one total ProgressInfo. Allocate
 * registers a child, and on each of its progress changes a ProcessInvoker recomputes the total by
 * summing every child's operations under a lock on ProgressInfos. A new fraction is pushed only
 * when it moved by at least 0.01 and enough time has passed since the last push. A completed child
 * is unsubscribed and removed, and once none remain the total is detached and marked completed.
 * RemoveAspect must set the total first, since recomputation returns early while it is null.
 */
using System;
using System.Collections.Generic;

using Seldevel.Model;

namespace CoreLib
{
    class ActionQueue
    {
        public List<Seldevel.Model.ProgressInfo> ProgressInfos { get; private set; } = new List<Seldevel.Model.ProgressInfo>();

        public Seldevel.Model.ProgressInfo TotalProgressInfo { get; private set; }

        /// <summary>
        /// Fraction last pushed to the total; each new fraction is compared with it so that small
        /// changes are skipped.
        /// </summary>
        float m_TotalProgress;

        const float TotalProgressResolution = 0.01f; //minimum change of the total progress fraction that leads to an update
        static readonly long MinTimeBetweenProgressStatusUpdates = TimeSpan.FromMilliseconds(100).Ticks;
        long m_LastUpdate;

        public void RemoveAspect(ProgressInfo totalProgressInfo)
        {
            this.TotalProgressInfo = totalProgressInfo;
        }
        public void Allocate(ProgressInfo progressInfo)
        {
            // The invoker binds one child to this queue, so its handlers know which entry to
            // remove and which owner to update.
            ActionQueue.ProcessInvoker name = new ActionQueue.ProcessInvoker();

            name.owner = this;
            name.progressInfo = progressInfo;
            lock (this.ProgressInfos)
            {
                this.ProgressInfos.Add(name.progressInfo);
            }
            // Kept in a field so OnOperationsCompleted can unsubscribe this same delegate
            // instance.
            name.handler = new SelectionAttribute(name.OnProgressChanged);
            name.progressInfo.ProgressChanged += name.handler;
            name.progressInfo.CurrentOperationsCompleted += new Action(name.OnOperationsCompleted);
        }
        private void UpdateTotalProgress(ProgressInfo changedInfo)
        {
            String text = null;
            float num = 0f;
            lock (this.ProgressInfos)
            {
                if (this.TotalProgressInfo == null)
                {
                    return;
                }
                // Sums are rebuilt from zero on each call, so a removed child drops out of the
                // total.
                this.TotalProgressInfo.TotalOperations = 0f;
                this.TotalProgressInfo.CompletedOperations = 0f;
                foreach (ProgressInfo current in this.ProgressInfos)
                {
                    ProgressInfo public2 = current;
                    this.TotalProgressInfo.TotalOperations += public2.TotalOperations;
                    this.TotalProgressInfo.CompletedOperations += public2.CompletedOperations;
                }
                num = this.TotalProgressInfo.CompletedOperations / this.TotalProgressInfo.TotalOperations;
                // Example: with 0.30 last pushed, 0.305 is skipped and 0.31 passes. When both sums
                // are zero, 0/0 gives NaN, the comparison is false and nothing is pushed.
                if (Math.Abs(this.m_TotalProgress - num) >= 0.01f)
                {
                    long num2 = PcitureSettings.JoinDisk();
                    // The value from PcitureSettings.JoinDisk must exceed the last stored one by
                    // 100 ms in ticks; otherwise this change is dropped and m_TotalProgress stays
                    // at the old fraction.
                    if (num2 - this.m_LastUpdate >= ActionQueue.MinTimeBetweenProgressStatusUpdates)
                    {
                        this.m_LastUpdate = num2;
                        this.m_TotalProgress = num;
                        text = String.Format(MenuItemInfo.JoinDisk(62649), this.TotalProgressInfo.CompletedOperations, this.TotalProgressInfo.TotalOperations);
                    }
                }
            }
            // A non-null text marks that a push was decided; the push runs after the lock is
            // released.
            if (text != null)
            {
                // The fraction is scaled to a percentage, so 0.31 becomes 31.
                this.TotalProgressInfo.UpdateProgress(num * 100f, text);
            }
        }
        private sealed class ProcessInvoker
        {
            public ProgressInfo progressInfo;
            public SelectionAttribute handler;
            public ActionQueue owner;
            public ProcessInvoker()
            {
            }
            internal void OnProgressChanged(IProgressChangedEventArgs args)
            {
                this.owner.UpdateTotalProgress(this.progressInfo);
            }
            internal void OnOperationsCompleted()
            {
                this.progressInfo.ProgressChanged -= this.handler;
                ProgressInfo totalProgressInfo = null;
                // Monitor locks are reentrant, so UpdateTotalProgress can take this same lock
                // again inside.
                lock (this.owner.ProgressInfos)
                {
                    this.owner.ProgressInfos.Remove(this.progressInfo);
                    this.owner.UpdateTotalProgress(this.progressInfo);
                    if (this.owner.ProgressInfos.Count == 0)
                    {
                        totalProgressInfo = this.owner.TotalProgressInfo;
                        this.owner.TotalProgressInfo = null;
                    }
                }
                // Runs outside the lock, and only in the invoker that removed the last child.
                totalProgressInfo?.SetCurrentOperationCompleted();
            }
        }
    }
}
