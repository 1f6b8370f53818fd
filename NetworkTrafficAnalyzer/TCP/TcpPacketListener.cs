/*
 * Turns IP packets into ordered TCP payloads. ProcessPacket drops packets that are not TCP or that
 * the predicate rejects, and parses the header. It feeds the data to a TCPOrganizer kept per
 * direction-specific endpoint key, then emits every non-empty segment the organizer releases in
 * order. A timer evicts organizers that report themselves stale.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer.TCP
{
    public class TcpPacketListener
    {
        private readonly System.Func<TCPHeader, IPAddress, IPAddress, bool> TcpPredicate;
        /// <summary>
        /// Keeps the eviction timer's subscription alive for the life of the listener.
        /// </summary>
        private readonly IDisposable timer;

        // This is why this is an instance class and not a static method...
        private ConcurrentDictionary<string, TCPOrganizerFactory.TCPOrganizer> Received { get; }

        public TcpPacketListener(ILoggerFactory loggerFactory, System.Func<TCPHeader, IPAddress, IPAddress, bool> predicate) :
            this(new TCPOrganizerFactory(loggerFactory), loggerFactory.CreateLogger<TcpPacketListener>(), predicate)
        {

        }


        internal TcpPacketListener(TCPOrganizerFactory organizerFactory, ILogger<TcpPacketListener> logger,
            System.Func<TCPHeader, IPAddress, IPAddress, bool> tcpPredicate)
        {
            TcpPredicate = tcpPredicate;
            _organizerFactory = organizerFactory;
            _logger = logger;
            Received = new ConcurrentDictionary<string, TCPOrganizerFactory.TCPOrganizer>();

            TimeSpan interval = TimeSpan.FromSeconds(100);
            // The first check runs after 100 seconds and then every 100 seconds. Received.ToList
            // takes a snapshot, so removing entries while checking is fine.
            timer = Observable.Timer(interval, interval)
                              .SelectMany(t => Received.ToList())
                              .Where(t => t.Value.Stale)
                              .Subscribe(a => RemoveReceiver(a.Key));
        }

        /// <summary>
        /// Removes the entry only when stale is true.
        /// </summary>
        private void RemoveReceiver(string key, bool stale = true)
        {
            if (stale)
            {
                Received.TryRemove(key, out _);
            }
        }

        private ILogger _logger;
        private TCPOrganizerFactory _organizerFactory;


        public void ProcessPacket(Packet p, IObserver<TcpData> observer)
        {
            // Compares the IP protocol field with the TCP protocol number.
            if (p.Protocol != (byte)ProtocolType.Tcp)
                return;

            // The copied array holds the TCP header followed by its data; both the parse and the
            // data copy read it.
            byte[] headerData = p.Payload.ToBuilder().ToArray();
            TCPHeader tcpHeader = new TCPHeader(headerData);
            // A null predicate accepts every TCP packet.
            if(TcpPredicate != null && !TcpPredicate(tcpHeader, p.Source, p.Destination) )
                return;

            // Data size is the payload length minus the header length. For example, a 60-byte
            // payload with a 20-byte header gives 40 bytes. A negative size or one past the copied
            // array drops the packet.
            int messageSize = p.Payload.Length - tcpHeader.HeaderLength;
            if (messageSize < 0 || tcpHeader.HeaderLength + messageSize > headerData.Length)
                return;

            string key = $"{p.Source}:{tcpHeader.SourcePort}->{p.Destination}:{tcpHeader.DestinationPort}";

            // The value overload builds a new organizer on every call, even when the key already
            // exists; the extra one is discarded.
            TCPOrganizerFactory.TCPOrganizer organizer = Received.GetOrAdd(key, _organizerFactory.GetOrganizer());

            byte[] packetData = new byte[messageSize];
            Array.Copy(headerData, tcpHeader.HeaderLength, packetData, 0, messageSize);
            if (organizer == null)
                return;

            organizer.Add(new TCPPacket(tcpHeader, packetData));
            // One packet can release several segments at once when it fills a gap.
            foreach (var cachedMessage in organizer.GetPackets().ToList())
            {
                // Addresses come from the current packet and ports from the cached header; the key
                // fixes both, so they describe the same endpoints.
                TcpData d = new TcpData(p.Source, cachedMessage.Header.SourcePort, p.Destination, cachedMessage.Header.DestinationPort, cachedMessage.Payload);

                if (cachedMessage.Header.Flags.HasFlag(TCPFlags.FIN))
                {
                    // The closing segment may still carry the last data.
                    if (cachedMessage.Payload.Length != 0)
                        observer.OnNext(d);
                    RemoveReceiver(key, false);
                    // Logged at information level, while ordinary data below is logged at debug.
                    _logger.LogInformation(LoggingEvents.TcpPacketReceived, "Connection Closed: " + d.ConnectionDescription());
                }
                else if (cachedMessage.Payload.Length != 0)
                {
                    _logger.LogDebug(LoggingEvents.TcpPacketReceived, d.ToString());
                    // Segments without data, such as bare ACKs released by the organizer, are
                    // never forwarded.
                    observer.OnNext(d);
                }
            }
        }
    }
}
