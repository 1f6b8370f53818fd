/*
 * Lays out bytes by hand so the parser tests get known input. IPv4 and Tcp write their fields
 * big-endian, as on the network. Segment and Bundle use BitConverter, so their fields take the
 * machine's byte order. A bundle's body is its segments placed back to back, compressed only when
 * asked.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using NetworkTrafficAnalyzer;

namespace FFXIVMarketSense.Tests
{
    /// <summary>
    /// Builds bytes as they travel: IPv4 datagrams (20-byte header, no options), TCP segments
    /// (20-byte header), the game's segments and its bundles (40-byte header and a body of
    /// segments, zlib-compressed or not).
    /// </summary>
    internal static class Wire
    {
        public static byte[] IPv4(byte protocol, ushort id, bool moreFragments, int offset, byte[] payload, string source = "10.0.0.1", string destination = "10.0.0.2")
        {
            var bytes = new byte[20 + payload.Length];
            // 0x45: version 4 and a 5-word (20-byte) header.
            bytes[0] = 0x45;
            // Total length counts header and payload.
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), (ushort)bytes.Length);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), id);
            // Flags and fragment offset share 16 bits: 0x2000 is more-fragments and the offset
            // counts 8-byte units, so it must be a multiple of 8; 1480 is written as 185.
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), (ushort)((moreFragments ? 0x2000 : 0) | offset / 8));
            // Time to live; the checksum at 10 stays zero.
            bytes[8] = 64;
            bytes[9] = protocol;
            IPAddress.Parse(source).GetAddressBytes().CopyTo(bytes, 12);
            IPAddress.Parse(destination).GetAddressBytes().CopyTo(bytes, 16);
            payload.CopyTo(bytes, 20);
            return bytes;
        }
    
        public static byte[] Tcp(ushort source, ushort destination, uint sequence, TCPFlags flags, params byte[] data)
        {
            var bytes = new byte[20 + data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(0), source);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), destination);
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4), sequence);
            // 0x50: data offset of 5 words (20 bytes), no options; acknowledgement, window and
            // checksum stay zero.
            bytes[12] = 0x50;
            bytes[13] = (byte)flags;
            data.CopyTo(bytes, 20);
            return bytes;
        }

        /// <summary>
        /// Copied to the start of every bundle header.
        /// </summary>
        public static readonly byte[] Magic = { 0x52, 0x52, 0xA0, 0x41, 0xFF, 0x5D, 0x46, 0xE2, 0x7F, 0x2A, 0x64, 0x4D, 0x7B, 0x99, 0xC4, 0x75 };

        /// <summary>A segment with its length at 0, type at 18, timestamp at 24 and the data from 32.</summary>
        public static byte[] Segment(short type, int timestamp, params byte[] data)
        {
            var bytes = new byte[32 + data.Length];
            // The length covers the whole segment, header included: 35 for three data bytes.
            BitConverter.TryWriteBytes(bytes.AsSpan(0), bytes.Length);
            BitConverter.TryWriteBytes(bytes.AsSpan(18), type);
            BitConverter.TryWriteBytes(bytes.AsSpan(24), timestamp);
            data.CopyTo(bytes, 32);
            return bytes;
        }

        public static byte[] Bundle(bool zlib, params byte[][] segments)
        {
            var body = segments.SelectMany(s => s).ToArray();
            if (zlib)
            {
                var compressed = new MemoryStream();
                // The ZLibStream must be disposed before ToArray so its final block is flushed
                // into compressed.
                using (var stream = new ZLibStream(compressed, CompressionLevel.Optimal))
                {
                    stream.Write(body);
                }
                body = compressed.ToArray();
            }
            var bytes = new byte[40 + body.Length];
            Magic.CopyTo(bytes, 0);
            // The bundle length at 24 counts the 40-byte header and the body, compressed or not.
            BitConverter.TryWriteBytes(bytes.AsSpan(24), bytes.Length);
            // The segment count goes at 30 and the compression flag at 33, 1 for zlib.
            BitConverter.TryWriteBytes(bytes.AsSpan(30), (ushort)segments.Length);
            bytes[33] = (byte)(zlib ? 1 : 0);
            body.CopyTo(bytes, 40);
            return bytes;
        }
    }
}
