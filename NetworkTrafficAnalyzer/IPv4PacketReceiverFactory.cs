/*
 * Hands out one IPv4PacketReceiver per direction string, made of protocol, source and destination.
 * Receivers not used for more than 15 seconds are evicted. A published Rx timer ticks every 15
 * seconds and emits each access-time entry older than that, and the subscription removes it from
 * both dictionaries. The timer is connected on the first GetPacketReceiver call, under a lock, so
 * Connect runs only once. Dispose marks the factory as disposed and stops the timer.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace NetworkTrafficAnalyzer 
{
  internal class IPv4PacketReceiverFactory : IDisposable
  {
    private ConcurrentDictionary<string, IPv4PacketReceiver> receivers;
    private ConcurrentDictionary<string, DateTime> receiverAccessed;
    private ILoggerFactory _loggerFactory;

    private IConnectableObservable<KeyValuePair<string, DateTime>> TimerObservable;
    private IDisposable timer;
    private IDisposable timerConnect;
    private bool disposed;

    public IPv4PacketReceiverFactory() : this(new NullLoggerFactory())
    {
    }

    private readonly object locker = new object();
    public IPv4PacketReceiverFactory(ILoggerFactory loggerFactory)
    {
      _loggerFactory = loggerFactory;
      receivers = new ConcurrentDictionary<string, IPv4PacketReceiver>();
      receiverAccessed = new ConcurrentDictionary<string, DateTime>();

      TimeSpan expirationTs = TimeSpan.FromSeconds(15);
      // Each tick takes a snapshot of the access times with ToList. Example: an entry last touched
      // 20 seconds ago is emitted and removed, while one touched 10 seconds ago survives until a
      // later tick.
      TimerObservable = Observable.Timer(expirationTs, expirationTs)
        .SelectMany(a => receiverAccessed.ToList())
        .Where(t => DateTime.UtcNow - t.Value > expirationTs)
        .Publish(); //this publishes the items on the same thread

      // Because of Publish, this subscription receives nothing until Connect is called in
      // GetPacketReceiver.
      timer = TimerObservable
        .Subscribe(kvp =>
        {
          receivers.TryRemove(kvp.Key, out _);
          receiverAccessed.TryRemove(kvp.Key, out _);
        });
    }

    private IPv4PacketReceiver GetPacketReceiver(string packetDirection)
    {

      // Any call after Dispose throws.
      if (disposed)
      {
        throw new ObjectDisposedException(nameof(IPv4PacketReceiverFactory));
      }

      lock (locker)
      {
        if (timerConnect == null)
        {
          timerConnect = TimerObservable.Connect();
        }
      }

      // The value argument is evaluated before the lookup, so a receiver object is built on each
      // call and discarded if the key already exists.
      IPv4PacketReceiver receiver = receivers.GetOrAdd(packetDirection, new IPv4PacketReceiver(_loggerFactory.CreateLogger<IPv4PacketReceiver>()));
      // Each lookup refreshes the access time, which keeps an active direction from being evicted.
      receiverAccessed.AddOrUpdate(packetDirection, DateTime.UtcNow, (a, b) => DateTime.UtcNow);
      return receiver;
    }

    public IPv4Datagram ReceivePacket(IPv4Packet packet)
    {
      // Uses the same string format that PacketObservableProvider uses when logging the direction.
      string packetDirection = $"{packet.Protocol}:{new IPAddress(packet.SourceIPAddress)}->{new IPAddress(packet.DestinationIPAddress)}";

      return GetPacketReceiver(packetDirection).ReceivePacket(packet);
    }

    public void Dispose()
    {
      disposed = true;
      timer.Dispose();
      timerConnect?.Dispose();
    }

  }
}
