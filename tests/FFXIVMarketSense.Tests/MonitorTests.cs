/*
 * Exercises BackgroundTaskQueue and FFXIVMessageGatherer. The queue test checks first-in first-out
 * order, a null result when the wait is cancelled, and ArgumentNullException for a null work item.
 * The monitor test drives connection changes and messages through Subjects and registers a
 * handler. It runs the queued work by hand with RunQueued, then checks the order of raised events,
 * that a disposed registration receives nothing more, and how repeated name and retainer settings
 * are treated.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using FFXIVMarketSenseLib.Services;
using FFXIVNetworkTrafficAnalyzer.Models;
using Microsoft.Extensions.Logging.Abstractions;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class MonitorTests
    {
        [Fact]
        public async Task QueuedItemsComeOutInOrderACancelledWaitGivesNullAndNullIsRefused()
        {
            var queue = new BackgroundTaskQueue();
            var ran = new List<string>();
            queue.QueueBackgroundWorkItem(token => { ran.Add("first"); return Task.CompletedTask; });
            queue.QueueBackgroundWorkItem(token => { ran.Add("second"); return Task.CompletedTask; });

            // DequeueAsync yields the work item itself: the inner await fetches it, the outer runs
            // it.
            await (await queue.DequeueAsync(CancellationToken.None))(CancellationToken.None);
            await (await queue.DequeueAsync(CancellationToken.None))(CancellationToken.None);

            Assert.Equal(new[] { "first", "second" }, ran);
            // A 50 ms token on an empty queue: the wait ends in null, not in an
            // OperationCanceledException.
            Assert.Null(await queue.DequeueAsync(new CancellationTokenSource(50).Token));
            Assert.Throws<ArgumentNullException>(() => queue.QueueBackgroundWorkItem(null));
        }

        [Fact]
        public async Task TheMonitorTracksSessionsAndHandsMessagesToItsHandlersThroughTheQueue()
        {
            var connections = new HandedInConnectionChanges();
            var messages = new Subject<ProcessTcpMessage<FFXIVMessage>>();
            var queue = new BackgroundTaskQueue();
            var monitor = new FFXIVMessageGatherer(NullLogger<FFXIVMessageGatherer>.Instance, messages, connections, queue);
            var connection = new TcpConnectionDescription(7, "ffxiv", IPAddress.Loopback, 50000, IPAddress.Loopback, 55000);
            var id = Guid.NewGuid();
            var events = new List<string>();
            monitor.MonitorStarted += (sender, args) => events.Add("started");
            monitor.MonitorStopped += (sender, args) => events.Add("stopped");
            monitor.SessionStarted += (sender, args) => events.Add($"session {args.SessionId} started");
            monitor.SessionFinished += (sender, args) => events.Add($"session {args.SessionId} finished");
            monitor.ServerDetected += (sender, args) => events.Add($"{args.PlayerInfo.CharacterName} with {args.LastRetainerTalkedTo.RetainerName}");
            var handled = new List<int>();
            // Wire.Segment with no data gives a 32-byte message of the given type with timestamp
            // 0.
            void Receive(short type) => messages.OnNext(new ProcessTcpMessage<FFXIVMessage>(connection, MessageDirection.Incoming, (FFXIVMessage)Wire.Segment(type, 0)));

            monitor.Start();
            Assert.True(monitor.IsRunning);
            connections.Changes.OnNext(new ProcessTcpConnectionChange(id, connection, ConnectionChangeType.ConnectionAdded));
            // The handler gets the message type as its second argument and records it.
            var registration = monitor.RegisterHandler((message, type) => { handled.Add(type); return Task.CompletedTask; });
            Receive(5);
            // Runs whatever the first message queued, while the registration is still live, so
            // handled gets 5.
            await queue.RunQueued();
            registration.Dispose();
            // Type 6 arrives after the registration is disposed, so handled stays [5].
            Receive(6);
            await queue.RunQueued();
            monitor.SetCharacterName(connection, "First");
            // The expected events hold one ServerDetected for both calls and the name stays First,
            // so a second name on the same connection does not replace it.
            monitor.SetCharacterName(connection, "Second");
            monitor.SetLastRetainer(connection, "Retainer");
            // Setting the same retainer again raises nothing: "First with Retainer" appears once.
            monitor.SetLastRetainer(connection, "Retainer");
            var player = monitor.GetPlayerInfo(connection);
            connections.Changes.OnNext(new ProcessTcpConnectionChange(id, connection, ConnectionChangeType.ConnectionRemoved));
            monitor.Stop();

            Assert.Equal(new[] { 5 }, handled);
            Assert.Equal("First", player.CharacterName);
            // ServerDetected fires once the character is known, with an empty retainer name, and
            // again when the retainer is set; the session events carry the ConnectionId from the
            // change.
            Assert.Equal(new[] { "started", $"session {id} started", "First with ", "First with Retainer", $"session {id} finished", "stopped" }, events);
            Assert.False(monitor.IsRunning);
        }
    }
}
