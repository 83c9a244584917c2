using System;
using System.Threading;
using Remoting;

namespace Seldevel.Model
{
    /// <summary>
    /// The progress of one long operation (a load or an aggregation), reported to the client that asked for it.
    /// </summary>
    [HasSurrogateType(typeof(ProgressInfoProxy))]
    public class ProgressInfo : RemotableService, IProgressInfo
    {
        public ProgressInfo(IServerTransport transport) : base(transport, nameof(IProgressInfo))
        {
            LoaderID = ContractID;
        }

        public string LoaderID { get; private set; }

        public CancellationTokenSource CancelTokenSource { get; } = new CancellationTokenSource();

        public float TotalOperations { get; set; }

        public float CompletedOperations { get; set; }

        public event CoreLib.SelectionAttribute ProgressChanged;

        /// <summary> Raised when the current operation has completed. </summary>
        public event Action CurrentOperationsCompleted;

        public void UpdateProgress(float progressPercent, string statusMessage)
        {
            ProgressChanged?.Invoke(new ProgressChangedEventArgs { ProgressPercent = progressPercent, StatusMessage = statusMessage });
        }

        public void SetCurrentOperationCompleted()
        {
            CurrentOperationsCompleted?.Invoke();
        }

        public void Cancel()
        {
            CancelTokenSource.Cancel();
        }

        public override void Dispose()
        {
            SetCurrentOperationCompleted();
            base.Dispose();
        }
    }

    [ConstructClass(ConstructType.All)]
    public class ProgressChangedEventArgs : IProgressChangedEventArgs
    {
        public float ProgressPercent { get; set; }
        public string StatusMessage { get; set; }
    }
}
