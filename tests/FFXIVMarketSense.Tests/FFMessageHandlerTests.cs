/*
 * Drives FFMessageHandler through the real FFXIVMessageGatherer and BackgroundTaskQueue. A Subject
 * stands in for the decoded message stream and HandedInConnectionChanges for connection events.
 * Each test pushes a built segment, then runs whatever was queued for it. RecordingApi serves a
 * fixed code table and keeps what the handler sends, so the assertions check what goes out and
 * when. Most sends wait until the server, and for inventory the character, are known; other sends
 * wait for more parts, a retainer name or a setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using FFXIVMarketSenseLib.Handlers;
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Models;
using FFXIVMarketSenseLib.Options;
using FFXIVMarketSenseLib.Services;
using FFXIVNetworkTrafficAnalyzer.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    /// <summary>
    /// FFMessageHandler on the real monitor and queue, with an API that serves the codes below and
    /// records what is sent.
    /// </summary>
    public class FFMessageHandlerTests
    {
        /// <summary>
        /// Distinct message types, wired to their names in the code table below and used to build
        /// the test segments.
        /// </summary>
        private const int Composite = 101, CompositeData = 102, Market = 103, InventoryItem = 104, InventoryTrigger1 = 105, Container = 106,
            RetainerName = 107, ServerAndInventoryTrigger = 108, CharacterName = 110, ChangeServer = 112, Desynth = 114;

        private class RecordingApi : IApiAccess
        {
            public List<Message> Messages { get; } = new List<Message>();
            public List<ComplexMessage> ComplexMessages { get; } = new List<ComplexMessage>();
            /// <summary>
            /// Only the last retainer and the message types of each bundle, in order, are kept.
            /// </summary>
            public List<(string LastRetainer, int[] Types)> Bundles { get; } = new List<(string, int[])>();
            public bool Connected => true;
            public Uri WebsiteUri => null;
            /// <summary>
            /// Empty accessors: the handler can subscribe, but the event never fires.
            /// </summary>
            public event EventHandler ConnectionStateChanged { add { } remove { } }

            /// <summary>
            /// Throws because these tests never check the connection.
            /// </summary>
            public Task<CheckConnectionResponseModel> CheckConnection(Guid guid, int applicationVersion) => throw new NotSupportedException();
            /// <summary>
            /// CharacterNameStartIndex 48 is the offset where ServerAndCharacterAreKnown writes the
            /// character name.
            /// </summary>
            public Task<IDictionary<string, int>> GetMessageCodes() => Task.FromResult<IDictionary<string, int>>(new Dictionary<string, int>
            {
                ["CompositeMessageHeaderMessageType"] = Composite, ["CompositeMessageDataMessageType"] = CompositeData, ["StandardMessage1Type"] = Market,
                ["InventoryItemMessageType"] = InventoryItem, ["InventoryTrigger1MessageType"] = InventoryTrigger1, ["InventoryTrigger2MessageType"] = Container,
                ["RetainerNameMessageType"] = RetainerName, ["ServerDetectedAndInventorySendTriggerMessageType"] = ServerAndInventoryTrigger,
                ["MessageTypeChangeAreasCharacterName"] = CharacterName, ["MessageTypeChangeAreasServer"] = ChangeServer, ["MessageTypeDesynthResult"] = Desynth,
                ["CharacterNameStartIndex"] = 48,
            });
            /// <summary>
            /// Every send reports success, so no test here depends on how a failed send is handled.
            /// </summary>
            public Task<bool> SendData(Message message) { Messages.Add(message); return Task.FromResult(true); }
            public Task<bool> SendData(ComplexMessage message) { ComplexMessages.Add(message); return Task.FromResult(true); }
            public Task SendMessageBundle(MessageBundle bundle) { Bundles.Add((bundle.LastRetainer, bundle.Messages.Select(m => m.MessageType).ToArray())); return Task.CompletedTask; }
        }

        private readonly RecordingApi api = new RecordingApi();
        /// <summary>
        /// Subject.OnNext delivers synchronously, so a segment has reached the gatherer by the time
        /// Receive runs the queue.
        /// </summary>
        private readonly Subject<ProcessTcpMessage<FFXIVMessage>> messages = new Subject<ProcessTcpMessage<FFXIVMessage>>();
        private readonly BackgroundTaskQueue queue = new BackgroundTaskQueue();
        private readonly HandedInConnectionChanges connections = new HandedInConnectionChanges();
        private readonly FFXIVMessageGatherer monitor;
        /// <summary>
        /// The connection every segment is tagged with, since Receive always uses it.
        /// </summary>
        private readonly TcpConnectionDescription connection = new TcpConnectionDescription(7, "ffxiv", IPAddress.Loopback, 50000, IPAddress.Loopback, 55000);

        public FFMessageHandlerTests()
        {
            monitor = new FFXIVMessageGatherer(NullLogger<FFXIVMessageGatherer>.Instance, messages, connections, queue);
        }

        /// <summary>
        /// As the start does: the handler first, then the monitor; then the game connects.
        /// </summary>
        private FFMessageHandler Handler(Guid? clientId = null)
        {
            // InventorySendEnabled starts true, so the inventory test only needs
            // DisableInventorySend for the off case; a null clientId gets a fresh Guid.
            var handler = new FFMessageHandler(Options.Create(new FFMessageHandlerLocalOptions { ClientId = clientId ?? Guid.NewGuid(), ApplicationVersion = 1, InventorySendEnabled = true }),
                new FFXIVWorldProvider(), monitor, api, NullLogger<FFMessageHandler>.Instance);
            monitor.Start();
            // The connection is announced after Start and before any segment is pushed.
            connections.Changes.OnNext(new ProcessTcpConnectionChange(Guid.NewGuid(), connection, ConnectionChangeType.ConnectionAdded));
            return handler;
        }

        /// <summary>
        /// Field helpers: UTF-8 text, or a short in the machine's byte order, at an offset counted
        /// from the segment's start.
        /// </summary>
        private static (int, byte[]) Text(int offset, string text) => (offset, Encoding.UTF8.GetBytes(text));
        private static (int, byte[]) Short(int offset, short value) => (offset, BitConverter.GetBytes(value));

        /// <summary>
        /// A segment of the given type and length, with the given bytes at their offsets in it.
        /// </summary>
        private Task Receive(int type, int length = 48, params (int Offset, byte[] Bytes)[] fields)
        {
            // The data begins 32 bytes into the segment, so a length of 48 leaves 16 data bytes,
            // and Text(64, ...) in an 80-byte segment lands at data index 32.
            var data = new byte[length - 32];
            foreach (var (offset, bytes) in fields)
            {
                bytes.CopyTo(data, offset - 32);
            }
            // Every test segment arrives as incoming.
            messages.OnNext(new ProcessTcpMessage<FFXIVMessage>(connection, MessageDirection.Incoming, (FFXIVMessage)Wire.Segment((short)type, 0, data)));
            // Runs the work queued for this segment, so the handler has acted before the test
            // asserts; an exception from that work surfaces here.
            return queue.RunQueued();
        }

        private async Task ServerAndCharacterAreKnown()
        {
            // The server name goes at offset 64 of an 80-byte ChangeServer segment, and the
            // character name at 48, the CharacterNameStartIndex.
            await Receive(ChangeServer, 80, Text(64, "Adamantoise"));
            await Receive(CharacterName, 64, Text(48, "Example"));
        }

        [Fact]
        public async Task AMarketMessageIsSentOnceTheServerIsKnownAndRaisesItemDataSent()
        {
            Handler();
            int itemDataSent = 0;
            monitor.ItemDataSent += (sender, args) => itemDataSent++;

            // A market message that arrives before the server is known is not sent, not even
            // later; Single shows that only the second one went out.
            await Receive(Market);
            Assert.Empty(api.Messages);
            await Receive(ChangeServer, 80, Text(64, "Adamantoise"));
            await Receive(Market);

            Assert.Equal(("Adamantoise", Market), (api.Messages.Single().Server, api.Messages.Single().MessageType));
            // ItemDataSent fires once, for the one sent message.
            Assert.Equal(1, itemDataSent);
        }

        [Fact]
        public async Task ACompositeHeaderOfElevenEntriesWaitsForTwoDataParts()
        {
            Handler();
            await Receive(ChangeServer, 80, Text(64, "Adamantoise"));

            // Byte 43 holds the entry count; with 11 entries, the test expects the composite to
            // wait for two data parts.
            await Receive(Composite, 48, (43, new byte[] { 11 }));
            await Receive(CompositeData);
            // After one part nothing is sent; the second part completes it, and the composite goes
            // out as one ComplexMessage holding the header and both parts.
            Assert.Empty(api.ComplexMessages);
            await Receive(CompositeData);

            var sent = api.ComplexMessages.Single();
            Assert.Equal(Composite, sent.Header.MessageType);
            Assert.Equal(new[] { CompositeData, CompositeData }, sent.Messages.Select(m => m.MessageType));
        }

        [Fact]
        public async Task TheInventoryGoesOutOnTrigger1OnceCharacterAndServerAreKnownAndNotWhenDisabled()
        {
            var handler = Handler();
            await Receive(ChangeServer, 80, Text(64, "Adamantoise"));
            // With only the server known, the trigger sends nothing, and the item before it is not
            // kept: the first bundle holds only the item received after the character name.
            await Receive(InventoryItem);
            await Receive(InventoryTrigger1);
            Assert.Empty(api.Bundles);

            await Receive(CharacterName, 64, Text(48, "Example"));
            await Receive(InventoryItem);
            await Receive(InventoryTrigger1);
            // After DisableInventorySend, the third item and trigger pair produces no bundle.
            handler.DisableInventorySend();
            await Receive(InventoryItem);
            await Receive(InventoryTrigger1);

            Assert.Equal(new[] { new[] { InventoryItem, InventoryTrigger1 }, new[] { InventoryItem, InventoryTrigger1 } }, api.Bundles.Select(b => b.Types));
        }

        [Fact]
        public async Task Trigger2SendsOnlyWithARetainerNameAndKeepsListedContainersOnly()
        {
            Handler();
            await ServerAndCharacterAreKnown();

            // The container id goes at offset 40. The only bundle holds two Container messages and
            // the retainer name, so the 20000 one is left out, and nothing goes out until a
            // retainer name has been seen.
            await Receive(Container, 48, (40, BitConverter.GetBytes(20000)));
            Assert.Empty(api.Bundles);
            await Receive(Container, 48, (40, BitConverter.GetBytes(1234)));
            // The retainer name text goes at offset 53 of a 64-byte segment.
            await Receive(RetainerName, 64, Text(53, "Retainer"));
            await Receive(Container, 48, (40, BitConverter.GetBytes(2001)));

            Assert.Equal("Retainer", api.Bundles.Single().LastRetainer);
            Assert.Equal(new[] { Container, RetainerName, Container }, api.Bundles.Single().Types);
        }

        [Fact]
        public async Task ACharacterNameMessageWithNoNameAfterTheSessionFinishedStillSetsTheServerFromItsWorldId()
        {
            Handler();
            // Receive still tags the segment with the removed connection, yet the assertion reads
            // the player info of the new one.
            connections.Changes.OnNext(new ProcessTcpConnectionChange(Guid.NewGuid(), connection, ConnectionChangeType.ConnectionRemoved));
            var other = new TcpConnectionDescription(7, "ffxiv", IPAddress.Loopback, 50001, IPAddress.Loopback, 55000);
            connections.Changes.OnNext(new ProcessTcpConnectionChange(Guid.NewGuid(), other, ConnectionChangeType.ConnectionAdded));

            // Carries no name text, only world id 73 at offset 36, which the world provider
            // resolves to Adamantoise according to the assertion.
            await Receive(CharacterName, 64, Short(36, 73));

            Assert.Equal("Adamantoise", monitor.GetPlayerInfo(other).Server);
            // Without a character name, no inventory bundle goes out.
            Assert.Empty(api.Bundles);
        }

        [Fact]
        public async Task TheServerIsTakenFromWorldIdAt62OnlyWhen74Holds4096()
        {
            Handler();

            // The same world id 73 at offset 62 leaves the server unset when offset 74 holds 4095;
            // only 4096 sets it.
            await Receive(ServerAndInventoryTrigger, 80, Short(62, 73), Short(74, 4095));
            Assert.Null(monitor.GetPlayerInfo(connection).Server);
            await Receive(ServerAndInventoryTrigger, 80, Short(62, 73), Short(74, 4096));
            Assert.Equal("Adamantoise", monitor.GetPlayerInfo(connection).Server);
        }

        [Fact]
        public async Task ADesynthResultIsSentOnlyWhenEnabled()
        {
            var handler = Handler();
            await ServerAndCharacterAreKnown();

            // Desynth results are off by default: the first one is dropped, and the one after
            // SetDesynth(true) is the only message sent.
            await Receive(Desynth);
            handler.SetDesynth(true);
            await Receive(Desynth);

            Assert.Equal(Desynth, api.Messages.Single().MessageType);
        }

        [Fact]
        public async Task ADefaultClientIdSendsNothing()
        {
            Handler(Guid.Empty);
            await Receive(ChangeServer, 80, Text(64, "Adamantoise"));

            // With an empty ClientId, the queued work for the market message throws
            // InvalidOperationException, which comes out of Receive, and nothing is recorded.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Receive(Market));
            Assert.Empty(api.Messages);
        }
    }
}
