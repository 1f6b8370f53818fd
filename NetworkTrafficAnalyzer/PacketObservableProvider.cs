/*
 * Turns the raw IPv4 packet stream for an address into a stream of reassembled Packet objects.
 * Each subscription creates its own IPv4PacketReceiverFactory, subscribes to the shared stream
 * from the underlying provider, and passes every packet to OnNext. Fragments are logged at debug
 * level. A complete datagram is emitted as a Packet holding source, destination, protocol and the
 * reassembled payload. Processing errors are logged and rethrown.
 */
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Net;
using System.Reactive.Linq;
using Microsoft.Extensions.Logging;

namespace NetworkTrafficAnalyzer
{
  public class PacketObservableProvider : IPacketObservableProvider
  {
    private readonly IIPv4PacketObservableProvider provider;

    private readonly ILogger _logger;

    private readonly ILoggerFactory _loggerFactory;

    public PacketObservableProvider(IIPv4PacketObservableProvider provider) : this(provider, new NullLoggerFactory())
    {
    }

    public PacketObservableProvider(IIPv4PacketObservableProvider provider, ILoggerFactory loggerFactory)
    {
      this.provider = provider;
      _loggerFactory = loggerFactory;
      _logger = loggerFactory.CreateLogger<PacketObservableProvider>();
    }

    public IObservable<Packet> GetPacketObservable(IPAddress address)
    {
      return Observable.Create<Packet>(observer =>
        {
          // Created per subscriber, so two subscribers reassemble the same fragments
          // independently.
          IPv4PacketReceiverFactory packetReceiverFactory = new IPv4PacketReceiverFactory(_loggerFactory);
          IObservable<IPv4Packet> obs = provider.GetObservable(address);
          // Disposing the returned subscription releases this subscriber's share of the underlying
          // reference-counted socket stream.
          return obs.Subscribe(packet => OnNext(packetReceiverFactory, packet, observer));
        });
    }

    public IObservable<Packet> GetPacketObservable(IPAddress address, Func<IPv4Packet, bool> predicate)
    {
      return Observable.Create<Packet>(observer =>
      {
        IPv4PacketReceiverFactory packetReceiverFactory = new IPv4PacketReceiverFactory(_loggerFactory);
        // The predicate sees individual fragments, not reassembled datagrams, so it decides which
        // fragments reach reassembly.
        IObservable<IPv4Packet> obs = provider.GetObservable(address, predicate);
        return obs.Subscribe(packet => OnNext(packetReceiverFactory, packet, observer));
      });
    }

    // ReSharper disable RedundantCast


    private void OnNext(IPv4PacketReceiverFactory packetReceiverFactory, IPv4Packet packet, IObserver<Packet> packetObserver)
    {
      try
      {
        string direction = $"{packet.Protocol}:{new IPAddress(packet.SourceIPAddress)}->{new IPAddress(packet.DestinationIPAddress)}";
        IPv4Datagram datagram = packetReceiverFactory.ReceivePacket(packet);
        // A null result means the datagram is still waiting for more fragments.
        if (datagram == null)
        {
          _logger.LogDebug($"Packet Fragment Received: {direction}: {packet.Payload.Length}");
        }
        else
        {
          if (datagram.IsComplete())
          {
            _logger.LogDebug(LoggingEvents.PacketReceived, $"Packet Received: {direction}; Bytes received: {datagram.GetCompletedPacket().Length}");
            // The protocol is taken from the fragment that completed the datagram.
            NotifyObservers(packetObserver, datagram, packet.Protocol);
          }
        }
      }
#pragma warning disable CA1031 // Do not catch general exception types
      catch (Exception ex)
#pragma warning restore CA1031 // Do not catch general exception types
      {
        _logger.LogError(ex, "Error processing packet");
        // The exception is rethrown after logging, so the code that called this OnNext handler
        // sees the failure.
        throw;
      }
    }

    private void NotifyObservers(IObserver<Packet> observer, IPv4Datagram datagram, byte protocol)
    {
      // The payload is the reassembled buffer, which holds no IP header.
      Packet completedPacket = new Packet(datagram.SourceIP, datagram.DestinationIP, protocol, datagram.GetCompletedPacket());
      observer.OnNext(completedPacket);
    }

    // ReSharper restore RedundantCast
  }
}
