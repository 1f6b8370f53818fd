/*
 * Tests the TCP layer and the stream kept per process. TcpPacketObservableProvider must turn
 * Packets into TcpData in sequence order, without duplicates or packets its filters reject. The
 * provider from AddProcessTcpObservableProvider pairs TcpData with connections reported by
 * IProcessTcpConnectionObservableProvider. Further tests cover TCPHeader parsing, name checks and
 * per-name sharing of process streams, and TcpConnectionDescription equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class TcpDataTests
    {
        private class HandedInPackets : IPacketObservableProvider
        {
            public Subject<Packet> Packets { get; } = new Subject<Packet>();
            public IObservable<Packet> GetPacketObservable(IPAddress address) => Packets;
            /// <summary>
            /// The predicate is ignored here, so the IP filter plays no part in these tests.
            /// </summary>
            public IObservable<Packet> GetPacketObservable(IPAddress address, Func<IPv4Packet, bool> predicate) => Packets;
        }

        [Fact]
        public void SegmentsComeOutInSequenceOnceAndNothingElseDoes()
        {
            var source = new HandedInPackets();
            var received = new List<TcpData>();
            void Send(uint sequence, TCPFlags flags, string data, ushort destinationPort = 80, int protocol = 6) =>
                source.Packets.OnNext(new Packet(IPAddress.Parse("10.0.0.1"), IPAddress.Loopback, protocol, Wire.Tcp(5000, destinationPort, sequence, flags, Encoding.ASCII.GetBytes(data))));

            // The TCP predicate keeps only segments to port 80.
            using (new TcpPacketObservableProvider(source).GetTcpObservable(IPAddress.Loopback, p => true, (header, from, to) => header.DestinationPort == 80).Subscribe(received.Add))
            {
                Send(1000, TCPFlags.ACK, "a");
                // 1002 arrives before 1001; "c" must wait until "b" fills the gap, giving a, b, c.
                Send(1002, TCPFlags.ACK, "c");
                Send(1001, TCPFlags.ACK, "b");
                // A repeat of 1001 after delivery yields nothing.
                Send(1001, TCPFlags.ACK, "b");
                // The FIN segment's data "d" is still delivered.
                Send(1003, TCPFlags.FIN | TCPFlags.ACK, "d");
                // An empty payload yields no item.
                Send(1004, TCPFlags.ACK, "");
                // Protocol 17 is not read as TCP, and port 81 fails the predicate, so neither
                // comes out.
                Send(1003, TCPFlags.ACK, "x", protocol: 17);
                Send(1003, TCPFlags.ACK, "y", destinationPort: 81);
            }

            Assert.Equal(new[] { "a", "b", "c", "d" }, received.Select(d => Encoding.ASCII.GetString(d.Payload)));
            // Formats as source:port -> destination:port.
            Assert.All(received, d => Assert.Equal("10.0.0.1:5000 -> 127.0.0.1:80", d.ConnectionDescription()));
        }

        private class HandedInTcpData : ITcpPacketObservableProvider
        {
            public Subject<TcpData> Data { get; } = new Subject<TcpData>();
            /// <summary>
            /// Every call shares one Subject, whatever the arguments.
            /// </summary>
            public IObservable<TcpData> GetTcpObservable(IPAddress address, Func<IPv4Packet, bool> ipPredicate, Func<TCPHeader, IPAddress, IPAddress, bool> predicate) => Data;
        }

        [Fact]
        public void AProcessStreamDropsDataOfAGoneConnectionAndLetsAnObserverLeaveInsideOnNext()
        {
            var data = new HandedInTcpData();
            var connections = new HandedInConnectionChanges();
            // The process provider comes from the extension, with the TCP and connection sources
            // replaced by handed-in Subjects; the later AddSingleton registrations are the ones
            // GetRequiredService resolves.
            var provider = new ServiceCollection().AddLogging().AddProcessTcpObservableProvider().AddSingleton<ITcpPacketObservableProvider>(data)
                .AddSingleton<IProcessTcpConnectionObservableProvider>(connections).BuildServiceProvider().GetRequiredService<IProcessTcpObservableProvider>();
            var received = new List<ProcessTcpMessage<TcpData>>();
            Exception error = null;

            // Take(1) unsubscribes from inside the first OnNext; the error handler shows whether
            // that leaving raises anything.
            provider.GetProcessTcpObservable("game").Take(1).Subscribe(received.Add, e => error = e);
            connections.Changes.OnNext(new ProcessTcpConnectionChange(Guid.NewGuid(), new TcpConnectionDescription(1, "game", IPAddress.Loopback, 80, IPAddress.Parse("10.0.0.1"), 5000), ConnectionChangeType.ConnectionAdded));
            data.Data.OnNext(new TcpData(IPAddress.Parse("10.0.0.9"), 5000, IPAddress.Loopback, 80, new byte[] { 1 }));
            // Matches the added connection, so it becomes the one received item, carrying that
            // connection's description.
            data.Data.OnNext(new TcpData(IPAddress.Parse("10.0.0.1"), 5000, IPAddress.Loopback, 80, new byte[] { 2 }));

            Assert.Null(error);
            Assert.Equal(new byte[] { 2 }, received.Single().Message.Payload);
            Assert.Equal(5000, received.Single().ConnectionDescription.RemotePort);
        }

        [Fact]
        public void TheTcpHeaderIsReadFromNetworkOrderWithItsOptions()
        {
            var bytes = Wire.Tcp(0x1234, 80, 0x01020304, TCPFlags.SYN | TCPFlags.ACK, Enumerable.Range(1, 12).Select(i => (byte)i).ToArray());
            // 0x80 puts 8 in the data-offset nibble: 8 × 4 = 32-byte header, so the 12 data bytes
            // are read as options.
            bytes[12] = 0x80;

            var header = new TCPHeader(bytes);

            Assert.Equal(0x1234, header.SourcePort);
            Assert.Equal(80, header.DestinationPort);
            Assert.Equal(0x01020304u, header.SequenceNumber);
            Assert.Equal(32, header.HeaderLength);
            Assert.Equal(Enumerable.Range(1, 12).Select(i => (byte)i), header.Options);
            Assert.Equal(TCPFlags.SYN | TCPFlags.ACK, header.Flags);
        }

        [Fact]
        public void ProcessStreamsRejectBlankAndNullNamesAndAreSharedByName()
        {
            var provider = new ServiceCollection().AddLogging().AddProcessTcpObservableProvider().BuildServiceProvider().GetRequiredService<IProcessTcpObservableProvider>();

            Assert.Throws<ArgumentException>(() => provider.GetProcessTcpObservable(" "));
            Assert.Throws<ArgumentNullException>(() => provider.GetProcessTcpObservable(null));
            // Repeated calls with one name return the same observable instance.
            Assert.Same(provider.GetProcessTcpObservable("game"), provider.GetProcessTcpObservable("game"));
        }

        [Fact]
        public void ConnectionDescriptionsAreEqualByProcessNameAddressesAndPorts()
        {
            var a = new TcpConnectionDescription(1, "game", IPAddress.Parse("10.0.0.1"), 5000, IPAddress.Loopback, 80);
            // The same values with a separately parsed loopback address: equality compares address
            // values, not references.
            var same = new TcpConnectionDescription(1, "game", IPAddress.Parse("10.0.0.1"), 5000, IPAddress.Parse("127.0.0.1"), 80);
            var otherName = new TcpConnectionDescription(1, "other", IPAddress.Parse("10.0.0.1"), 5000, IPAddress.Loopback, 80);
            var otherPort = new TcpConnectionDescription(1, "game", IPAddress.Parse("10.0.0.1"), 5001, IPAddress.Loopback, 80);

            Assert.True(a == same && a.Equals((object)same) && !(a != same));
            Assert.Equal(a.GetHashCode(), same.GetHashCode());
            Assert.True(a != otherName && !(a == otherName));
            Assert.True(a != otherPort && !(a == otherPort));
            // Comparison with null goes through the operators without throwing.
            Assert.True(a != null && !(null == a));
        }
    }
}
