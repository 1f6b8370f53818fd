/*
 * Immutable model of an IPv4 header and its payload, built either from individual field values or
 * by parsing raw bytes. The span constructor decodes the fixed 20-byte header and copies the
 * options and payload into new arrays with ToArray. Because they are copies, the packet does not
 * depend on the receive buffer that is reused after parsing.
 */
using System.Net;

namespace NetworkTrafficAnalyzer
{
  public sealed class IPv4Packet
  {
    public byte Version { get; }
    /// <summary>
    /// Measured in bytes, not 32-bit words, because the span constructor multiplies the nibble by
    /// 4.
    /// </summary>
    public byte InternetHeaderLength { get; }
    public byte DifferentiatedServicesField { get; }
    public byte ExplicitCongestionNotification { get; }
    public ushort TotalLength { get; }
    public ushort Identification { get; }

    /// <summary>
    /// Holds the top three bits of header byte 6; the three properties below test those bits.
    /// </summary>
    public byte Flags { get; }
    public bool ReservedFlag1 => ((Flags & 4) > 0);
    public bool DontFragment => ((Flags & 2) > 0);
    public bool MoreFragments => ((Flags & 1) > 0);

    /// <summary>
    /// Measured in bytes: the 13-bit field counts 8-byte units and is multiplied by 8. For example,
    /// a raw value of 185 becomes 1480.
    /// </summary>
    public ushort FragmentOffset { get; }

    public byte TimeToLive { get; }
    public byte Protocol { get; }
    public ushort HeaderChecksum { get; }
    /// <summary>
    /// Unlike the 16-bit fields, the two addresses are not passed through NetworkToHostOrder.
    /// Callers pass them directly to new IPAddress(...).
    /// </summary>
    public uint SourceIPAddress { get; }
    public uint DestinationIPAddress { get; }
    public byte[] Options { get; }
    public byte[] Payload { get; }

    public IPv4Packet(byte version, byte ihl, byte dsf, byte ecn, ushort length, ushort id, byte flags, ushort fragmentOffset, byte ttl, byte protocol, ushort headerChecksum, uint sourceIP, uint destinationIp, byte[] options, byte[] payload)
    {
      Version = version;
      InternetHeaderLength = ihl;
      DifferentiatedServicesField = dsf;
      ExplicitCongestionNotification = ecn;
      TotalLength = length;
      Identification = id;
      Flags = flags;
      FragmentOffset = fragmentOffset;
      TimeToLive = ttl;
      Protocol = protocol;
      HeaderChecksum = headerChecksum;
      SourceIPAddress = sourceIP;
      DestinationIPAddress = destinationIp;
      Options = options;
      Payload = payload;
    }

    public IPv4Packet(System.ReadOnlySpan<byte> packet)
    {
      byte firstByte = packet[0];
      Version = (byte)(firstByte >> 4);
      // The first byte holds the version in its high nibble and the header length in 32-bit words
      // in its low nibble. For example, 0x45 gives version 4 and a header length of 20 bytes.
      InternetHeaderLength = (byte)((firstByte & 0xF) * 4);
      byte secondByte = packet[1];
      // The top six bits of the second byte are the differentiated services field, and the low two
      // bits are the congestion notification.
      DifferentiatedServicesField = (byte)((secondByte & 0b1111_1100) >> 2);
      ExplicitCongestionNotification = (byte)(secondByte & 0b11);
      TotalLength = (ushort)IPAddress.NetworkToHostOrder(SpanReaderUtils.NonPortableCastAsInt16(packet, 2));
      Identification = (ushort)IPAddress.NetworkToHostOrder(SpanReaderUtils.NonPortableCastAsInt16(packet, 4));

      ushort flagsOffset = SpanReaderUtils.NonPortableCastAsUInt16(packet, 6);
      Flags = (byte)(packet[6] >> 5);
      // The flag bits are masked off the 16-bit word before the offset is scaled to bytes.
      FragmentOffset = (ushort)((IPAddress.NetworkToHostOrder((short)flagsOffset) & 0x1FFF) * 8);
      TimeToLive = packet[8];
      Protocol = packet[9];
      HeaderChecksum = (ushort)IPAddress.NetworkToHostOrder(SpanReaderUtils.NonPortableCastAsInt16(packet, 10));
      SourceIPAddress = (uint)SpanReaderUtils.NonPortableCastAsInt32(packet, 12);
      DestinationIPAddress = (uint)SpanReaderUtils.NonPortableCastAsInt32(packet, 16);
      // Options are copied only when the header is longer than 20 bytes and the length check
      // passes. Otherwise Options is an empty array, never null.
      if (InternetHeaderLength > 20 && packet.Length >= 20 + InternetHeaderLength)
      {
        Options = packet.Slice(20, InternetHeaderLength - 20).ToArray();
      }
      else
      {
        Options = new byte[0];
      }

      // The payload is every byte after the header, which includes any bytes past TotalLength. It
      // is an empty array when nothing follows the header.
      if (packet.Length > InternetHeaderLength)
      {
        Payload = packet.Slice(InternetHeaderLength).ToArray();
      }
      else
      {
        Payload = new byte[0];
      }
    }
  }
}
