/*
 * Sends captured TCP messages to registered handlers and keeps, for each connection, a session id
 * and the character, server and retainer names. Start subscribes HandleMessage to the injected
 * message observable and builds a ProcessInfoProvider on the connection-change observable. Stop
 * and Dispose dispose both. Each incoming message is queued on the background task queue once per
 * registered handler rather than invoked directly. Connection adds and removes raise
 * SessionStarted and SessionFinished, and the Set methods store names through the provider and
 * raise ServerDetected. The player-info members read PlayerInfoSubscription, so they need Start to
 * have run first.
 */
using FFXIVMarketSenseLib.Interfaces;
using FFXIVNetworkLibrary.Models;
using Microsoft.Extensions.Logging;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using FFXIVNetworkTrafficAnalyzer.Models;

namespace FFXIVMarketSenseLib.Services
{
    public class FFXIVMessageGatherer : IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>>, IProcessInfoProvider, IDisposable
    {
        /// <summary>
        /// Keys are the handler delegates themselves, so an equal delegate registered twice shares
        /// one entry and is invoked once per message. Each value counts the live registration
        /// handles for its key.
        /// </summary>
        readonly ConcurrentDictionary<Func<ProcessTcpMessage<FFXIVMessage>, int, Task>, RefCountDisposable> DefaultActions;

        /// <summary>
        /// The HandleMessage subscription to Monitor; it is null while stopped.
        /// </summary>
        private IDisposable Subscription;
        /// <summary>
        /// Created by Start and set to null by Stop, so the player-info members below work only
        /// while the monitor runs.
        /// </summary>
        private ProcessInfoProvider PlayerInfoSubscription;
        private readonly ILogger _logger;

        /// <summary>
        /// Set to true by Start and to false by Stop; Dispose uses it to decide whether Stop is
        /// needed.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Static, so Start and Stop on every instance of this class serialize on the same lock.
        /// </summary>
        private static readonly object RunLock = new();

        private readonly IProcessTcpConnectionObservableProvider connectionProvider;
        private IObservable<ProcessTcpMessage<FFXIVMessage>> Monitor { get; }
        private readonly IBackgroundTaskQueue MessageQueue;

        public event EventHandler MonitorStarted;
        public event EventHandler MonitorStopped;
        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionFinished;
        public event EventHandler<SessionEventArgs> ServerDetected;
        public event EventHandler<ItemDataSentEventArgs> ItemDataSent;

        protected virtual void OnMessageGatheringStarted(EventArgs args) { MonitorStarted?.Invoke(this, args); }
        protected virtual void OnMessageGatheringStopped(EventArgs args) { MonitorStopped?.Invoke(this, args); }
        protected virtual void OnSessionStarted(SessionEventArgs args) { SessionStarted?.Invoke(this, args); }
        protected virtual void OnSessionFinished(SessionEventArgs args) { SessionFinished?.Invoke(this, args); }
        protected virtual void OnServerDetected(SessionEventArgs args) { ServerDetected?.Invoke(this, args); }
        protected virtual void OnItemDataSent(ItemDataSentEventArgs args) { ItemDataSent?.Invoke(this, args); }

        /// <summary>
        /// Only stores the dependencies; nothing is subscribed until Start.
        /// </summary>
        public FFXIVMessageGatherer(ILogger<FFXIVMessageGatherer> logger, IObservable<ProcessTcpMessage<FFXIVMessage>> monitor, IProcessTcpConnectionObservableProvider connectionProvider, IBackgroundTaskQueue messageQueue)
        {
            MessageQueue = messageQueue;
            this.connectionProvider = connectionProvider;
            _logger = logger;
            DefaultActions = new();
            Monitor = monitor;
        }

        public IDisposable RegisterHandler(Func<ProcessTcpMessage<FFXIVMessage>, int, Task> action)
        {
            // For a new delegate this builds a RefCountDisposable whose underlying action removes
            // that delegate from DefaultActions. A delegate that is already registered reuses its
            // existing counter, so each call adds one more handle.
            var registrations = DefaultActions.GetOrAdd(action, (a) =>
            {
                return new RefCountDisposable(Disposable.Create(() =>
                {
                    DefaultActions.TryRemove(action, out _);
                }));
            });
            var registration = registrations.GetDisposable();
            // With the primary disposed, the last dependent disposed removes the entry.
            registrations.Dispose();
            // Disposing this handle unregisters the handler once no other handle for an equal
            // delegate is still live.
            return registration;
        }

