using System.Collections.Immutable;
using System.Net;

namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// One captured IP datagram: both addresses, the IP protocol number and the payload bytes.
    /// </summary>
    public sealed class Packet
    {
        /// <summary>
        /// Source IP where data has been sended
        /// </summary>
        public IPAddress Source { get; }
        public IPAddress Destination { get; }

        /// <summary>
        /// Protocol number that represent the particular ip protocol that has been use
        /// ex: tcp or udp
        /// </summary>
        public int Protocol { get; }

        public ImmutableArray<byte> Payload { get; }

        public Packet(IPAddress sourceIP, IPAddress destinationIP, int protocol, ImmutableArray<byte> payload)
        {
            Source = sourceIP;
            Destination = destinationIP;
            Protocol = protocol;
            Payload = payload;
        }
        /// <summary>
        /// The byte[] is copied into an immutable array, so later writes to the caller's buffer
        /// never reach Payload.
        /// </summary>
        public Packet(IPAddress sourceIP, IPAddress destinationIP, int protocol, byte[] payload) : this(sourceIP, destinationIP, protocol, ImmutableArray.ToImmutableArray(payload))
        {
        }
    }
}
