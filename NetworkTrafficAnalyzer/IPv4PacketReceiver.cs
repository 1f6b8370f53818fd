/*
 * Collects the fragments of one flow into IPv4Datagram instances keyed by their Identification
 * field. It returns the datagram once all its fragments have arrived, and null before that. Each
 * call starts a 30-second timer, and when it fires, the datagram stored under that key is dropped
 * if it is still incomplete.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;

namespace NetworkTrafficAnalyzer
{
  internal class IPv4PacketReceiver
  {
    private DateTime LastActivity { get;  set; }
    private ConcurrentDictionary<int, IPv4Datagram> Packets;
    private ILogger _logger;

    public IPv4PacketReceiver(ILogger<IPv4PacketReceiver> logger)
    {
      _logger = logger;
      Packets = new ConcurrentDictionary<int, IPv4Datagram>();
    }

    public IPv4Datagram ReceivePacket(IPv4Packet packet)
    {
      LastActivity = DateTime.UtcNow;

      // The key is only the 16-bit Identification. The factory keeps flows apart by giving each
      // protocol, source and destination its own receiver.
      int key = packet.Identification;

      // Each call creates its own token source. The GetOrAdd factory runs only when a key is
      // added, so the datagram's Expired flag follows the timer of the call that added it. Timers
      // from later calls can still remove the entry.
      CancellationTokenSource cts = new CancellationTokenSource();
      CancellationTokenRegistration registration = cts.Token.Register(() =>
      {
        if (Packets.TryGetValue(key, out var ipv4Datagram) && !ipv4Datagram.IsComplete())
        {
          Packets.TryRemove(key, out _);
        }
      });

      cts.CancelAfter(TimeSpan.FromSeconds(30));
      
      IPv4Datagram datagram = Packets.GetOrAdd(key, k => new IPv4Datagram(packet.Protocol, new IPAddress(packet.SourceIPAddress), new IPAddress(packet.DestinationIPAddress), cts.Token));  
      datagram.AddFragment(packet);

      // A complete datagram is removed from the map and this call's timer is released. An
      // unfragmented packet completes on its first call.
      if(datagram.IsComplete())
      {
        Packets.TryRemove(key, out _);
        registration.Dispose();
        cts.Dispose();

        return datagram;
      }

      return null;
    }


  }
}
