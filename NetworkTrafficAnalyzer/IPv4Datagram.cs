/*
 * Reassembles the payload of one IPv4 datagram by copying each fragment's payload into a buffer at
 * its fragment offset, while a list of holes tracks the ranges still missing. The datagram starts
 * with one hole covering the initial 4096-byte buffer. AddFragment serializes callers with a lock
 * and then delegates to WrappedAddFragment. If the cancellation token fires while holes remain,
 * Expired is set. Once the holes are gone, the registration is disposed. GetCompletedPacket
 * returns the buffer field itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace NetworkTrafficAnalyzer
{
  /// <summary>
  /// Assembles an IPv4 packet (header + payload) from multiple IP packets. See https://tools.ietf.org/html/rfc791
  /// </summary>
  internal class IPv4Datagram
  {
    public bool Expired { get; private set; } = false;

    public int Protocol { get; }
    public IPAddress SourceIP { get; }
    public IPAddress DestinationIP { get; }

    private byte[] buffer;
    private List<IPv4DatagramHole> Holes { get; }

    private readonly object lockObject = new object();
    private CancellationTokenRegistration cancellationTokenRegistration;

    public IPv4Datagram(int protocol, IPAddress source, IPAddress destination, CancellationToken cancellationToken)
    {
      Protocol = protocol;
      SourceIP = source;
      DestinationIP = destination;

      buffer = new byte[4096];
      Holes = new List<IPv4DatagramHole>
      {
        new IPv4DatagramHole(0, buffer.Length)
      };

      // If every hole is already filled when the token fires, Expired stays false.
      cancellationTokenRegistration = cancellationToken.Register(() =>
      {
        if (IsComplete())
        {
          return;
        }
        Expired = true;

      });

    }

    internal void AddFragment(IPv4Packet packet)
    {
      lock (lockObject)
      {
        WrappedAddFragment(packet);
      }
    }

    /// <summary>
    /// 
    /// Modelled after https://tools.ietf.org/html/rfc815, but much simpler since we don't wait for
    /// fragments to arrive from multiple senders.
    /// 
    /// https://github.com/secdev/scapy/blob/master/scapy/packet.py#L449
    /// </summary>
    internal void WrappedAddFragment(IPv4Packet packet)
    {
      int first = packet.FragmentOffset;
      // last is the end of this fragment's payload, which is the offset plus TotalLength minus the
      // header length. Example: offset 1480, TotalLength 1500 and header length 20 give first 1480
      // and last 2960.
      int last = packet.FragmentOffset + (packet.TotalLength - packet.InternetHeaderLength);

      // Fragments with a negative length, or that claim more payload than they carry, are ignored.
      // This keeps the Array.Copy below within packet.Payload.
      if (last < first || last - first > packet.Payload.Length)
      {
        return;
      }

      for (int i = 0; i < Holes.Count; i++)
      {
        IPv4DatagramHole hole = Holes[i];
        // Only the first hole that overlaps the fragment is filled, because of the break below.
        // Example: an unfragmented packet with offset 0, TotalLength 60 and header length 20 gives
        // the range 0 to 40. That range overlaps the hole (0, 4096), so the buffer becomes 40
        // bytes and no hole is left.
        if (first <= hole.End && last >= hole.Start)
        {
          Holes.RemoveAt(i);
          // The buffer grows when a fragment reaches past its end. A fragment with MoreFragments
          // clear cuts the buffer to last, so the final fragment sets the total size.
          if (buffer.Length < last || !packet.MoreFragments)
          {
            Array.Resize(ref buffer, last);
          }

          Array.Copy(packet.Payload, 0, buffer, first, last - first);

          int currentIndex = 0;
          // The part of the hole before the fragment stays missing. It is inserted at i to keep
          // the list in order.
          if (first > hole.Start)
          {
            Holes.Insert(i, new IPv4DatagramHole(hole.Start, first - 1));
            currentIndex++;
          }

          // The part of the hole after the fragment stays missing only while more fragments are
          // expected. For the final fragment that tail is dropped, because the buffer now ends at
          // last.
          if (last < hole.End && packet.MoreFragments)
          {
            Holes.Insert(i + currentIndex, new IPv4DatagramHole(last + 1, hole.End));
          }

          break;
        }
      }

      if (Holes.Count == 0)
      {
        // Disposing the registration stops the timeout from marking a finished datagram as
        // expired.
        cancellationTokenRegistration.Dispose();
      }
    }

    public bool IsComplete()
    {
      return Holes.Count == 0;
    }

    public byte[] GetCompletedPacket()
    {
      return buffer;
    }


    private class IPv4DatagramHole 
    {
      public int Start { get; }
      public int End { get; }

      public IPv4DatagramHole(int start, int end)
      {
        Start = start;
        End = end;
      }
    }
  }
}
