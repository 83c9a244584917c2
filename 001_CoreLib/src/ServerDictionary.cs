/*
 * Interface reporting a count, a batch Task, the last status message and a cancellation source,
 * with four events named JoinDisk, RemoveAspect, Allocate and OrderStub.
 */
namespace CoreLib
{
    #region Using Directives

    using System.Threading.Tasks;

    #endregion
    public interface ServerDictionary {
        int Count { get; }

        Task BatchTask { get; }
        string LastStatusMessage { get; }

        event SelectionAttribute JoinDisk;

        event SymbolConverter RemoveAspect;

        event DriveInvoker Allocate;

        event ResourceAttribute OrderStub;

        System.Threading.CancellationTokenSource CancelToken { get; }
    }
}
