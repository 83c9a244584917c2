/*
 * A remotable service that relays two host events by hand: Allocate hands trace arguments to
 * TraceHop subscribers, and OrderStub hands name-resolution arguments to HostNameChanged
 * subscribers. The attribute names HostEventProxy as its surrogate type, and the constructor
 * passes the server transport and the service name "CollectorRemoteHostEvents" to the base class.
 */
using Remoting;
using Seldevel.Common;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.Settings;

namespace CoreLib
{
    [Remoting.HasSurrogateType(typeof(HostEventProxy))]
    public class ActionEventArgs : RemotableService, IHostEvents
    {
        public ActionEventArgs(int hostID, IServerTransport serverCallback) : base(serverCallback, "CollectorRemoteHostEvents", false)
        {
            this.HostID = hostID;
        }

        public event EmulatorLoader TraceHop;

        public event DockingPaneSite HostNameChanged;

        private int _hostID;
        public int HostID
        {
            get { return _hostID; }
            set
            {
                _hostID = value;
            }
        }

        public void Allocate(Seldevel.Model.ITraceEventArgs e)
        {
            // With no subscribers the event field is null, so the check keeps the raise from
            // throwing NullReferenceException.
            if (TraceHop != null)
                TraceHop(e);
        }

        public void OrderStub(Seldevel.Model.IHostNameResolutionArgs e)
        {
            if (HostNameChanged != null)
                HostNameChanged(e);
        }

        /// <summary>
        /// The explicit interface property reads and writes the ContractID inherited from the base
        /// service.
        /// </summary>
        string IHostEvents.ContractID
        {
            get
            {
                return ContractID;
            }
            set
            {
                ContractID = value;
            }
        }
    }
}
