/*
 * Contract for an observable of TcpData for an address, filtered first by a predicate over IPv4
 * packets and then by one over each TCP header with its source and destination addresses.
 */
using NetworkTrafficAnalyzer.TCP;
using System;
using System.Net;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer
{
    public interface ITcpPacketObservableProvider
    {
        IObservable<TcpData> GetTcpObservable(IPAddress address, 
                                              Func<IPv4Packet, bool> ipPredicate,
                                              Func<TCPHeader, IPAddress, IPAddress, bool> predicate);
    }
}
