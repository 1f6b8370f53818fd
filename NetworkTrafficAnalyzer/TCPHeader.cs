/*
 * Parses the fixed 20-byte TCP header and any options from the start of a byte span, converting
 * each multi-byte field from network order to host order. All values are read once in the
 * constructor and exposed read-only. The byte-array constructor only wraps the array in a span.
 */
using System;
using System.Net;

namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// Cref: https://tools.ietf.org/html/rfc793
    /// </summary>
	public sealed class TCPHeader
	{
        public UInt16 SourcePort { get; }
        public UInt16 DestinationPort { get; }
        public UInt32 SequenceNumber { get; }
        public UInt32 AcknowledgmentNumber { get; }
        public Byte HeaderLength { get; }
        public Byte Reserved { get; }
        public TCPFlags Flags { get; }
        public UInt16 WindowSize { get; }
        public UInt16 TCPChecksum { get; }
        public UInt16 UrgentPointer { get; }
        public Byte[] Options { get; }

        /// <summary>
        /// A span shorter than 20 bytes makes one of the fixed-field reads throw.
        /// </summary>
        internal TCPHeader(ReadOnlySpan<byte> packet)
        {
            //first 20bytes are fixed tcp header
            this.SourcePort = (UInt16)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt16(0));

            this.DestinationPort = (UInt16)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt16(2));

            // The swapped signed value is cast to UInt32 with its bits unchanged, so sequence
            // numbers above 2^31 still come out right.
            this.SequenceNumber = (UInt32)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt32(4));

            this.AcknowledgmentNumber = (UInt32)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt32(8));

            Byte orByte = packet[12];
            // The top four bits count 32-bit words. Example: byte 0x50 gives 5 * 4 = 20 bytes,
            // meaning no options.
            this.HeaderLength = (Byte)((orByte >> 4) * 4);
            // These are the low four bits of byte 12.
            this.Reserved = (Byte)(orByte & 0xf);

            this.Flags = (TCPFlags)packet[13];

            this.WindowSize = (UInt16)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt16(14));

            this.TCPChecksum = (UInt16)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt16(16));

            this.UrgentPointer = (UInt16)IPAddress.NetworkToHostOrder(packet.NonPortableCastAsInt16(18));

            //options are variable-length
            if (this.HeaderLength > 20)
            {
                int optionLength = this.HeaderLength - 20;
                // When the stated length runs past the span, the options are cut at the span's
                // end. Example: HeaderLength 32 with a 28-byte span copies 8 bytes instead of 12.
                if (this.HeaderLength > packet.Length)
                    optionLength = packet.Length - 20;
                Options = packet.Slice(20, optionLength).ToArray();

            }
            else
            {
                Options = new Byte[0];
            }
        }

        public TCPHeader(byte[] packet) : this(new ReadOnlySpan<Byte>(packet))
        {
        }
    }
}
