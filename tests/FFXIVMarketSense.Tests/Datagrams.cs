using System;
using System.Buffers.Binary;
using System.Net;

namespace FFXIVMarketSense.Tests
{
    /// <summary>
    /// Builds IPv4 datagrams (20-byte header, no options) and TCP segments as they travel.
    /// </summary>
    internal static class Datagrams
    {
        public static byte[] IPv4(byte protocol, ushort id, bool moreFragments, int offset, byte[] payload, string source = "10.0.0.1", string destination = "10.0.0.2")
        {
            var bytes = new byte[20 + payload.Length];
            bytes[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)bytes.Length);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), id);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), (ushort)((moreFragments ? 0x2000 : 0) | offset / 8));
            bytes[8] = 64;
            bytes[9] = protocol;
            IPAddress.Parse(source).GetAddressBytes().CopyTo(bytes, 12);
            IPAddress.Parse(destination).GetAddressBytes().CopyTo(bytes, 16);
            payload.CopyTo(bytes, 20);
            return bytes;
        }
    }
}
