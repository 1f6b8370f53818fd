/*
 * Contract for getting an observable of IPv4 packets for one address, either every packet or only
 * those a given predicate accepts.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer
{
    public interface IIPv4PacketObservableProvider
    {
        IObservable<IPv4Packet> GetObservable(IPAddress address);

        IObservable<IPv4Packet> GetObservable(IPAddress address, 
                                              Func<IPv4Packet, bool> predicate);
    }
}
