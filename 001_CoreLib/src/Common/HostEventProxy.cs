/*
 * A remotable proxy for IHostEvents. Adding or removing a handler calls SubscribeEvent or
 * UnsubscribeEvent with the event's name. The implicit conversion from ActionEventArgs copies its
 * ContractID and HostID into a new proxy, while the conversion back always returns null.
 */
using CoreLib;
using Remoting;

namespace Seldevel.Controller
{
    [ConstructClass(ConstructType.DefaultConstructor)]
    public class HostEventProxy : Remotable, IHostEvents
    {
        public HostEventProxy()
        {

        }

        public event EmulatorLoader TraceHop
        {
            // These name strings must match the event names exposed by the service.
            add { SubscribeEvent(value, "TraceHop"); }
            remove { UnsubscribeEvent(value, "TraceHop"); }
        }
        public event DockingPaneSite HostNameChanged
        {
            add { SubscribeEvent(value, "HostNameChanged"); }
            remove { UnsubscribeEvent(value, "HostNameChanged"); }
        }

        public int HostID { get; set; }

        public static implicit operator HostEventProxy(ActionEventArgs hostEvents)
        {
            return new HostEventProxy
            {
                ContractID = hostEvents.ContractID,
                HostID = hostEvents.HostID
            };
        }

        public static implicit operator ActionEventArgs(HostEventProxy license)
        {
            return null;
        }

        #region IHostEvents Members


        string IHostEvents.ContractID
        {
            get
            {
                return this.ContractID;
            }
            set
            {
                this.ContractID = value;
            }
        }

        #endregion
    }
}
