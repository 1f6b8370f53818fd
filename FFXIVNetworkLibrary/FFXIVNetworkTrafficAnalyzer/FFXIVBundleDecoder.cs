using FFXIVNetworkTrafficAnalyzer.Models;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Runtime.InteropServices;

namespace FFXIVNetworkTrafficAnalyzer
{
    /// <summary>
    /// Cuts a game connection's TCP data into the server's bundles and each bundle into its
    /// FFXIVMessages. A bundle is a 40-byte header (magic, timestamp, whole length at 24, segment
    /// count at 30, compression at 33) and a body of length-prefixed segments, zlib-compressed
    /// when the compression byte is 1. Little-endian throughout.
    /// </summary>
    public class FFXIVBundleDecoder
    {
        private const int BundleHeaderLength = 40;
        private static readonly byte[] Magic = { 0x52, 0x52, 0xA0, 0x41, 0xFF, 0x5D, 0x46, 0xE2, 0x7F, 0x2A, 0x64, 0x4D, 0x7B, 0x99, 0xC4, 0x75 };
        private static readonly byte[] ZeroMagic = new byte[16];

        /// <summary>
        /// Each connection and direction keeps its unfinished bytes until the rest of its bundle
        /// arrives, so one TcpData may hold part of a bundle or several bundles.
        /// </summary>
        public IObservable<ProcessTcpMessage<FFXIVMessage>> Decode(IObservable<ProcessTcpMessage<TcpData>> tcpData)
        {
            return Observable.Create<ProcessTcpMessage<FFXIVMessage>>(observer =>
            {
                var pending = new Dictionary<(TcpConnectionDescription, MessageDirection), List<byte>>();
                return tcpData.Subscribe(data =>
                {
                    var key = (data.ConnectionDescription, data.Direction);
                    if (!pending.TryGetValue(key, out var buffer))
                    {
                        pending[key] = buffer = new List<byte>();
                    }
                    buffer.AddRange(data.Message.Payload);

                    foreach (var message in TakeMessages(buffer))
                    {
                        observer.OnNext(new ProcessTcpMessage<FFXIVMessage>(data.ConnectionDescription, data.Direction, message));
                    }
                }, observer.OnError, observer.OnCompleted);
            });
        }

        /// <summary>
        /// Takes every whole bundle off the front of the buffer. Bytes before a magic value are
        /// skipped, since capture can start in the middle of a connection.
        /// </summary>
        private static List<FFXIVMessage> TakeMessages(List<byte> buffer)
        {
            var messages = new List<FFXIVMessage>();
            while (true)
            {
                buffer.RemoveRange(0, FindMagic(buffer));
                if (buffer.Count < BundleHeaderLength)
                {
                    return messages;
                }

                var header = buffer.GetRange(0, BundleHeaderLength).ToArray();
                int length = BitConverter.ToInt32(header, 24);
                if (length < BundleHeaderLength)
                {
                    // Not a bundle after all: look for the next magic.
                    buffer.RemoveAt(0);
                    continue;
                }
                if (buffer.Count < length)
                {
                    return messages;
                }

                var body = buffer.GetRange(BundleHeaderLength, length - BundleHeaderLength).ToArray();
                buffer.RemoveRange(0, length);
                try
                {
                    messages.AddRange(ReadSegments(header[33] == 1 ? Inflate(body) : body, BitConverter.ToUInt16(header, 30)));
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidDataException)
                {
                    // A damaged bundle is dropped; the next one starts right after it.
                }
            }
        }

        private static List<FFXIVMessage> ReadSegments(byte[] body, int count)
        {
            var messages = new List<FFXIVMessage>();
            for (int i = 0, offset = 0; i < count && offset + sizeof(int) <= body.Length; i++)
            {
                int segmentLength = BitConverter.ToInt32(body, offset);
                if (segmentLength <= 0 || offset + segmentLength > body.Length)
                {
                    break;
                }
                messages.Add((FFXIVMessage)body[offset..(offset + segmentLength)]);
                offset += segmentLength;
            }
            return messages;
        }

        private static byte[] Inflate(byte[] body)
        {
            using var zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress);
            using var inflated = new MemoryStream();
            zlib.CopyTo(inflated);
            return inflated.ToArray();
        }

        /// <summary>
        /// The index of the first magic value (or 16 zero bytes, which some connections send
        /// instead); without one, all but the last 15 bytes, which may begin a magic.
        /// </summary>
        private static int FindMagic(List<byte> buffer)
        {
            var bytes = CollectionsMarshal.AsSpan(buffer);
            for (int i = 0; i + Magic.Length <= bytes.Length; i++)
            {
                var candidate = bytes.Slice(i, Magic.Length);
                if (candidate.SequenceEqual(Magic) || candidate.SequenceEqual(ZeroMagic))
                {
                    return i;
                }
            }
            return Math.Max(0, buffer.Count - (Magic.Length - 1));
        }
    }
}
