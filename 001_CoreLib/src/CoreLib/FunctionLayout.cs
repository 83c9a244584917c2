/*
 * Holds a host name, an IP address and a reply TTL, the host details that AssistantList.HostInfo
 * carries.
 */
using System.Net;

namespace CoreLib
{
    public class FunctionLayout
    {
        /// <summary>
        /// Leaves HostName and Address null and ReplyTTL 0 until they are set.
        /// </summary>
        public FunctionLayout()
        {

        }
        public FunctionLayout(string hostName, IPAddress address, byte replyTtl)
        {
            HostName = hostName;
            Address = address;
            // ReplyTTL is a byte, so its values range from 0 to 255.
            ReplyTTL = replyTtl;
        }

        private string hostName;
        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        private IPAddress address;
        public IPAddress Address
        {
            get { return address; }
            set { address = value; }
        }

        private byte replyTtl;
        public byte ReplyTTL
        {
            get { return replyTtl; }
            set { replyTtl = value; }
        }




    }
}
