using CoreLib;
using Remoting;

namespace Seldevel.Model
{
    /// <summary>
    /// The client proxy of a server <see cref="ProgressInfo"/> (its surrogate on the wire): progress events and Cancel.
    /// </summary>
    [ConstructClass(ConstructType.DefaultConstructor)]
    public class ProgressInfoProxy : Remotable, IProgressInfo
    {
        public ProgressInfoProxy()
        {
        }

        public string LoaderID
        {
            get { return ContractID; }
        }

        public event SelectionAttribute ProgressChanged
        {
            add { SubscribeEvent(value, nameof(IProgressInfo.ProgressChanged)); }
            remove { UnsubscribeEvent(value, nameof(IProgressInfo.ProgressChanged)); }
        }

        public void Cancel()
        {
            DoRemoteFunction(nameof(IProgressInfo.Cancel));
        }

        public static implicit operator ProgressInfoProxy(ProgressInfo progressInfo)
        {
            return new ProgressInfoProxy { ContractID = progressInfo.ContractID };
        }

        public static implicit operator ProgressInfo(ProgressInfoProxy progressInfo)
        {
            return null;
        }

        string IProgressInfo.ContractID
        {
            get { return ContractID; }
            set { ContractID = value; }
        }
    }
}
