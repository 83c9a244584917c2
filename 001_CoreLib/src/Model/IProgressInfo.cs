/*
 * Exposes a contract ID, a read-only LoaderID, a ProgressChanged event and Cancel; only ContractID
 * has a contract order.
 */
using CoreLib;
using Remoting;

namespace Seldevel.Model
{
    [Contract(1)]
    public interface IProgressInfo
    {
        [Member(order: 1)]
        string ContractID { get; set; }
        string LoaderID{ get; }
        event SelectionAttribute ProgressChanged;
        
        void Cancel();
    }
}