        /// <summary>
        /// Runs for each message from Monitor; it only queues work items and does not await them.
        /// </summary>
        void HandleMessage(ProcessTcpMessage<FFXIVMessage> processMessage)
        {
            // Starts at -1. If reading the message throws, for example on a null Message, the
            // catch logs the error and no handler is queued.
            int messageType = -1;
            try
            {
                messageType = processMessage.Message.MessageType;
                foreach (var actionPair in DefaultActions)
                {
                    if (actionPair.Key != null)
                    {
                        // One work item per handler, each carrying the message and its type. The
                        // queue's cancellation token is not passed on to the handler.
                        MessageQueue.QueueBackgroundWorkItem(token => actionPair.Key?.Invoke(processMessage, messageType));
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception text is logged; the exception never leaves HandleMessage, so
                // the Monitor subscription never sees it.
                _logger.LogError(e.Message);
            }
        }

        public void Start()
        {
            // Start after Dispose is rejected.
            if (disposedValue) throw new ObjectDisposedException(nameof(FFXIVMessageGatherer));
            _logger.LogInformation("Starting monitor");
            lock (RunLock)
            {
                // Earlier subscriptions are disposed first, so calling Start twice leaves one
                // message subscription and one ProcessInfoProvider, not two.
                if (Subscription != null)
                {
                    Subscription.Dispose();
                    Subscription = null;
                }
                if (PlayerInfoSubscription != null)
                {
                    PlayerInfoSubscription.Dispose();
                    PlayerInfoSubscription = null;
                }

                Subscription = Monitor.Subscribe(HandleMessage);
                // A fresh provider starts with empty session and name maps, so anything learned
                // before a restart is dropped.
                PlayerInfoSubscription = new ProcessInfoProvider(connectionProvider, (e) => OnSessionStarted(e), (e) => OnSessionFinished(e));

                IsRunning = true;

                // MonitorStarted handlers run while RunLock is held.
                OnMessageGatheringStarted(new EventArgs());
            }
            _logger.LogInformation("Monitor started");
        }

        public void Stop()
        {
            _logger.LogInformation("Stopping monitor");
            lock (RunLock)
            {
                // The null-conditional disposal means Stop without a prior Start still marks the
                // monitor stopped and raises MonitorStopped.
                Subscription?.Dispose();
                Subscription = null;
                PlayerInfoSubscription?.Dispose();
                PlayerInfoSubscription = null;
                IsRunning = false;
                OnMessageGatheringStopped(new EventArgs());
            }

            _logger.LogInformation("Monitor stopped");
        }

        /// <summary>
        /// Gets the session id from the ProcessInfoProvider for the given connection
        /// </summary>
        /// <param name="description"></param>
        public Guid GetSessionId(TcpConnectionDescription description)
        {
            // Needs Start to have run, because PlayerInfoSubscription is null otherwise. For a
            // connection the provider doesn't track, it returns Guid.Empty.
            return PlayerInfoSubscription.GetSessionId(description);
        }

        /// <summary>
        /// Either name is null when the provider has none stored for this connection.
        /// </summary>
        public PlayerInfo GetPlayerInfo(TcpConnectionDescription connection)
        {
            var character = PlayerInfoSubscription.GetCharacterName(connection);
            var server = PlayerInfoSubscription.GetServerName(connection);
            return new PlayerInfo(character, server);
        }

        /// <summary>
        /// Notifies that the player has entered a name on the given connection
        /// </summary>
        /// <param name="description"></param>
        /// <param name="player"></param>
        public void SetCharacterName(TcpConnectionDescription description, string player)
        {
            if (string.IsNullOrWhiteSpace(player))
            {
                return;
            }
            // The first name wins. Once a non-blank character name is known for this connection,
            // later names are ignored and no event is raised.
            if (!string.IsNullOrWhiteSpace(PlayerInfoSubscription.GetCharacterName(description)))
            {
                return;
            }

            // Server and retainer are read only to fill the log line and the event; either may be
            // null.
            var server = PlayerInfoSubscription.GetServerName(description);
            var retainer = PlayerInfoSubscription.GetLastRetainer(description);
            var session = PlayerInfoSubscription.GetSessionId(description);
            _logger.LogInformation($"Character Name detected. Character: {player}, {(string.IsNullOrWhiteSpace(server) ? string.Empty : $"Server: {server}, ")}SessionId:{session}");
            // SetPlayer stores the name for every tracked connection of the same process, not just
            // this one. If none of that process's connections is tracked, nothing is stored, but
            // the event below is still raised.
            PlayerInfoSubscription.SetPlayer(description, player);
            // Raises ServerDetected, not a character-specific event, carrying the current server
            // and last retainer.
            OnServerDetected(new SessionEventArgs { PlayerInfo = new PlayerInfo(player, server), SessionId = session, LastRetainerTalkedTo = new LastRetainerTalkedTo(retainer) });
        }

        /// <summary>
        /// Notifies that the player has interacted with a retainer on the given connection
        /// </summary>
        /// <param name="description"></param>
        /// <param name="retainer"></param>
        public void SetLastRetainer(TcpConnectionDescription description, string retainer)
        {
            if (string.IsNullOrWhiteSpace(retainer))
            {
                return;
            }

            var character = PlayerInfoSubscription.GetCharacterName(description);
            var server = PlayerInfoSubscription.GetServerName(description);
            var lastRetainer = PlayerInfoSubscription.GetLastRetainer(description);
            // Repeating the current retainer does nothing. Talking to retainer A twice gives one
            // event, and then B gives a second.
            if (retainer == lastRetainer)
            {
                return;
            }
            var session = PlayerInfoSubscription.GetSessionId(description);
            _logger.LogInformation($"Retainer detected. Retainer: {retainer}, Character: {character}, Server:{server}, SessionId:{session}");
            // Like SetPlayer, this stores the retainer on every tracked connection of the same
            // process.
            PlayerInfoSubscription.SetLastRetainer(description, retainer);
            OnServerDetected(new SessionEventArgs { PlayerInfo = new PlayerInfo(character, server), LastRetainerTalkedTo = new LastRetainerTalkedTo(retainer), SessionId = session });
        }

        /// <summary>
        /// Unlike SetLastRetainer, an unchanged server is not filtered out: every non-blank call
        /// logs, stores and raises ServerDetected again.
        /// </summary>
        public void SetServer(TcpConnectionDescription description, string server)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                return;
            }

            var lastServer = PlayerInfoSubscription.GetServerName(description);
            var character = PlayerInfoSubscription.GetCharacterName(description);
            var lastRetainer = PlayerInfoSubscription.GetLastRetainer(description);
            var session = PlayerInfoSubscription.GetSessionId(description);
            _logger.LogInformation($"Server detected. {(string.IsNullOrWhiteSpace(character) ? string.Empty : $"Character: {character}, ")}Server:{server}, SessionId:{session}");
            // Stored for every tracked connection sharing this connection's ProcessId.
            PlayerInfoSubscription.SetServer(description, server);

            OnServerDetected(new SessionEventArgs { PlayerInfo = new PlayerInfo(character, server), SessionId = session, LastRetainerTalkedTo = new LastRetainerTalkedTo(lastRetainer) });
        }

