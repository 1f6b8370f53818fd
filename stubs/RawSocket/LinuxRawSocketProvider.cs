// Stand-in for Windows' raw socket with receive-all (WinSockProvider, SIO_RCVALL), which Linux
// does not have: a Linux raw TCP socket bound to the address, whose every Receive returns one
// IPv4 datagram, IP header included. A Receive cut short by Dispose returns 0, as the capture
// loop ends on Windows' "interrupted" error. Opening it needs root.
using NetworkTrafficAnalyzer;
using System.Net;
using System.Net.Sockets;

namespace FFXIVMarketSense
{
    public class LinuxRawSocketProvider : ISocketProvider
    {
        public ISocket GetSocket(IPAddress address)
        {
            return new RawSocket(address);
        }

        private class RawSocket : ISocket
        {
            private readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Tcp);
            private bool disposed;

            public RawSocket(IPAddress address)
            {
                socket.Bind(new IPEndPoint(address, 0));
            }

            public int Receive(byte[] buffer)
            {
                return Receive(buffer, 0, buffer.Length);
            }

            public int Receive(byte[] buffer, int offset, int size)
            {
                try
                {
                    return socket.Receive(buffer, offset, size, SocketFlags.None);
                }
                catch (SocketException) when (disposed)
                {
                    return 0;
                }
            }

            public void Dispose()
            {
                disposed = true;
                socket.Dispose();
            }
        }
    }
}
