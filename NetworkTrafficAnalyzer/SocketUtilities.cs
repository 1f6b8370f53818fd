/*
 * Extension method that opens a raw IPv4 socket bound to the given local address and switches it
 * to receive all IP packets on that interface.
 */
using System;
namespace NetworkTrafficAnalyzer
{
    public static class SocketUtilities
    {
        public static System.Net.Sockets.Socket NewRawSocket(this System.Net.IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }
            var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.IP);
            // Port 0 is used because raw sockets have no ports. The bind has to come before the
            // ReceiveAll control call.
            socket.Bind(new System.Net.IPEndPoint(address, 0));
            socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.IP, System.Net.Sockets.SocketOptionName.AcceptConnection, true);
            // Enable Promiscuous mode.  See Raw-Sockets doc.
            byte[] PromiscuousReceiveAllPackets = new byte[] { 0x3, 0, 0, 0 };
            byte[] PromiscuousReturnBuffer = new byte[] { 0, 0, 0, 0 };
            // After this call, Receive on the socket returns whole IP datagrams seen on the bound
            // interface.
            socket.IOControl(System.Net.Sockets.IOControlCode.ReceiveAll, PromiscuousReceiveAllPackets, PromiscuousReturnBuffer);
            return socket;
        }
    }
}
