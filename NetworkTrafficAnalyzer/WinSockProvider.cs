using System;
using System.Net.Sockets;

namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// Each GetSocket call opens a new raw socket. Its wrapper owns that socket and closes it on
    /// Dispose.
    /// </summary>
    public class WinSockProvider : ISocketProvider
    {
        public ISocket GetSocket(System.Net.IPAddress address)
        {
            return new WinSockWrapper(address);
        }
       
        private class WinSockWrapper : ISocket, IDisposable
        {
            private Socket socket;

            public WinSockWrapper(System.Net.IPAddress address)
            {
                socket = address.NewRawSocket();
            }
            public int Receive(Byte[] buffer)
            {
                try
                {
                    // The filter matches one error code and rethrows it unchanged, so every
                    // SocketException still reaches the caller.
                    return socket.Receive(buffer);
                }
                catch (SocketException e) when (e.ErrorCode == 10004)
                {
                    // I don't know how to reproduce this error, but some users get it randomly.
                    // You cannot surpress or ignore the exception, because the Thread Ends after an exception

                    throw;
                }
            }

            #region IDisposable Support
            private bool disposedValue = false; // To detect redundant calls

            protected virtual void Dispose(bool disposing)
            {
                // disposedValue makes a second Dispose do nothing.
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        // Shutdown runs before Close so that both directions are ended before the
                        // handle is released. An unconnected raw socket refuses it, which is ignored.
                        try
                        {
                            socket.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                        socket.Close();
                        socket.Dispose();
                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
                Dispose(true);
            }
            #endregion

            /// <summary>
            /// Fills at most size bytes of buffer from offset and returns how many were read. It
            /// blocks until data arrives.
            /// </summary>
            public int Receive(byte[] buffer, int offset, int size)
            {
                return socket.Receive(buffer, offset, size, SocketFlags.None);
            }
        }
    }
}
