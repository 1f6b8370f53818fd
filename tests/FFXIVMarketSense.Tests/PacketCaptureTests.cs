/*
 * Tests the capture layers below TCP. IPAddressObservableProvider is given prepared sockets and
 * must turn each datagram into an IPv4Packet, apply an optional predicate, and report a failed
 * Receive as OnError. PacketObservableProvider is fed IPv4Packets through a Subject and must
 * rebuild a fragmented datagram whichever fragment comes first, passing unfragmented packets
 * through. The local address lists from NetworkUtils are checked to divide exactly by address
 * family.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using NetworkTrafficAnalyzer;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class PacketCaptureTests
    {
        /// <summary>
        /// Hands out one shared Subject for any address; the predicate overload filters it with
        /// Where, the other passes everything.
        /// </summary>
        private class HandedInPackets : IIPv4PacketObservableProvider
        {
            public Subject<IPv4Packet> Packets { get; } = new Subject<IPv4Packet>();
            public IObservable<IPv4Packet> GetObservable(IPAddress address) => Packets;
            public IObservable<IPv4Packet> GetObservable(IPAddress address, Func<IPv4Packet, bool> predicate) => Packets.Where(predicate);
        }

        /// <summary>
        /// Each socket returns the prepared datagrams one a Receive, then waits until disposed. A
        /// null in their place fails the Receive.
        /// </summary>
        private class PreparedSockets : ISocketProvider
        {
            private readonly byte[][] datagrams;
            public PreparedSockets(params byte[][] datagrams) => this.datagrams = datagrams;
            /// <summary>
            /// Each call builds a new PreparedSocket with its own queue over the same datagrams, so
            /// every provider made by Provider() reads the whole list from the start.
            /// </summary>
            public ISocket GetSocket(IPAddress address) => new PreparedSocket(datagrams);

            private class PreparedSocket : ISocket
            {
                private readonly BlockingCollection<byte[]> pending;
                private readonly CancellationTokenSource closed = new CancellationTokenSource();
                public PreparedSocket(byte[][] datagrams) => pending = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>(datagrams));

                public int Receive(byte[] buffer)
                {
                    try
                    {
                        // Take blocks on an empty queue until Dispose cancels closed.Token, and
                        // Receive then returns 0.
                        var datagram = pending.Take(closed.Token) ?? throw new SocketException((int)SocketError.ConnectionReset);
                        // The datagram must fit the caller's buffer, or CopyTo throws.
                        datagram.CopyTo(buffer, 0);
                        return datagram.Length;
                    }
                    catch (OperationCanceledException)
                    {
                        return 0;
                    }
                }

                /// <summary>
                /// This overload reads nothing and reports 0 bytes.
                /// </summary>
                public int Receive(byte[] buffer, int offset, int size) => 0;
                public void Dispose() => closed.Cancel();
            }
        }

        [Fact]
        public async Task CapturedDatagramsComeOutAsIPv4PacketsThePredicateFiltersAndAFailedReceiveIsAnError()
        {
            var tcp = Wire.IPv4(6, 1, false, 0, new byte[] { 1, 2 }, "10.0.0.1", "127.0.0.1");
            var udp = Wire.IPv4(17, 2, false, 0, new byte[] { 3 });
            IIPv4PacketObservableProvider Provider() => new IPAddressObservableProvider(new PreparedSockets(tcp, udp), NullLogger<IPAddressObservableProvider>.Instance);

            // Take(2) ends the sequence after both datagrams, since the socket then blocks;
            // Timeout turns a hang into a failure.
            var all = await Provider().GetObservable(IPAddress.Loopback).Take(2).ToList().Timeout(TimeSpan.FromSeconds(10));
            // The predicate drops the TCP datagram, so the first packet out is the UDP one.
            var filtered = await Provider().GetObservable(IPAddress.Loopback, p => p.Protocol == 17).Take(1).Timeout(TimeSpan.FromSeconds(10));

            Assert.Equal(new byte[] { 6, 17 }, all.Select(p => p.Protocol));
            Assert.Equal(IPAddress.Parse("10.0.0.1"), new IPAddress(all[0].SourceIPAddress));
            Assert.Equal(IPAddress.Loopback, new IPAddress(all[0].DestinationIPAddress));
            Assert.Equal(new byte[] { 1, 2 }, all[0].Payload);
            Assert.Equal(new byte[] { 3 }, filtered.Payload);
            // The null second entry makes Receive throw after the first packet; the provider is
            // expected to pass that SocketException to the subscriber as an error.
            await Assert.ThrowsAsync<SocketException>(async () => await new IPAddressObservableProvider(new PreparedSockets(tcp, null), NullLogger<IPAddressObservableProvider>.Instance)
                .GetObservable(IPAddress.Loopback).ToList().Timeout(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void LocalAddressesAreSplitByFamily()
        {
            var v4 = NetworkUtils.GetLocalIPv4Addresses().ToList();
            var v6 = NetworkUtils.GetLocalIPv6Addresses().ToList();

            Assert.All(v4, a => Assert.Equal(AddressFamily.InterNetwork, a.AddressFamily));
            Assert.All(v6, a => Assert.Equal(AddressFamily.InterNetworkV6, a.AddressFamily));
            // Every local address is counted in exactly one of the two families.
            Assert.Equal(NetworkUtils.GetLocalIPAddresses().Count(), v4.Count + v6.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FragmentsComeOutAsOnePacketInEitherOrder(bool reversed)
        {
            // 2000 bytes: the first fragment carries 1480 at offset 0 with more-fragments set, the
            // second 520 at offset 1480, written by Wire.IPv4 as 185 eight-byte units.
            var whole = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
            // Both fragments share id 7, which ties them to one datagram.
            var fragments = new[] { Wire.IPv4(17, 7, true, 0, whole[..1480]), Wire.IPv4(17, 7, false, 1480, whole[1480..]) };
            if (reversed)
            {
                Array.Reverse(fragments);
            }
            var source = new HandedInPackets();
            var received = new List<Packet>();

            using (new PacketObservableProvider(source).GetPacketObservable(IPAddress.Loopback, p => true).Subscribe(received.Add))
            {
                foreach (var fragment in fragments)
                {
                    source.Packets.OnNext(new IPv4Packet(fragment));
                }
                // An unfragmented TCP packet after the pair must come out unchanged and second,
                // with the default destination 10.0.0.2.
                source.Packets.OnNext(new IPv4Packet(Wire.IPv4(6, 8, false, 0, new byte[] { 1, 2, 3 })));
            }

            // Two outputs in all: the fragment pair yields one reassembled packet.
            Assert.Equal(2, received.Count);
            Assert.Equal(whole, received[0].Payload.ToArray());
            Assert.Equal(17, received[0].Protocol);
            Assert.Equal(new byte[] { 1, 2, 3 }, received[1].Payload.ToArray());
            Assert.Equal(IPAddress.Parse("10.0.0.2"), received[1].Destination);
        }
    }
}
