/*
 * Checks how game bytes become FFXIVMessage values. The first test casts raw buffers straight to a
 * message and expects length, type and timestamp to be read from fixed offsets, with the whole
 * buffer kept as the payload. The second pushes a TCP byte stream through a Subject into
 * FFXIVBundleDecoder, cut at an arbitrary point. It expects every segment of a plain bundle and a
 * zlib bundle to come out in order, each tagged with the connection and direction it arrived on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using FFXIVNetworkTrafficAnalyzer;
using FFXIVNetworkTrafficAnalyzer.Models;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class FFXIVNetworkLibraryTests
    {
        [Fact]
        public void ASegmentAndAKeepAliveAreReadWithTheirWholeBytesAsPayload()
        {
            var segment = Wire.Segment(101, 1111, 1, 2, 3);
            var keepAlive = new byte[24];
            // For this 24-byte buffer the test expects type 8 to be read from offset 14 and the
            // timestamp from 20, while a Wire.Segment carries them at 18 and 24.
            BitConverter.TryWriteBytes(keepAlive.AsSpan(0), 24);
            BitConverter.TryWriteBytes(keepAlive.AsSpan(14), (short)8);
            BitConverter.TryWriteBytes(keepAlive.AsSpan(20), 2222);

            var message = (FFXIVMessage)segment;
            var keptAlive = (FFXIVMessage)keepAlive;

            // 35 is the 32-byte segment header plus the three data bytes.
            Assert.Equal((35, 101, 1111), (message.Length, message.MessageType, message.Timestamp));
            Assert.Equal(segment, message.Payload.ToArray());
            Assert.Equal((24, 8, 2222), (keptAlive.Length, keptAlive.MessageType, keptAlive.Timestamp));
            Assert.Equal(keepAlive, keptAlive.Payload.ToArray());
        }

        [Fact]
        public void SplitAndCompressedBundlesComeOutAsMessagesOnTheirConnection()
        {
            var connection = new TcpConnectionDescription(42, "ffxiv", IPAddress.Loopback, 50000, IPAddress.Loopback, 55000);
            var segments = new[] { Wire.Segment(101, 1111, 1, 2, 3), Wire.Segment(102, 2222, 4), Wire.Segment(103, 3333) };
            // Three leading bytes that belong to no bundle, then an uncompressed bundle with one
            // segment and a zlib bundle with two; only three messages are expected, so the leading
            // bytes yield nothing.
            var stream = new byte[] { 9, 9, 9 }.Concat(Wire.Bundle(false, segments[0])).Concat(Wire.Bundle(true, segments[1], segments[2])).ToArray();
            var source = new Subject<ProcessTcpMessage<TcpData>>();
            var messages = new List<ProcessTcpMessage<FFXIVMessage>>();

            using (new FFXIVBundleDecoder().Decode(source).Subscribe(messages.Add))
            {
                // Cutting at 30 lands inside the first bundle's 40-byte header (3 stray bytes plus
                // 27 header bytes), so the decoder has to keep partial bytes between OnNext calls.
                foreach (var piece in new[] { stream[..30], stream[30..] })
                {
                    // Source and destination are the connection's remote and local ends, data
                    // flowing from port 55000 to 50000.
                    source.OnNext(new ProcessTcpMessage<TcpData>(connection, MessageDirection.Incoming, new TcpData(IPAddress.Loopback, 55000, IPAddress.Loopback, 50000, piece)));
                }
            }

            Assert.Equal(new[] { 101, 102, 103 }, messages.Select(m => m.Message.MessageType));
            Assert.Equal(new[] { 1111, 2222, 3333 }, messages.Select(m => m.Message.Timestamp));
            Assert.Equal(segments, messages.Select(m => m.Message.Payload.ToArray()));
            // Same, not just Equal: the description object handed in is the one passed out.
            Assert.All(messages, m => Assert.Same(connection, m.ConnectionDescription));
            Assert.All(messages, m => Assert.Equal(MessageDirection.Incoming, m.Direction));
        }
    }
}
