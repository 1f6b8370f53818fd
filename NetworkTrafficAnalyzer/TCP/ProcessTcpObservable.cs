/*
 * Streams TCP data for a set of process names. Start subscribes to connection changes.
 * OnNextTcpChange keeps the set of live connections and opens one packet listener per local IP
 * address when the first connection on that address appears. When the set becomes empty, a 200 ms
 * timer stops every listener unless a new connection arrives first. Each listener's packets pass
 * FilterIpPackets and FilterTcpPackets against the set. ConvertFromTcpData then tags them with
 * their connection and direction before they reach observers. lockingObject guards the connection
 * set and the listener map across the change, timer and packet callbacks. A listener error or
 * completion is forwarded to observers and followed by Stop.
 */
using Microsoft.Extensions.Logging;
using NetworkTrafficAnalyzer.TCP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading;

namespace NetworkTrafficAnalyzer.TCP
{
    internal class ProcessTcpObservable : ObservableBaseImpl<ProcessTcpMessage<TcpData>>
    {
        /// <summary>
        /// Created by Start; read and written only under lockingObject.
        /// </summary>
        private HashSet<TcpConnectionDescription> ProcessTcpConnections;
        private ILogger _logger;
        /// <summary>
        /// Pending delayed stop, if any; an Added change disposes it to cancel the stop.
        /// </summary>
        private IDisposable stopDelaySubscription;
        private IDisposable processConnectionSubscription;
        private readonly object lockingObject = new object();
        /// <summary>
        /// Fires once after 200 ms. It delays stopping the capture after the last connection closes,
        /// so a quick reconnect can cancel the stop.
        /// </summary>
        private IObservable<long> stopDelayTimer = Observable.Timer(TimeSpan.FromMilliseconds(200));
        private ITcpPacketObservableProvider tcpObserverProvider;
        /// <summary>
        /// One packet subscription per local IP address, keyed by the address's string form.
        /// </summary>
        private readonly Dictionary<string, IDisposable> Subscription;
        private IProcessTcpConnectionObservableProvider tcpConnectionObservableProvider;

        /// <summary>
        /// The HashSet removes exact duplicate names; it is handed to the connection provider as
        /// its read-only collection of names.
        /// </summary>
        public HashSet<string> ProcessNames { get; }

        public ProcessTcpObservable(string[] processNames, ILogger<ProcessTcpObservable> logger, ITcpPacketObservableProvider tcpObserverProvider,  IProcessTcpConnectionObservableProvider tcpConnectionObservableProvider)
        {
            _logger = logger;
            ProcessNames = new HashSet<string>(processNames);

            this.tcpObserverProvider = tcpObserverProvider;

            Subscription = new Dictionary<string, IDisposable>();

            this.tcpConnectionObservableProvider = tcpConnectionObservableProvider;
        }
        private void OnNextTcpChange(ProcessTcpConnectionChange change)
        {
            _logger.LogDebug($"{change.ChangeType}: {change.Connection.Description}");
            lock (lockingObject)
            {
                switch (change.ChangeType)
                {
                    case ConnectionChangeType.ConnectionRemoved:
                        // A Removed event for a connection not in the set is ignored, so it cannot
                        // start the stop timer.
                        if (ProcessTcpConnections.Contains(change.Connection))
                        {
                            ProcessTcpConnections.Remove(change.Connection);
                            // Only the change from one connection to none starts the delay; while
                            // connections remain, the listeners keep running.
                            if (ProcessTcpConnections.Count == 0)
                            {
                                // The timer callback runs on another thread, so it takes the lock
                                // again; its error handler does nothing.
                                stopDelaySubscription = stopDelayTimer.Subscribe(
                                        a =>
                                        {
                                            // A connection added while this waited for the lock
                                            // keeps the listeners.
                                            lock (lockingObject)
                                            {
                                                if (ProcessTcpConnections.Count == 0)
                                                    StopListeners();
                                            }
                                        },
                                        ex =>
                                        {
                                        });
                            }
                        }
                        break;
                    case ConnectionChangeType.ConnectionAdded:
                        stopDelaySubscription?.Dispose();
                        stopDelaySubscription = null;
                        // Several connections on the same local address share one listener, so
                        // only the first one starts it.
                        if (!Subscription.ContainsKey(change.Connection.LocalIPAddress.ToString()))
                        {
                            StartListeners(change.Connection.LocalIPAddress);
                        }
                        // The check makes a repeated Added event for the same connection harmless.
                        if (!ProcessTcpConnections.Contains(change.Connection))
                        {
                            ProcessTcpConnections.Add(change.Connection);
                        }
                        break;
                }
            }

        }

        protected override void Start()
        {
            _logger.LogInformation("Starting listener for " + string.Join(", ", ProcessNames));

            // Disposing the old subscription first keeps a second Start from receiving every
            // change twice.
            if (processConnectionSubscription != null)
                processConnectionSubscription.Dispose();

            // A fresh set means a restart begins with no connections, so every connection arrives
            // again as Added.
            ProcessTcpConnections = new HashSet<TcpConnectionDescription>();
            processConnectionSubscription = tcpConnectionObservableProvider.GetObservable(ProcessNames)
                                                                           .Subscribe(OnNextTcpChange);
        }

