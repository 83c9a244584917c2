/*
 * Picks the API version a client and this server will speak during the handshake, and reports
 * incompatibility as an error string with version 0.
 */
using System.Collections.Concurrent;

namespace Remoting
{
    public class ServerTransport
    {
        public APIInfo APIInfo;

        /// <summary>
        /// Only remoting version 1 is understood. When versions differ the lower one wins if the
        /// other side still supports it. Example: server API 5 with lowest 3: client 4 gives 4;
        /// client 7 with lowest 4 gives 5; client 7 with lowest 6 gives 0 and the error.
        /// </summary>
        protected HandshakeResponse NegotiateHandshake(HandshakeRequest handshake)
        {
            HandshakeResponse response = new HandshakeResponse();
            response.NegotiatedAPI = 0;
            
            if(handshake.RemotingVersion == 1)
            {
                var theirAPI = handshake.APIVersion;
                var theirLowestAPI = handshake.LowestAPIVersion;
                if(theirAPI == APIInfo.APIVersion)
                {
                    response.NegotiatedAPI = APIInfo.APIVersion;
                }
                else if(theirAPI > APIInfo.APIVersion)
                {
                    if(APIInfo.APIVersion >= theirLowestAPI)
                    {
                        response.NegotiatedAPI = APIInfo.APIVersion;
                    }
                }
                else if(theirAPI < APIInfo.APIVersion)
                {
                    if(theirAPI >= APIInfo.LowestAPIVersion)
                    {
                        response.NegotiatedAPI = theirAPI;
                    }
                }
            }

            // Zero is the failure marker, so API version 0 can never be negotiated.
            if(response.NegotiatedAPI == 0)
            {
                response.Error = "Client/Server versions are incompatible";
            }
            return response;
        }
    }
}
