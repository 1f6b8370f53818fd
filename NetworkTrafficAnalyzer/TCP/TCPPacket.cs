/*
 * Holds one TCP segment: its parsed header and its payload bytes.
 */
namespace NetworkTrafficAnalyzer.TCP
{
    public class TCPPacket
    {
        public byte[] Payload;
        public TCPHeader Header { get; }

        public TCPPacket(TCPHeader header, byte[] payload)
        {
            Header = header;
            Payload = payload;
        }
    }
}