        private void StartListeners(IPAddress address)
        {
            // A null address is reported to observers as an error, which also runs Stop.
            if (address == null)
            {
                OnError(new ArgumentOutOfRangeException("No suitable interface found to listen on"));
                return;
            }
            var localAddress = address.ToString();

            _logger.LogInformation("Starting TCP listener for " + string.Join(", ", ProcessNames));
            // An existing subscription for the same address is replaced; errors from its Dispose
            // are swallowed so the new listener still starts.
            if (Subscription.ContainsKey(address.ToString()))
            {
                
                    try
                    {
                        Subscription[localAddress]?.Dispose();
                        Subscription.Remove(localAddress);
                }
                catch
                {

                }
            }


            // Reroute packets from listened program into processing queue
            Subscription[localAddress] = tcpObserverProvider.GetTcpObservable(address, FilterIpPackets, FilterTcpPackets)
                                                              .Select(ConvertFromTcpData)
                                                              .Where(m => m.ConnectionDescription != null)
                                                              .Subscribe(OnNextTcpPacketReceived, OnError, OnCompleted);
        }

        /// <summary>
        /// Runs on the listener's thread for each piece of data that passed both filters.
        /// </summary>
        private ProcessTcpMessage<TcpData> ConvertFromTcpData(TcpData d)
        {
            var source = d.SourceIP;
            var destination = d.DestinationIP;

            TcpConnectionDescription connection;
            lock (lockingObject)
            {
                connection = ProcessTcpConnections.FirstOrDefault(t => t.RemoteIPAddress.Equals(source)
                                                                            && t.RemotePort == d.SourcePort
                                                                            && t.LocalIPAddress.Equals(destination)
                                                                            && t.LocalPort == d.DestinationPort);
            }
            // The source is compared with the local address. A match gives Outgoing; anything else
            // gives Incoming. Data of a connection removed since the filters passed has no
            // connection and is dropped after this.
            var isOutgoing = connection?.LocalIPAddress.Equals(d.SourceIP) == true;
            var direction = isOutgoing ? MessageDirection.Outgoing : MessageDirection.Incoming;
            return new ProcessTcpMessage<TcpData>(connection, direction, d);
        }

        /// <summary>
        /// Coarse per-packet check on addresses only: a packet passes if any live connection has
        /// its remote address as the source and its local address as the destination. A packet
        /// going from local to remote does not pass.
        /// </summary>
        private bool FilterIpPackets(IPv4Packet arg)
        {
            IPAddress sourceIP = new IPAddress(arg.SourceIPAddress);
            IPAddress destinationIP = new IPAddress(arg.DestinationIPAddress);

            lock (lockingObject)
            {
                return ProcessTcpConnections.Any(t => t.RemoteIPAddress.Equals(sourceIP) && t.LocalIPAddress.Equals(destinationIP));
            }
        }

        /// <summary>
        /// Finer check on the TCP header with ports, in the same remote-to-local direction as
        /// FilterIpPackets.
        /// </summary>
        private bool FilterTcpPackets(TCPHeader d, IPAddress source, IPAddress destination)
        {
            lock (lockingObject)
            {
                return ProcessTcpConnections.Any(t => t.RemoteIPAddress.Equals(source)
                                  && t.RemotePort == d.SourcePort
                                  && t.LocalIPAddress.Equals(destination)
                                  && t.LocalPort == d.DestinationPort);
            }
        }



        private void OnNextTcpPacketReceived(ProcessTcpMessage<TcpData> d)
        {
            NotifyObserversOnNext(d);
        }

        /// <summary>
        /// Stop after notifying tears down the listeners and the connection subscription, so this
        /// instance emits nothing more until Start runs again.
        /// </summary>
        private void OnError(Exception ex)
        {
            NotifyObserversOnError(ex);
            Stop();
        }

        private void OnCompleted()
        {
            NotifyObserversOnCompleted();
            Stop();
        }


        /// <summary>
        /// Callers hold lockingObject. Errors from each Dispose are swallowed so one failure cannot
        /// keep the other listeners open. Clearing the map lets a later Added change start a fresh
        /// listener.
        /// </summary>
        private void StopListeners()
        {
            _logger.LogInformation("Stopping TCP listener for " + string.Join(", ", ProcessNames));
            foreach (var obs in Subscription)
            {
                try
                {
                    obs.Value.Dispose();
                }
                catch
                {
                }
            }
            Subscription.Clear();
        }
        /// <summary>
        /// Done under the lock so no change handler or filter sees listeners gone while connections
        /// remain.
        /// </summary>
        protected override void Stop()
        {
            lock (lockingObject)
            {
                StopListeners();
                processConnectionSubscription?.Dispose();
                processConnectionSubscription = null;
                ProcessTcpConnections.Clear();
            }
            _logger.LogInformation("Stopped");
        }

    }
}
