/*
 * Holds a client's link to a server together with the services it uses, plus a helper that
 * compares a collector's ID with a stored string. Create builds a ServerConnection in a fixed
 * order. It hooks transport disconnects, sets the license service, then loads stat definitions
 * from the ping server and builds the target and summary column definitions from them. Those
 * definitions are rebuilt whenever ActivatorSite.JoinDisk is raised, and a transport disconnect
 * raises ForcefullyDisconnected.
 */
using System;
using System.Threading;
using CoreLib;
using Remoting;
using ScreenService;
using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    public partial class EmulatorOptions : RemotableService, IPingServer, IDisposable
    {
        private sealed partial class ControlTable
        {
            internal string propStoreLength;

            /// <summary>
            /// The parameter shares the field's name, so the field is reached through this. The
            /// result is SelectionContext.JoinDisk applied to the collector's ID and the stored
            /// string.
            /// </summary>
            internal bool JoinDisk(FunctionFactory propStoreLength)
            {
                return SelectionContext.JoinDisk(propStoreLength.CollectorID, this.propStoreLength);
            }
        }
    }
}
namespace Seldevel.Controller
{
    public class ServerConnections : System.Collections.Generic.List<ServerConnection>
    {
        public ServerConnections() { }
    }

    public class ServerConnection
    {
        private Action forcefullyDisconnected;
        public DirectoryLoader TargetColumnDefs;
        public DirectoryLoader SummaryColumnDefs;

        /// <summary>
        /// A null transport is allowed and simply leaves disconnect notification unwired.
        /// </summary>
        private ServerConnection(IClientTransport transport)
        {
            if (transport != null) transport.ConnectionChangedEvent += this.Transport_ConnectionChangedEvent;
        }

        /// <summary>
        /// AllStatDefs starts as PcitureTable._route. With a null ping server it stays that way,
        /// and both column definition sets are left unassigned.
        /// </summary>
        private async System.Threading.Tasks.Task SetPingServer(IPingServer pingServer)
        {
            PingServer = pingServer;
            AllStatDefs = PcitureTable._route;
            if (PingServer != null)
            {
                // ConfigureAwait(false) lets the rest of this method continue off the caller's
                // context.
                IHostStatDef[] defs = await PingServer.GetAllHostStatDefs().ConfigureAwait(false);
                
                bool isMagnetoEnabled = await PingServer.IsMagnetoEnabledAsync();
                AllStatDefs = new NodeStack(defs);
                // Reading License calls LicenseService.GetCurrent, which is why Create assigns
                // LicenseService before calling this method.
                TargetColumnDefs = ActivatorSite.RemoveAspect(ComponentQueue.activeData, License.EffectiveMode, PcitureTable._route);
                TargetColumnDefs.StatDefs = AllStatDefs;
                SummaryColumnDefs = ActivatorSite.RemoveAspect(ComponentQueue.firstContainer, License.EffectiveMode, PcitureTable._route);
                SummaryColumnDefs.StatDefs = AllStatDefs;
                // The lambda captures this connection and rebuilds both definition sets with the
                // license mode current at that moment.
                ActivatorSite.JoinDisk += () => {
                    ResetColumnDefs();
                };
            }
        }

        public IPingServer PingServer { get; private set; }

        public Seldevel.Licensing.ILicenseService LicenseService { get; private set; }
        /// <summary>
        /// Not cached: each read asks the service again.
        /// </summary>
        public Seldevel.Licensing.ILicense License { get { return LicenseService.GetCurrent(); } }

        public Seldevel.Alerts.IAlertSystem AlertSystem { get; private set; }
        /// <summary>
        /// Same compare-and-swap subscription as elsewhere, so concurrent add and remove calls do
        /// not overwrite each other.
        /// </summary>
        public event Action ForcefullyDisconnected
        {
            add
            {
                Action oldHandler, newHandler;
                do
                {
                    oldHandler = forcefullyDisconnected;
                    newHandler = (Action)Delegate.Combine(oldHandler, value);
                } while (Interlocked.CompareExchange(ref forcefullyDisconnected, newHandler, oldHandler) != oldHandler);
            }
            remove
            {
                Action oldHandler, newHandler;
                do
                {
                    oldHandler = forcefullyDisconnected;
                    newHandler = (Action)Delegate.Remove(oldHandler, value);
                } while (Interlocked.CompareExchange(ref forcefullyDisconnected, newHandler, oldHandler) != oldHandler);
            }
        }

        public IClientTransport Transport { get; private set; }

        public IScreenService ScreenService { get; private set; }

        public NodeStack AllStatDefs { get; private set; }

        public static async System.Threading.Tasks.Task<ServerConnection> Create(IClientTransport transport, IPingServer pingServer, Seldevel.Licensing.ILicenseService licenseService, Seldevel.Alerts.IAlertSystem alertSystem, IScreenService screenService)
        {
            ServerConnection conn = new ServerConnection(transport);

            conn.LicenseService = licenseService;

            // Awaited before AlertSystem, Transport and ScreenService are set, so those are still
            // null while the stat definitions load.
            await conn.SetPingServer(pingServer).ConfigureAwait(false);

            conn.AlertSystem = alertSystem;

            conn.Transport = transport;

            conn.ScreenService = screenService;

            return conn;
        }

        private void Transport_ConnectionChangedEvent(IClientTransport transport, ConnectionState state)
        {
            // Only the Disconnected state is reported. Every other state change is ignored.
            if (state == ConnectionState.Disconnected)
            {
                if (forcefullyDisconnected != null) forcefullyDisconnected();
            }
        }

        /// <summary>
        /// Repeats the construction done in SetPingServer, keeping the loaded AllStatDefs but
        /// re-reading License.EffectiveMode.
        /// </summary>
        private void ResetColumnDefs()
        {
            TargetColumnDefs = ActivatorSite.RemoveAspect(ComponentQueue.activeData, License.EffectiveMode, PcitureTable._route);
            TargetColumnDefs.StatDefs = AllStatDefs;

            SummaryColumnDefs = ActivatorSite.RemoveAspect(ComponentQueue.firstContainer, License.EffectiveMode, PcitureTable._route);
            SummaryColumnDefs.StatDefs = AllStatDefs;
        }
    }
}
