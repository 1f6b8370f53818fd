/*
 * Get-only record of TCP payload bytes with the endpoints they travelled between. Two formatters
 * render them as "source:port -> destination:port", and ToString adds the byte count.
 */
using System.Net;

namespace NetworkTrafficAnalyzer.TCP
{
    public class TcpData
    {
        public IPAddress SourceIP { get; }
        public int SourcePort { get; }
        public IPAddress DestinationIP { get; }
        public int DestinationPort { get; }
        public byte[] Payload { get; }

        public TcpData(IPAddress sourceIP, int sourcePort, IPAddress destinationIP, int destinationPort, byte[] payload)
        {
            SourceIP = sourceIP;
            SourcePort = sourcePort;
            DestinationIP = destinationIP;
            DestinationPort = destinationPort;
            Payload = payload;
        }

        public string ConnectionDescription()
        {
            return $"{SourceIP}:{SourcePort} -> {DestinationIP}:{DestinationPort}";
        }
        public override string ToString()
        {
            // Reads Payload.Length, so a null payload throws here.
            return $"{SourceIP}:{SourcePort} -> {DestinationIP}:{DestinationPort} Bytes received: {Payload.Length}";
        }
    }
}
