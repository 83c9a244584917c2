using System;
using CoreLib;
using Xunit;

namespace Seldevel.Tests.Net
{
    public class IcmpPacketTests
    {
        private static int OnesComplementSum(byte[] message)
        {
            int sum = 0;
            for (int i = 0; i < message.Length; i += 2)
                sum += (message[i] << 8) | (i + 1 < message.Length ? message[i + 1] : 0);
            while ((sum >> 16) != 0)
                sum = (sum & 0xFFFF) + (sum >> 16);
            return sum;
        }

        [Fact]
        public void EchoRequest_HasAValidChecksum_AndTheIdAndSequenceTheReceiverReads()
        {
            var echo = new XmlFileType.DomainSite
            {
                propStoreLength = XmlFileType.LineToken.activeData,
                bow = 0x1234,
                activeData = 77,
                box = XmlFileCollection.RemoveAspect(5, new byte[] { 1, 2 })
            };
            byte[] packet = echo.JoinDisk();

            Assert.Equal(8, packet[0]);
            Assert.Equal(13, packet.Length);
            Assert.Equal(0xFFFF, OnesComplementSum(packet));
            // ConnectionTree/AssemblyDesigner read a reply's identifier and sequence at offset+4 and offset+6.
            Assert.Equal((ushort)0x1234, BitConverter.ToUInt16(packet, 4));
            Assert.Equal((ushort)77, BitConverter.ToUInt16(packet, 6));
            Assert.Equal(new byte[] { 1, 2, 1, 2, 1 }, packet[8..]);
        }

        [Fact]
        public void ReplyPayloadOffset_SkipsTheIpHeader_AndForErrorsTheQuotedPacket()
        {
            Assert.Equal(20, NativeSockets.GetIcmpPayloadOffset(XmlFileType.LineToken.propStoreLength));
            Assert.Equal(48, NativeSockets.GetIcmpPayloadOffset(XmlFileType.LineToken.parentOutput));
            Assert.Equal(0, NativeSockets.GetIcmpV6PayloadOffset(XmlFileType.PcitureLoader.activeCancel));
            Assert.Equal(48, NativeSockets.GetIcmpV6PayloadOffset(XmlFileType.PcitureLoader.firstContainer));
        }
    }
}
