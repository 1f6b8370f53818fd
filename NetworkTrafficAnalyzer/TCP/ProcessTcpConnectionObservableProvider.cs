/*
 * Polls the machine's TCP connection table once a second and turns each snapshot into Added and
 * Removed events for chosen processes. A single shared poll feeds all subscribers. Each
 * subscription filters the snapshot by process id or by name, then passes it to its own
 * ConnectionTracker. The tracker compares the snapshot with the one before it and emits the
 * difference. A connection keeps one Guid from its Added event to its Removed event, so consumers
 * can pair the two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer.TCP
{
    public class ProcessTcpConnectionObservableProvider : IProcessTcpConnectionObservableProvider
    {
        private readonly IList<IDisposable> Disposables;
        /// <summary>
        /// Shared stream of connection-table snapshots, one list per tick.
        /// </summary>
        private IObservable<IList<TcpConnectionDescription>> ConnectionDescriptions;
        public ProcessTcpConnectionObservableProvider()
        {
            const int connectionRefreshIntervalMs = 1000;
            Disposables = new List<IDisposable>();
            // Publish().RefCount() runs one timer for all subscribers: it starts with the first
            // subscription and stops when the last one is disposed. Interval waits one full period
            // before its first tick, so the first snapshot arrives about a second after
            // subscribing.
            ConnectionDescriptions = Observable.Interval(TimeSpan.FromMilliseconds(connectionRefreshIntervalMs))
                .Select(t => ProcessHelpers.GetProcessTcpAddress()).Publish().RefCount();
        }

        public IObservable<ProcessTcpConnectionChange> GetObservable(int processId)
        {
            return Observable.Create<ProcessTcpConnectionChange>(observer =>
            {
                // Each subscription gets its own ConnectionTracker, so every subscriber sees its own
                // Added events for connections that already exist when it joins.
                var tracker = new ConnectionTracker(processId);
                // SelectMany flattens the list of changes from each tick into single events, in
                // the order GetChanges built them.
                return ConnectionDescriptions.Select(connections => connections.Where(t => processId == t.ProcessId))
                                     .SelectMany(tracker.GetChanges)
                                     .Subscribe(observer)
                ;

            });
        }

        public IObservable<ProcessTcpConnectionChange> GetObservable(string processName)
        {
            // Delegates to the name-based overload, so a single name gets the same matching rules
            // as a list.
            return GetObservable(new[] { processName });
        }

        public IObservable<ProcessTcpConnectionChange> GetObservable(IReadOnlyCollection<string> processNames)
        {
            return GetObservable(processNames.ToArray());
        }

        public IObservable<ProcessTcpConnectionChange> GetObservable(params string[] processNames)
        {
            return Observable.Create<ProcessTcpConnectionChange>(observer =>
            {
                var tracker = new ConnectionTracker(processNames);
                // A connection matches when its process name equals a given name, or that name
                // without directory and extension, ignoring case. For example "App.exe" matches a
                // process reported as "app", and "app" matches it too.
                return ConnectionDescriptions.Select(connections => connections.Where(t => processNames.Any(processName => string.Equals(t.ProcessName, processName, StringComparison.InvariantCultureIgnoreCase)
                                                                                                                     || string.Equals(t.ProcessName, System.IO.Path.GetFileNameWithoutExtension(processName), StringComparison.InvariantCultureIgnoreCase)
                                                                                                      )))
                                     .SelectMany(tracker.GetChanges)
                                     .Subscribe(observer)
                ;
            });
        }

        /// <summary>
        /// Remembers the connections seen in the previous snapshot and the Guid given to each when
        /// it was first reported.
        /// </summary>
        class ConnectionTracker
        {
            /// <summary>
            /// Keyed by the connection description, so diffing relies on TcpConnectionDescription
            /// equality.
            /// </summary>
            private Dictionary<TcpConnectionDescription, Guid> ProcessConnections;

            public ConnectionTracker(int processId)
            {
                ProcessConnections = new Dictionary<TcpConnectionDescription, Guid>();
            }

            public ConnectionTracker(IReadOnlyCollection<string> processNames)
            {
                ProcessConnections = new Dictionary<TcpConnectionDescription, Guid>();
            }

            /// <summary>
            /// Removals are found first, then additions. For example, with {A, B} remembered and a
            /// snapshot of {B, C}, it returns [Removed A, Added C] and keeps {B, C}. An empty
            /// snapshot reports every remembered connection as removed.
            /// </summary>
            public List<ProcessTcpConnectionChange> GetChanges(IEnumerable<TcpConnectionDescription> connections)
            {
                var changes = new List<ProcessTcpConnectionChange>();
                // Enumerates a copy because entries are removed from the dictionary inside the
                // loop.
                foreach (var processConnection in ProcessConnections.ToList())
                {
                    // connections is the caller's lazy Where, so each Contains call re-runs the
                    // filter over the snapshot.
                    if (!connections.Contains(processConnection.Key))
                    {
                        ProcessConnections.Remove(processConnection.Key);
                        changes.Add(new ProcessTcpConnectionChange(
                            processConnection.Value,
                            processConnection.Key,
                            ConnectionChangeType.ConnectionRemoved));

                    }
                }

                foreach (var connection in connections)
                {
                    if (!ProcessConnections.ContainsKey(connection))
                    {
                        // A new Guid is made on each first sighting, so a connection that
                        // disappears and comes back gets a different Guid.
                        var guid = Guid.NewGuid();
                        ProcessConnections.Add(connection, guid);
                        changes.Add(new ProcessTcpConnectionChange(guid,
                            connection, ConnectionChangeType.ConnectionAdded));
                    }
                }
                return changes;


            }
        }

    }
}
