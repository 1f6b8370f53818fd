/*
 * Checks that ProcessHelpers and ProcessTcpConnectionObservableProvider see a loopback connection
 * owned by the test process itself. OpenConnection starts a listener on a free loopback port,
 * connects a client and accepts it, so this process holds both ends. One test finds the client's
 * connection by process id and by process name. The other watches change events for the client's
 * local port and expects an add, then a remove with the same ConnectionId after the sockets close.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading.Tasks;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class ProcessTcpTableTests
    {
        private static (TcpListener, TcpClient, TcpClient) OpenConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            // AcceptTcpClient returns without waiting long, because Connect has already completed.
            return (listener, client, listener.AcceptTcpClient());
        }

        [Fact]
        public void TheTestsOwnConnectionIsFoundByProcessIdAndName()
        {
            var (listener, client, server) = OpenConnection();
            using (listener.Server) using (client) using (server)
            {
                var me = Process.GetCurrentProcess();
                var local = (IPEndPoint)client.Client.LocalEndPoint;
                var remote = (IPEndPoint)client.Client.RemoteEndPoint;

                foreach (var found in new[] { ProcessHelpers.GetProcessTcpAddress(me.Id), ProcessHelpers.GetProcessTcpAddress(me.ProcessName) })
                {
                    // Looks for the client's side: local port is the client's own port, remote
                    // port the listener's.
                    Assert.Contains(found, c => c.ProcessId == me.Id && c.ProcessName == me.ProcessName
                        && c.LocalIPAddress.Equals(IPAddress.Loopback) && c.LocalPort == local.Port
                        && c.RemoteIPAddress.Equals(IPAddress.Loopback) && c.RemotePort == remote.Port);
                }
            }
        }

        [Fact]
        public async Task AnOpenedConnectionIsAddedAndAClosedOneRemoved()
        {
            // Replay with Connect before the connection opens records every change, so the add
            // event cannot be missed before FirstAsync subscribes.
            var changes = new ProcessTcpConnectionObservableProvider().GetObservable(Environment.ProcessId).Replay();
            using var connect = changes.Connect();
            var (listener, client, server) = OpenConnection();
            int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;

            var added = await changes.FirstAsync(c => c.Connection.LocalPort == port).Timeout(TimeSpan.FromSeconds(10));
            listener.Stop();
            client.Dispose();
            server.Dispose();
            // The replay still holds the add event for this port, so the second wait also filters
            // on ConnectionRemoved.
            var removed = await changes.FirstAsync(c => c.Connection.LocalPort == port && c.ChangeType == ConnectionChangeType.ConnectionRemoved).Timeout(TimeSpan.FromSeconds(10));

            Assert.Equal(ConnectionChangeType.ConnectionAdded, added.ChangeType);
            Assert.Equal(added.ConnectionId, removed.ConnectionId);
        }
    }
}
