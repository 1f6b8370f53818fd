/*
 * Turns the raw packet stream from an IPacketObservableProvider into a stream of TcpData for one
 * local address. Each call builds its own TcpPacketListener with the given TCP predicate. The
 * returned observable is cold: nothing is read until it is subscribed. Each subscription opens its
 * own packet subscription, which ends when the result is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NetworkTrafficAnalyzer.TCP;

namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// Provide observable tcp data for chosen ip
    /// </summary>
    public class TcpPacketObservableProvider : ITcpPacketObservableProvider
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly IPacketObservableProvider packetProvider;
        private readonly ConcurrentDictionary<string, IObservable<TcpData>> Observables;

        public TcpPacketObservableProvider(IPacketObservableProvider packetProvider) : this(new NullLoggerFactory(), packetProvider)
        {
        }
        public TcpPacketObservableProvider(ILoggerFactory loggerFactory, IPacketObservableProvider packetProvider)
        {
            this.loggerFactory = loggerFactory;
            this.packetProvider = packetProvider;
            this.Observables = new ConcurrentDictionary<string, IObservable<TcpData>>();
        }

        public IObservable<TcpData> GetTcpObservable(IPAddress address, Func<IPv4Packet, bool> ipPredicate, Func<TCPHeader, IPAddress, IPAddress, bool> predicate)
        {
            // The listener is created once per call, so every subscriber to the same returned
            // observable shares this one instance.
            var listener = new TcpPacketListener(loggerFactory, predicate);
            return Observable.Create<TcpData>((observer) =>
            {
                // Each packet is handed to the listener together with this subscriber's observer,
                // and the listener decides what reaches that observer. Only packet values are
                // handled here.
                return packetProvider.GetPacketObservable(address, ipPredicate).Subscribe(packet =>
                {
                    listener.ProcessPacket(packet, observer);
                });
            });
        }
    }
}
