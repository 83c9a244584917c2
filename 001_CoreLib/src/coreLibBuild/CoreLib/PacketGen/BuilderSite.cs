/*
 * Stands in for a packet generator without doing any network work. SendPackets signals zo and
 * passes each packet to zl. HideOptions blocks a caller until such a signal arrives, and
 * CleanAssistant raises OnPacketResponse for a given packet. Start, EnsureStarted and Stop do
 * nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    /// <summary>
    /// This collector is for unit testing.
    /// </summary>
    public class BuilderSite : IPacketGenerator
    {
        public const string propStoreLength = "UnitTester";

        /// <summary>
        /// An AutoResetEvent releases one waiter per Set, so several sends made before a
        /// HideOptions call collapse into a single signal and one wait returns for the whole batch.
        /// </summary>
        public AutoResetEvent zo = new AutoResetEvent(false);
        public TaskCompletionSource<PacketInformation> zp = new TaskCompletionSource<PacketInformation>();

        public decimal PacketsSent
        {
            get;
            set;
        }
        public Action ThreadPrioritySetter
        {
            get;
            set;
        }
        public DockingPaneHelper zl;
        private EventHandler<PacketInformation> packetResponse;
        public event EventHandler<PacketInformation> OnPacketResponse
        {
            add
            {
                packetResponse += value;
            }
            remove
            {
                packetResponse -= value;
            }
        }
        private ProcessOptions contextException;
        public event ProcessOptions ContextException
        {
            add
            {
                contextException += value;
            }
            remove
            {
                contextException -= value;
            }
        }

        public void SendPackets(params PacketInformation[] packets)
        {
            foreach (var packet in packets)
            {
                zo.Set();
                // zl is optional; when it is unset, the packet only signals zo and is not passed
                // on.
                zl?.Invoke(packet);
            }
        }

        public void CleanAssistant(PacketInformation packet)
        {
            // Waits one millisecond, then raises OnPacketResponse synchronously on the calling
            // thread.
            Thread.Sleep(1);
            this.packetResponse.Invoke(this, packet);
        }

        public bool IsOverScheduled { get { return false; } }

        public void HideOptions()
        {
            zo.WaitOne();
        }

        public void Start()
        {

        }
        public void EnsureStarted()
        {

        }

        public void Stop()
        {

        }
    }
}
