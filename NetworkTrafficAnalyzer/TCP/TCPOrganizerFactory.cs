/*
 * Creates TCPOrganizer instances, each of which buffers the TCP segments of one direction of a
 * connection and releases them in sequence-number order. Add stores a segment and stamps the time
 * under a lock. GetPackets sorts what is buffered and yields segments that continue from
 * NextSequenceNumber, removing each one it handles. A gap holds later segments back until the gap
 * fills or the buffer holds 20 or more segments. Stale lets the owner evict organizers that are
 * empty and idle.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetworkTrafficAnalyzer.TCP
{
    internal class TCPOrganizerFactory
    {

        private ILoggerFactory _factory;
        public TCPOrganizerFactory(ILoggerFactory factory)
        {
            _factory = factory;
        }
        internal TCPOrganizer GetOrganizer()
        {
            return new TCPOrganizer(_factory.CreateLogger<TCPOrganizer>());
        }

        internal class TCPOrganizer
        {
            private ILogger _logger;
            /// <summary>
            /// Counts gap stops in the final branch; after 100 the blocking segment is dropped and
            /// tracking resets.
            /// </summary>
            private int skippedPacketCount = 0;

            internal List<TCPPacket> Packets { get; } = new List<TCPPacket>();

            // To detect stale organizers
            private DateTime LastReceivedUtc { get; set; }

            /// <summary>
            /// True only when nothing is buffered and no Add came in for over 60 seconds. An
            /// organizer that never got an Add counts as stale, because LastReceivedUtc starts at
            /// DateTime.MinValue.
            /// </summary>
            public bool Stale => Packets.Count == 0 && DateTime.UtcNow - LastReceivedUtc > TimeSpan.FromSeconds(60);

            private object packetSyncObject = new object();

            internal TCPOrganizer(ILogger<TCPOrganizer> logger)
            {
                _logger = logger;
            }

            public void Add(TCPPacket packet)
            {
                lock (packetSyncObject)
                {
                    LastReceivedUtc = DateTime.UtcNow;
                    Packets.Add(packet);
                }
            }

            public IEnumerable<TCPPacket> GetPackets()
            {
                lock (packetSyncObject)
                {
                    // ToList runs the lazy iterator fully inside the lock, because it removes
                    // entries from Packets as it goes.
                    return GetPacketsUnlocked().ToList();
                }
            }
            /// <summary>
            /// Zero means not yet synchronized: the next segment examined sets it. A real sequence
            /// number of zero is also read as unsynchronized.
            /// </summary>
            private uint NextSequenceNumber;
            private IEnumerable<TCPPacket> GetPacketsUnlocked()
            {
                // Enumerates a sorted copy, so removals from Packets do not disturb the loop.
                var packets = Packets.OrderBy(a => a.Header.SequenceNumber).ToList();
                foreach (var packet in packets)
                {
                    bool timedOut = DateTime.UtcNow - LastReceivedUtc > TimeSpan.FromSeconds(10);

                    // Resynchronizes on the lowest buffered segment when unsynchronized, or when
                    // no Add has come in for over 10 seconds and that segment is not the one
                    // expected.
                    if (NextSequenceNumber == 0 || (timedOut && packet == packets[0] && NextSequenceNumber != packet.Header.SequenceNumber) )
                    {
                        NextSequenceNumber = packet.Header.SequenceNumber;
                    }
                    // The first sequence number after this segment. For example, sequence 1000
                    // with 200 bytes gives 1200. The uint addition wraps past uint.MaxValue.
                    uint packetHighPointSequenceNumber = packet.Header.SequenceNumber + (uint)packet.Payload.Length;
                    // A gap before this segment. With 20 or more buffered, expectation jumps to it
                    // and the missing bytes are given up. With fewer, the loop stops and this and
                    // every later segment stay buffered.
                    if (packet.Header.SequenceNumber > NextSequenceNumber)
                    {

                        // This packet is out of order and there are a lot more packets that we've got
                        // Lets just skip to the next packet for now and see what happens...
                        if (packets.Count >= 20)
                        {
                            // If we do this and we've skipped a packet that was needed for the overall message,
                            // we're not going to be able to get the rest of the data for this message out.
                            _logger.LogDebug($"Skipping to packet: expected: {NextSequenceNumber}. Received:{packet.Header.SequenceNumber}");
                            NextSequenceNumber = packet.Header.SequenceNumber;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // A SYN uses one sequence number of its own. For example, a SYN at 500 with no
                    // data sets the next expected number to 501; the SYN itself is dropped, not
                    // yielded.
                    if (packet.Header.SequenceNumber == NextSequenceNumber)
                    {
                        if (packet.Header.Flags.HasFlag(TCPFlags.SYN))
                        {
                            // Ignore SYN packets with data in them... it's fairly unlikely? to happen
                            NextSequenceNumber = packet.Header.SequenceNumber + (uint)packet.Payload.Length + 1;
                            Packets.Remove(packet);
                        }
                        else
                        {
                            NextSequenceNumber = packetHighPointSequenceNumber;
                            Packets.Remove(packet);
                            yield return packet;
                        }
                    }
                    else if (packet.Payload.Length == 0)
                    {
                        // A segment with no data that is not at the expected number, such as a
                        // bare ACK, is yielded without moving the expectation.
                        Packets.Remove(packet);
                        yield return packet;
                    }
                    else if (packet.Header.SequenceNumber < NextSequenceNumber && packetHighPointSequenceNumber <= NextSequenceNumber)
                    {
                        // We've already retrieved this data.
                        _logger.LogDebug($"Already Received Data. Expecting: {NextSequenceNumber}. Received: {packet.Header.SequenceNumber}->{packetHighPointSequenceNumber}");
                        // For example, expecting 1200 and receiving 1000 to 1100 drops the
                        // segment.
                        Packets.Remove(packet);
                    }
                    else if (packet.Header.SequenceNumber < NextSequenceNumber && packetHighPointSequenceNumber > NextSequenceNumber)
                    {
                        // For example, expecting 1200 and receiving 1100 with 200 bytes yields the
                        // whole payload, including the 100 bytes already delivered, and expects
                        // 1300 next.
                        _logger.LogDebug($"Overlapping sequence: Next: {NextSequenceNumber}. Received: {packet.Header.SequenceNumber}->{packet.Payload.Length - 1}");
                        NextSequenceNumber = packetHighPointSequenceNumber;
                        Packets.Remove(packet);
                        yield return packet;
                    }
                    else
                    {
                        if (packet.Header.SequenceNumber > NextSequenceNumber && skippedPacketCount < 100)
                        {
                            skippedPacketCount++;
                            break;
                        }
                        Packets.Remove(packet);
                        skippedPacketCount = 0;
                        _logger.LogDebug($"Expecting: {NextSequenceNumber}. Received: {packet.Header.SequenceNumber}");
                        NextSequenceNumber = 0;
                    }
                }
            }

        }
    }

}
