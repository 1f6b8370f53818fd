/*
 * Contract for getting an observable of Packet values for an address, with an overload whose
 * predicate tests each IPv4 packet.
 */
using System;
using System.Net;

namespace NetworkTrafficAnalyzer
{
    public interface IPacketObservableProvider
    {
        IObservable<Packet> GetPacketObservable(IPAddress address );

        IObservable<Packet> GetPacketObservable(IPAddress address,
                                                Func<IPv4Packet, bool> predicate);
    }
}
