using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Remoting
{
    /// <summary>
    /// Message sent between client and server are prefixed with this directive
    /// telling how to use the block of bytes that follow the message
    /// </summary>
    public enum TransportDirective : byte
    {
        Unknown,
        Handshake, //Bytes to follow are a serialized Handshake request or reply.
        Message,   //Bytes to follow are a serialized Request or Response
    }


    public static class TransportHelper
    {
        //Asynchonously reads the number of bytes into the buffer that are passed.
        public static async Task<int> ReadBytesAsync(NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            int remaining = count;

            while (remaining > 0)
            {
                int read;
                try
                {
                    // One read may return fewer bytes than asked, so the loop continues until
                    // count is reached.
                    read = await stream.ReadAsync(buffer, offset, remaining).ConfigureAwait(false);
                    // 0 means the remote side closed the connection.
                    if (read <= 0)
                        return -1;
                }
                catch (ObjectDisposedException)
                {
                    return -1;
                }
                catch (InvalidOperationException)
                {
                    /* Occurs because stream was closed */
                    return -1;
                }
                remaining -= read;
                offset += read;
            }
            return count;
        }

        //Synchronously reads the number of bytes into the buffer that are passed.
        public static int ReadBytes(NetworkStream stream, byte[] buffer, int count)
        {
            try
            {
                int offset = 0;
                int remaining = count;

                while (remaining > 0)
                {
                    int read = stream.Read(buffer, offset, remaining);
                    if (read <= 0)
                        return -1;
                    remaining -= read;
                    offset += read;
                }
                return count;
            }
            catch (ObjectDisposedException)
            {
                return -1;
            }
            catch (InvalidOperationException)
            {
                /* Occurs because stream was closed */
                return -1;
            }
        }
    }
}
