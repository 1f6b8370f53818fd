using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using NetworkTrafficAnalyzer;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class PacketCaptureTests
    {
        private class HandedInPackets : IIPv4PacketObservableProvider
        {
            public Subject<IPv4Packet> Packets { get; } = new Subject<IPv4Packet>();
            public IObservable<IPv4Packet> GetObservable(IPAddress address) => Packets;
            public IObservable<IPv4Packet> GetObservable(IPAddress address, Func<IPv4Packet, bool> predicate) => Packets.Where(predicate);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FragmentsComeOutAsOnePacketInEitherOrder(bool reversed)
        {
            var whole = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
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
                source.Packets.OnNext(new IPv4Packet(Wire.IPv4(6, 8, false, 0, new byte[] { 1, 2, 3 })));
            }

            Assert.Equal(2, received.Count);
            Assert.Equal(whole, received[0].Payload.ToArray());
            Assert.Equal(17, received[0].Protocol);
            Assert.Equal(new byte[] { 1, 2, 3 }, received[1].Payload.ToArray());
            Assert.Equal(IPAddress.Parse("10.0.0.2"), received[1].Destination);
        }
    }
}