        #region IDispose

        /// <summary>
        /// Only the managed path stops the monitor; disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (IsRunning) Stop();
                }

                disposedValue = true;
            }
        }

        bool disposedValue;

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        #endregion IDispose

        public void NotifyItemDataSent(TcpConnectionDescription connection)
        {
            // The session id is Guid.Empty for an untracked connection. Like GetSessionId, this
            // needs Start to have run.
            OnItemDataSent(new ItemDataSentEventArgs { SessionId = GetSessionId(connection) });
        }

        /// <summary>
        /// Keeps session ids and names for each connection of the processes named in its
        /// constructor, fed by the connection-change observable. ConnectionSessions acts as the set
        /// of live connections that the Set methods write across.
        /// </summary>
        private class ProcessInfoProvider : IDisposable
        {
            private readonly IProcessTcpConnectionObservableProvider connectionProvider;
            private readonly IDisposable subscription;
            private readonly Action<SessionEventArgs> sessionStarted;
            private readonly Action<SessionEventArgs> sessionStopped;
            /// <summary>
            /// The three name maps are keyed by the same connection descriptions as
            /// ConnectionSessions; a missing key reads as null.
            /// </summary>
            readonly ConcurrentDictionary<TcpConnectionDescription, string> playerNames = new();
            readonly ConcurrentDictionary<TcpConnectionDescription, string> serverNames = new();
            readonly ConcurrentDictionary<TcpConnectionDescription, string> retainerNames = new();
            /// <summary>
            /// Maps each live connection to the ConnectionId it was added with, which serves as its
            /// session id.
            /// </summary>
            readonly ConcurrentDictionary<TcpConnectionDescription, Guid> ConnectionSessions = new();

            public string GetLastRetainer(TcpConnectionDescription description)
            {
                retainerNames.TryGetValue(description, out string lastRetainer);
                return lastRetainer;
            }

            public void SetLastRetainer(TcpConnectionDescription description, string retainer)
            {
                // Writes the retainer to every tracked connection with a matching ProcessId. For
                // example, process 1234 with connections A and B gets the name on both, even if
                // only A reported it.
                var pairs = ConnectionSessions.Where(t => t.Key.ProcessId == description.ProcessId);
                foreach (var item in pairs)
                {
                    retainerNames.AddOrUpdate(item.Key, retainer, (a, b) => retainer);
                }
            }

            public void SetPlayer(TcpConnectionDescription description, string character)
            {
                // The same per-process write as SetLastRetainer, for the character name.
                var pairs = ConnectionSessions.Where(t => t.Key.ProcessId == description.ProcessId);
                foreach (var item in pairs)
                {
                    playerNames.AddOrUpdate(item.Key, character, (a, b) => character);
                }
            }

            public void SetServer(TcpConnectionDescription description, string server)
            {
                // The same per-process write, for the server name.
                var pairs = ConnectionSessions.Where(t => t.Key.ProcessId == description.ProcessId);
                foreach (var item in pairs)
                {
                    serverNames.AddOrUpdate(item.Key, server, (a, b) => server);
                }
            }

            public ProcessInfoProvider(IProcessTcpConnectionObservableProvider connectionProvider, Action<SessionEventArgs> sessionStarted, Action<SessionEventArgs> sessionStopped)
            {
                // The fields are set before subscribing, because Observe can run during Subscribe
                // if the observable delivers at once.
                this.sessionStarted = sessionStarted;
                this.sessionStopped = sessionStopped;
                this.connectionProvider = connectionProvider;
                // Only connections of these two process names are observed.
                subscription = connectionProvider.GetObservable("ffxiv_dx11.exe", "ffxiv.exe").Subscribe(Observe);
            }

            /// <summary>
            /// Gets the character name known for the given connection
            /// </summary>
            /// <param name="description"></param>
            /// <returns>the player name</returns>
            public string GetCharacterName(TcpConnectionDescription description)
            {
                playerNames.TryGetValue(description, out string character);
                return character;
            }

            public string GetServerName(TcpConnectionDescription description)
            {
                serverNames.TryGetValue(description, out string server);
                return server;
            }

            private void Observe(ProcessTcpConnectionChange change)
            {
                // Any exception, including one thrown by an owner's session event handler, is
                // swallowed here and not passed back to the observable.
                try
                {
                    if (change.ChangeType == ConnectionChangeType.ConnectionAdded)
                    {
                        // An equal description added again gets the new ConnectionId as its
                        // session id. sessionStarted runs the owner's SessionStarted handlers
                        // synchronously.
                        var session = ConnectionSessions.AddOrUpdate(change.Connection, c => change.ConnectionId, (c, b) => change.ConnectionId);
                        sessionStarted?.Invoke(new SessionEventArgs { SessionId = session, ProcessId = change.Connection.ProcessId });
                    }
                    else
                    {
                        // Any change other than ConnectionAdded is treated as a close. Retainer entries are
                        // not removed here, so a later connection with an equal description sees
                        // the old retainer.
                        ConnectionSessions.TryRemove(change.Connection, out var guid);
                        // For an unknown connection, guid is Guid.Empty and both names are null,
                        // yet sessionStopped still fires.
                        playerNames.TryRemove(change.Connection, out var player);
                        serverNames.TryRemove(change.Connection, out var server);
                        sessionStopped?.Invoke(new SessionEventArgs { SessionId = guid, ProcessId = change.Connection.ProcessId, PlayerInfo = new PlayerInfo(player, server) });
                    }
                }
                catch { }
            }

            public Guid GetSessionId(TcpConnectionDescription description)
            {
                // Guid.Empty when the connection isn't tracked.
                ConnectionSessions.TryGetValue(description, out Guid sessionId);
                return sessionId;
            }

            /// <summary>
            /// Only ends the connection subscription and leaves the maps as they are; an exception
            /// from disposal is swallowed.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    subscription?.Dispose();
                }
                catch { }
            }
        }
    }
}
