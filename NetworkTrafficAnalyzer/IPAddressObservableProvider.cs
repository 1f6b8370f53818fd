/*
 * Turns the raw IPv4 packets read from a socket bound to an address into an observable stream,
 * with one stream shared per address. GetObservable caches a published, reference-counted
 * observable in a concurrent dictionary, so concurrent subscribers to the same address share one
 * socket. On the first subscription the socket is obtained from the socket provider and two
 * threads start. One thread reads packets into a blocking queue, and the other drains the queue
 * and calls OnNext. All observer calls from both threads go through one shared lock object. When
 * the last subscriber leaves, the cache entry is removed, cancellation is signalled and
 * Observable.Using disposes the socket.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Threading;
using System.Reactive.Linq;
using System.Collections.Concurrent;


namespace NetworkTrafficAnalyzer
{

  public class IPAddressObservableProvider : IIPv4PacketObservableProvider
  {
    /// <summary>
    /// Keyed by address.ToString(), so equal addresses held in different IPAddress instances share
    /// one entry. The teardown removes the entry, so a call made after every subscriber has left
    /// builds a new socket.
    /// </summary>
    private readonly ConcurrentDictionary<string, IObservable<IPv4Packet>> Observables;

    private ISocketProvider socketProvider;

    private ILogger _logger;

    public IPAddressObservableProvider(ISocketProvider socketProvider, ILogger<IPAddressObservableProvider> logger)
    {
      this.socketProvider = socketProvider;
      Observables = new ConcurrentDictionary<string, IObservable<IPv4Packet>>();
      _logger = logger;
    }

    /// <summary>
    /// Creates a <see cref="IObservable{IPv4PacketIdentifier}"/> for the specified <see cref="IPAddress"/> or gets one from an <see cref="ConcurrentDictionary{TKey, TValue}"/>
    /// . Return an instance of <see cref="IObservable{IPv4PacketIdentifier}"/>
    /// </summary>
    /// <param name="address"><see cref="IPAddress"/> for which to create a socket and watch for incoming packets.</param>
    public IObservable<IPv4Packet> GetObservable(IPAddress address)
    {
      return Observables.GetOrAdd(address.ToString(), k =>
      {
        // GetOrAdd may run this factory more than once under contention, but only one result is
        // stored. Building the observable opens nothing, because Observable.Using defers the
        // socket until subscription. Publish().RefCount() opens the socket for the first
        // subscriber and tears it down after the last one.
        return CreateObservable(IPAddress.Parse(k)).Publish().RefCount();
      });
    }

    public IObservable<IPv4Packet> GetObservable(IPAddress address, Func<IPv4Packet, bool> predicate)
    {
      // The filter is applied on top of the shared stream, so a predicate never opens a separate
      // socket, and each filtered subscriber still counts toward the RefCount.
      return GetObservable(address).Where(predicate);
    }


    private IObservable<IPv4Packet> CreateObservable(IPAddress address)
    {
      return Observable.Using<IPv4Packet, ISocket>(() => socketProvider.GetSocket(address), socket =>
        Observable.Create<IPv4Packet>(observer =>
        {
          object locker = new object();
          // The queue decouples socket reads from observer callbacks, so a slow subscriber holds
          // up only the consumer thread and not the Receive loop.
          BlockingCollection<IPv4Packet> packets = new BlockingCollection<IPv4Packet>();

          CancellationTokenSource cts = new CancellationTokenSource();

          ThreadStart receive = () => Receive(socket, locker, cts.Token, packets, observer);
          ThreadStart send = () => ConsumePacket(locker, cts.Token, packets, observer);

          // The consumer starts before the receiver, so it is already waiting when the first
          // packet is queued. Both threads keep the default Thread settings.
          new Thread(send).Start();
          new Thread(receive).Start();

          // The cache entry is removed before cancelling, so a new GetObservable call builds a
          // fresh stream instead of reusing this one. The receive thread only sees the token
          // between socket reads.
          return () =>
          {
            Observables.TryRemove(address.ToString(), out _);
            cts.Cancel();
          };
        }));
    }

    private void Receive(ISocket socket, object locker, CancellationToken token, BlockingCollection<IPv4Packet> packets, IObserver<IPv4Packet> observer)
    {
      // 65536 bytes is larger than the biggest value the 16-bit IPv4 total-length field can hold,
      // so any whole packet fits.
      byte[] buffer = new byte[65536];

      try
      {
        while (!token.IsCancellationRequested)
        {
          int bytesReceived = socket.Receive(buffer);

          // Data read after cancellation is discarded rather than queued.
          if (token.IsCancellationRequested)
          {
            break;
          }

          if (bytesReceived > 0)
          {
            try
            {
              IPv4Packet packet = new IPv4Packet(buffer.AsSpan(0, bytesReceived));
              int idle = 0;
              // A short first read is topped up by at most three more reads, each appended at
              // offset bytesReceived and then reparsed. Example: TotalLength 1500 and a first read
              // of 1000 bytes asks for 500 more bytes at offset 1000. After three attempts the
              // packet is queued even if it is still short.
              while (idle < 3 && bytesReceived < packet.TotalLength)
              {
                idle = idle + 1;
                int rec = socket.Receive(buffer, bytesReceived, packet.TotalLength - bytesReceived);
                bytesReceived = bytesReceived + rec;
                packet = new IPv4Packet(buffer.AsSpan(0, bytesReceived));
              }

              packets.Add(packet);
            }
            catch (ArgumentOutOfRangeException ex)
            {
              // The bytes received are logged as Base64 so the packet that failed to parse can be
              // inspected. That packet is dropped and the loop continues.
              _logger.LogError(ex.Message + Environment.NewLine + Convert.ToBase64String(buffer, 0, bytesReceived));
            }
          }
        }

        // On a normal exit after cancellation, the queue is marked complete so the consumer loop
        // can end, and the observer is completed under the shared lock.
        lock (locker)
        {
          packets.CompleteAdding();
          observer.OnCompleted();
        }

      }
      catch (System.Net.Sockets.SocketException ex) when (ex.ErrorCode == 10004) //10004 == Forcefully closed by another thread
      {
        lock (locker)
        {
          // This socket error ends the stream as completed, not as an error.
          observer.OnCompleted();
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, ex.Message);
        lock (locker)
        {
          // Every other failure is logged and forwarded to subscribers as OnError.
          observer.OnError(ex);
        }
      }
      finally
      {
        // Runs on every exit path, so ConsumePacket is never left waiting in Take on a queue that
        // will never be marked complete.
        if (!packets.IsAddingCompleted)
        {
          packets.CompleteAdding();
        }
      }
    }

    private void ConsumePacket(object locker, CancellationToken cancellationToken, BlockingCollection<IPv4Packet> packets, IObserver<IPv4Packet> observer)
    {
      // The loop ends only when the queue is both marked complete and empty.
      while (!packets.IsCompleted)
      {
        try
        {
          // Take blocks. If CompleteAdding happens during the wait, it throws
          // InvalidOperationException, which is caught below, and the loop checks IsCompleted
          // again.
          IPv4Packet packet = packets.Take();

          // A packet taken after cancellation is dropped and ends the loop.
          cancellationToken.ThrowIfCancellationRequested();

          if (packet != null)
          {
            lock (locker)
            {
              observer.OnNext(packet);
            }
          }
        }
        catch (InvalidOperationException)
        {
          //no more packets
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch
        {
          // Any other exception, including one thrown by a subscriber's OnNext, silently ends the
          // consumer thread.
          break;
        }
      }
    }
  }
}
