/*
 * Holds one reply result and copies it onto a packet: a zt of -1 marks the packet timed out, and
 * any other zt becomes its latency, with propStoreLength as the reply address.
 */
using System.Net;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class FileCollection
    {
        public IPAddress propStoreLength;
        public int zq;
        public int activeData;
        public int firstContainer;
        public bool zr;
        public int[] zs;
        public float zt;

        public FileCollection()
        {
        }

        public void JoinDisk(PacketInformation packet)
        {
            if (zt == -1.0f)
                packet.SetDidTimeout();
            else
            {
                packet.SetLatency(zt);
                packet.SetReplyAddress(propStoreLength);
            }
        }
    }
}
