/*
 * Turns captured game network messages into uploads to a remote API, picking what to do with each
 * message by its numeric type. The type-to-action table is built from message codes fetched from
 * the API, and the constructor registers HandleMessage with the monitor so every captured message
 * is dispatched through that table. Monitor session events create and remove two objects per
 * session. A MessageBundle collects inventory-related messages until a trigger type sends it, and
 * a MessageHandler pairs a header message with its data segments before sending them together.
 * Other actions send single messages at once, or read server, character and retainer names from
 * fixed payload offsets and store them on the monitor for later messages.
 */
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Models;
using FFXIVMarketSenseLib.Options;
using FFXIVNetworkLibrary.Models;
using FFXIVNetworkTrafficAnalyzer.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkTrafficAnalyzer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Handlers
{
    /// <summary>
    /// Disposing unregisters HandleMessage from the monitor.
    /// </summary>
    public sealed class FFMessageHandler : IDisposable
    {
        /// <summary>
        /// Message types that make StoreInMessageBundle check whether to send the session's bundle.
        /// RegisterTriggers refills it each time new codes are applied.
        /// </summary>
        private readonly HashSet<int> SendTriggers;
        private readonly IApiAccess API;
        private readonly IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> _monitor;
        private readonly IProcessInfoProvider processInfoProvider;
        private readonly IFFXIVWorldProvider worldProvider;

        public Guid ClientId { get; }

        public int ApplicationVersion { get; }

        /// <summary>
        /// Null until the first successful UpdateMessageCodes. Handlers read it without a null
        /// check, which works because HandleMessage only dispatches types found in the table built
        /// from these same codes.
        /// </summary>
        private FFMessageHandlerOptions MessageCodes { get; set; }

        private readonly IDisposable RegistrationHandler;

        /// <summary>
        /// Both flags default to false. inventorySendEnabled gates only SendMessageBundle, and
        /// desynthSendEnabled gates only SendDesynthMessage.
        /// </summary>
        private bool inventorySendEnabled;
        private bool desynthSendEnabled;
        private readonly ILogger _logger;

        public void SetDesynth(bool value) => desynthSendEnabled = value;

        public void EnableInventorySend() => inventorySendEnabled = true;
        public void DisableInventorySend() => inventorySendEnabled = false;

        /// <summary>
        /// Both dictionaries are keyed by session id and filled and emptied by the monitor's
        /// session events.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, MessageHandler> complexMessageHandlers = new ConcurrentDictionary<Guid, MessageHandler>();
        private readonly ConcurrentDictionary<Guid, MessageBundle> messageBundles = new ConcurrentDictionary<Guid, MessageBundle>();

        /// <summary>
        /// Starts as an empty lookup, so HandleMessage ignores every message until codes have been
        /// fetched and SetMessageActions replaces it.
        /// </summary>
        private ILookup<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> _messageActions = new Dictionary<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>>().ToLookup(a => a.Key, a => a.Value);

        public FFMessageHandler(IOptions<FFMessageHandlerLocalOptions> localOptions, IFFXIVWorldProvider worldProvider, IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> monitor, IApiAccess api, ILogger<FFMessageHandler> logger)
        {
            _logger = logger;
            ClientId = localOptions.Value.ClientId;
            inventorySendEnabled = localOptions.Value.InventorySendEnabled;

            if (localOptions.Value.ApplicationVersion != 0)
            {
                ApplicationVersion = localOptions.Value.ApplicationVersion;
            }

            SendTriggers = new HashSet<int>();
            API = api;
            complexMessageHandlers = new ConcurrentDictionary<Guid, MessageHandler>();
            _monitor = monitor;
            // The monitor object also serves as the process info provider, so session ids, player
            // info and names set through either field live in the same object.
            processInfoProvider = monitor;
            this.worldProvider = worldProvider;

            // GetOrAdd keeps an existing bundle and handler if a start event repeats for the same
            // session.
            monitor.SessionStarted += (obj, args) =>
            {
                messageBundles.GetOrAdd(args.SessionId, sessionId => new MessageBundle()
                {
                    AppVersion = ApplicationVersion,
                    ClientId = ClientId,
                    SessionId = sessionId,
                });

                complexMessageHandlers.GetOrAdd(args.SessionId, sessionId => new MessageHandler(api));
            };
            // On an existing bundle, server, character and last retainer are overwritten while its
            // collected messages are kept. A bundle is created here only if no session start was
            // seen.
            monitor.ServerDetected += (obj, args) =>
            {
                messageBundles.AddOrUpdate(args.SessionId, sessionId => new MessageBundle()
                {
                    ClientId = ClientId,
                    CharacterName = args.PlayerInfo.CharacterName,
                    Server = args.PlayerInfo.Server,
                    SessionId = sessionId,
                    LastRetainer = args.LastRetainerTalkedTo?.RetainerName,
                }, (guid, bundle) =>
                {
                    bundle.Server = args.PlayerInfo.Server;
                    bundle.CharacterName = args.PlayerInfo.CharacterName;
                    bundle.LastRetainer = args.LastRetainerTalkedTo?.RetainerName;
                    return bundle;
                });
            };
            // After removal, StoreInMessageBundle and the composite handlers find nothing for this
            // session id and drop its messages.
            monitor.SessionFinished += (obj, args) =>
            {
                messageBundles.TryRemove(args.SessionId, out _);
                complexMessageHandlers.TryRemove(args.SessionId, out _);
            };

            _logger.LogInformation("Retrieving message codes");
            // Not awaited, so registration below happens at once. Until the codes arrive,
            // HandleMessage finds no actions, and fetch failures are only logged inside
            // UpdateMessageCodes.
            UpdateMessageCodes();
            _logger.LogInformation("Registering Message Handlers");
            RegistrationHandler = _monitor.RegisterHandler(HandleMessage);
        }

        public async Task UpdateMessageCodes()
        {
            try
            {
                var data = await API.GetMessageCodes();
                _logger.LogInformation("Retrieved message codes");

                var options = new FFMessageHandlerOptions(data);
                // Codes equal to the current ones leave the action table and triggers untouched.
                if (MessageCodes != null && options.Equals(MessageCodes))
                {
                    return;
                }

                // MessageCodes is assigned before the action table, so any handler that becomes
                // reachable already sees the codes it reads.
                MessageCodes = options;
                SetMessageActions(options);
                RegisterTriggers(options);
                _logger.LogInformation("Registered Message codes");
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the previously applied codes and actions stay in
                // effect.
                _logger.LogError(ex, "Error Updating Message Codes");
            }
        }

        private void RegisterTriggers(FFMessageHandlerOptions options)
        {
            // Cleared first so trigger types from older codes do not linger.
            SendTriggers.Clear();
            SendTriggers.Add(options.InventoryTrigger1MessageType);
            SendTriggers.Add(options.ServerDetectedAndInventorySendTriggerMessageType);
            SendTriggers.Add(options.InventoryTrigger2MessageType);
            SendTriggers.Add(options.MessageTypeAreaChangeTrigger);
        }

        private async Task HandleMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            // One snapshot is taken so a concurrent SetMessageActions cannot change the actions
            // during this loop.
            var actions = GetMessageActions();

            if (!actions.Contains(messageType))
            {
                return;
            }

            // Option codes can share a value, and the lookup then holds several actions for that
            // type. They run one after another in the order listed in SetMessageActions. For
            // example, if InventoryItemMessageType equalled InventoryTrigger1MessageType,
            // StoreInMessageBundle would run twice per message.
            foreach (var action in actions[messageType])
            {
                await action(processMessage, messageType);
            }
        }

        private Message FromResponse(ProcessTcpMessage<FFXIVMessage> message, int messageType)
        {
            // Server and character come from the monitor's current player info and are null when
            // it has none, so callers check them before sending.
            var id = processInfoProvider.GetSessionId(message.ConnectionDescription);
            var playerInfo = processInfoProvider.GetPlayerInfo(message.ConnectionDescription);

            return new Message(
                playerInfo?.Server,
                playerInfo?.CharacterName,
                ClientId,
                id,
                messageType,
                message.Message.Timestamp,
                Convert.ToBase64String(message.Message.Payload.ToArray()), ApplicationVersion);
        }

        private async Task SendMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            CheckValidity();
            var dataMessage = FromResponse(processMessage, messageType);

            // Messages are dropped, not queued, until a server is known and the connection maps to
            // a session.
            if (dataMessage.Server != null && dataMessage.SessionId != Guid.Empty)
            {
                var status = await API.SendData(dataMessage);
                // Only a successful send of StandardMessage1Type is reported back to the provider.
                if (status && messageType == MessageCodes.StandardMessage1Type)
                {
                    processInfoProvider.NotifyItemDataSent(processMessage.ConnectionDescription);
                }
            }
        }

        private Task SendDesynthMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            if (desynthSendEnabled)
            {
                return SendMessageWithServerAndCharName(processMessage, messageType);
            }

            // With desynth sending off, the message is simply dropped.
            return Task.CompletedTask;
        }

        private async Task SendMessageWithServerAndCharName(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            CheckValidity();
            var dataMessage = FromResponse(processMessage, messageType);

            // Stricter than SendMessage: server and character name must both be non-blank.
            if (!string.IsNullOrWhiteSpace(dataMessage.Server) && dataMessage.SessionId != Guid.Empty && !string.IsNullOrWhiteSpace(dataMessage.CharacterName))
            {
                _ = await API.SendData(dataMessage);
            }
        }

        private async Task HandleRetainerName(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            // The retainer name is the UTF-8 text from offset 53 up to the first zero byte, or to
            // the payload end. The raw message is still stored in the bundle, where its type later
            // allows the InventoryTrigger2 send.
            var retainerName = Encoding.UTF8.GetString(processMessage.Message.Payload.Skip(53).TakeWhile(t => t != 0).ToArray());
            processInfoProvider.SetLastRetainer(processMessage.ConnectionDescription, retainerName);
            await StoreInMessageBundle(processMessage, messageType);
        }

        private async Task HandlePart1CompositeMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            CheckValidity();
            var dataMessage = FromResponse(processMessage, messageType);
            // Without a handler for the session, because no start was seen or it already finished,
            // the header is dropped.
            if (dataMessage.Server != null && dataMessage.SessionId != Guid.Empty && complexMessageHandlers.TryGetValue(dataMessage.SessionId, out var handler))
            {
                await handler.HandleHeader(dataMessage);
            }
        }

        private async Task HandlePart2CompositeMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            CheckValidity();
            var dataMessage = FromResponse(processMessage, messageType);

            // Data parts are handed to the same per-session handler that received the header.
            if (dataMessage.Server != null && dataMessage.SessionId != Guid.Empty && complexMessageHandlers.TryGetValue(dataMessage.SessionId, out var handler))
            {
                await handler.HandleMessages(dataMessage);
            }
        }

        private async Task StoreInMessageBundle(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            var sessionId = processInfoProvider.GetSessionId(processMessage.ConnectionDescription);
            if (!messageBundles.TryGetValue(sessionId, out var messageBundle) || messageBundle == null)
            {
                return;
            }

            // Every message reaching this point is kept in the bundle, whether or not it triggers
            // a send.
            messageBundle.Add(processMessage);

            if (SendTriggers.Contains(messageType))
            {
                var options = MessageCodes;
                var inventoryTrigger1 = options.InventoryTrigger1MessageType;
                var inventoryTrigger2 = options.InventoryTrigger2MessageType;
                var retainerNameMessageType = options.RetainerNameMessageType;

                // InventoryTrigger1 always sends. InventoryTrigger2 sends only once a
                // retainer-name message is in the bundle. Other trigger types, such as
                // MessageTypeAreaChangeTrigger, are stored but send nothing here.
                if (messageType == inventoryTrigger1 || (messageType == inventoryTrigger2 && messageBundle.Messages.Any(t => t.MessageType == retainerNameMessageType)))
                {
                    await SendMessageBundle(messageBundle);
                }

                // The bundle is reset only when it has a non-empty character name. Without one
                // SendMessageBundle cannot have sent, so the collected messages are kept for a
                // later trigger.
                if (!string.IsNullOrEmpty(messageBundle.CharacterName))
                {
                    if (messageType == inventoryTrigger1 || (messageType == inventoryTrigger2 && messageBundle.Messages.Any(t => t.MessageType == retainerNameMessageType)))
                    {
                        messageBundle.Reset();
                    }
                }
            }
        }

        private async Task SendMessageBundle(MessageBundle bundle)
        {
            if (string.IsNullOrWhiteSpace(bundle.Server) || string.IsNullOrWhiteSpace(bundle.CharacterName))
            {
                return;
            }

            // Sending also needs inventory sending enabled and at least one message. Otherwise
            // nothing is sent, though the caller may still reset the bundle.
            if (inventorySendEnabled && bundle.Messages.Count() > 0)
            {
                await API.SendMessageBundle(bundle);
            }
        }

        private async Task HandleContainerMessage(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            // Only payloads of exactly 48 bytes are examined. The four Int32 values read from
            // offset 32 cover bytes 32 to 47, and the third is the container type.
            if (processMessage.Message.Payload.Length == 48)
            {
                using var reader = new BinaryReader(new MemoryStream(processMessage.Message.Payload.Skip(32).ToArray()));
                //other side containers - inventory
                _ = reader.ReadInt32();
                _ = reader.ReadInt32();
                var containerTypeId = reader.ReadInt32();
                _ = reader.ReadInt32();

                // Messages whose container type is not in this list are ignored and never stored.
                if (!new List<int>()
                {
                    2001,
                    20002,
                    20000,
                    20001
                }.Contains(containerTypeId))
                {
                    return;
                }

                await StoreInMessageBundle(processMessage, messageType);
            }
        }

        private Task ChangeServer(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            // At least 65 bytes guarantee one byte at offset 64, where the server name text
            // begins.
            if (processMessage.Message.Payload.Length < 65)
            {
                return Task.CompletedTask;
            }

            var serverData = processMessage.Message.Payload.Skip(64).TakeWhile(t => t != 0).ToArray();
            var serverName = Encoding.UTF8.GetString(serverData);
            _monitor.SetServer(processMessage.ConnectionDescription, serverName);

            return Task.CompletedTask;
        }

        private async Task ChangeCharacterName(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            if (processMessage.Message.Payload.Length < MessageCodes.CharacterNameStartIndex)
            {
                return;
            }

            var data = processMessage.Message.Payload.ToArray();
            // The name is taken only when the Int32 values at offsets 4 and 8 are equal. Otherwise
            // the message is ignored.
            var num = BitConverter.ToInt32(data, 4);
            var num2 = BitConverter.ToInt32(data, 8);

            if (num == num2)
            {
                var nameData = data.Skip(MessageCodes.CharacterNameStartIndex).TakeWhile(t => t != 0).ToArray();
                var newChar = Encoding.UTF8.GetString(nameData);
                _monitor.SetCharacterName(processMessage.ConnectionDescription, newChar);

                var sessionId = processInfoProvider.GetSessionId(processMessage.ConnectionDescription);
                messageBundles.TryGetValue(sessionId, out var messageBundle);
                // The session's character name is only filled in when it is still null, so a name
                // that is already set is kept. A session with no bundle has none to fill or send.
                messageBundle?.CharacterName ??= newChar;
                // The Int16 at offset 36 is looked up as a world id. An unknown id leaves the
                // server unchanged.
                var id = BitConverter.ToInt16(data, 36);

                var world = worldProvider.GetWorldById(id);
                if (world != null)
                {
                    processInfoProvider.SetServer(processMessage.ConnectionDescription, world.Name);
                }
                // Collected messages are sent under the name now known, and the bundle is cleared
                // whether or not a send occurred.
                if (messageBundle != null)
                {
                    await SendMessageBundle(messageBundle);
                    messageBundle.Reset();
                }
            }
        }

        private Task ChangeServerAndCharacterName(ProcessTcpMessage<FFXIVMessage> processMessage, int messageType)
        {
            // The payload must reach 76 bytes so the Int16 at offset 74 can be read. Messages
            // where that value is not 4096 are ignored.
            if (processMessage.Message.Payload.Length < 76)
            {
                return Task.CompletedTask;
            }

            var data = processMessage.Message.Payload.ToArray();
            var ver = BitConverter.ToInt16(data, 74);

            if (ver != 4096)
            {
                return Task.CompletedTask;
            }

            var id = BitConverter.ToInt16(data, 62);
            var world = worldProvider.GetWorldById(id);
            if (world != null)
            {
                processInfoProvider.SetServer(processMessage.ConnectionDescription, world.Name);
            }
            // The character name is read from offset 108 up to the first zero byte. A payload
            // ending before 108 gives an empty name, which is still stored.
            var nameData = data.Skip(108).TakeWhile(t => t != 0).ToArray();
            var newChar = Encoding.UTF8.GetString(nameData);

            processInfoProvider.SetCharacterName(processMessage.ConnectionDescription, newChar);

            return Task.CompletedTask;
        }

        private void CheckValidity()
        {
            // ClientId is fixed at construction, so with an empty Guid every send path throws, and
            // the exception propagates out of HandleMessage.
            if (ClientId == default)
            {
                throw new InvalidOperationException("Invalid client id");
            }
        }

        private void SetMessageActions(FFMessageHandlerOptions options)
        {
            // Each entry pairs an option code with its action. ToLookup groups entries by code and
            // keeps their listed order.
            var actions = new List<(int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>)>()
            {
                (options.StandardMessage1Type, SendMessage),
                (options.CompositeMessageHeaderMessageType, HandlePart1CompositeMessage),
                (options.CompositeMessageDataMessageType, HandlePart2CompositeMessage),
                (options.InventoryItemMessageType, StoreInMessageBundle),
                (options.InventoryTrigger1MessageType, StoreInMessageBundle),
                (options.InventoryTrigger2MessageType, HandleContainerMessage),
                (options.MessageTypeRetainerCrystals, StoreInMessageBundle),
                (options.RetainerNameMessageType, HandleRetainerName),
                (options.MessageTypeRetainerForSaleItems, StoreInMessageBundle),
                (options.MessageTypeAreaChangeTrigger, StoreInMessageBundle),
                (options.MessageTypeChangeAreasServer, ChangeServer),
                (options.ServerDetectedAndInventorySendTriggerMessageType, ChangeServerAndCharacterName),
                (options.MessageTypeChangeAreasCharacterName, ChangeCharacterName),
                (options.MessageTypeSaleNotification, SendMessageWithServerAndCharName),
                (options.MessageTypeDesynthResult, SendDesynthMessage),
            };

            // Assigning a new lookup replaces the whole table at once, so HandleMessage sees
            // either the old table or the new one, never a mix.
            _messageActions = actions.ToLookup(a => a.Item1, a => a.Item2);
        }

        private ILookup<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> GetMessageActions() => _messageActions;

        public void Dispose()
        {
            RegistrationHandler?.Dispose();
        }

        /// <summary>
        /// Assembles one composite message per session: a header says how many data messages
        /// follow, and once that many have arrived they are sent together with the header.
        /// </summary>
        private class MessageHandler
        {
            private class SegmentedDataHandler
            {
                public Message MessageHeader { get; }

                public Queue<Message> QueuedMessages { get; }

                /// <summary>
                /// Number of data messages that completes this header. Zero means the header is
                /// sent alone.
                /// </summary>
                public int ExpectedMessageCount { get; }

                private SegmentedDataHandler(Message header, int expectedMessageCount)
                {
                    MessageHeader = header;
                    QueuedMessages = new Queue<Message>();
                    ExpectedMessageCount = expectedMessageCount;
                }

                public static SegmentedDataHandler CreateHandler(Message header)
                {
                    var data = Convert.FromBase64String(header.Data);

                    // Headers whose first Int32 is 32 or less carry no count and expect no data
                    // messages.
                    if (BitConverter.ToInt32(data, 0) > 32)
                    {
                        var count = data[43];
                        // The byte at offset 43 becomes a message count by rounding up in tens.
                        // For example, 25 gives (24 / 10) + 1 = 3, 10 gives 1, 11 gives 2 and 0
                        // gives 0.
                        var expectedCount = count == 0 ? 0 : ((count - 1) / 10) + 1;
                        return new SegmentedDataHandler(header, expectedCount);
                    }

                    return new SegmentedDataHandler(header, 0);
                }

                /// <summary>
                /// Static, so every SegmentedDataHandler shares this one lock around its queue.
                /// </summary>
                private static readonly object SyncObject = new object();

                public bool AddMessage(Message message)
                {
                    lock (SyncObject)
                    {
                        QueuedMessages.Enqueue(message);
                        // True only for the message that brings the queue exactly to the expected
                        // count.
                        return ExpectedMessageCount == QueuedMessages.Count;
                    }
                }
            }

            private IApiAccess API;

            private SegmentedDataHandler Handler { get; set; }

            public MessageHandler(IApiAccess api)
            {
                API = api;
            }

            public async Task HandleHeader(Message message)
            {
                var handler = SegmentedDataHandler.CreateHandler(message);
                // A new header replaces the previous one, and data messages still queued for the
                // old one are discarded with it.
                lock (SyncObject)
                {
                    Handler = handler;
                }

                // A header expecting no data is sent at once with an empty list.
                if (handler.ExpectedMessageCount == 0)
                {
                    await API.SendData(new ComplexMessage(handler.MessageHeader, Enumerable.Empty<Message>()));
                }
            }

            public async Task HandleMessages(Message message)
            {
                SegmentedDataHandler handler;
                lock (SyncObject)
                {
                    handler = Handler;
                }

                // Data messages that arrive before any header are dropped.
                if (handler == null)
                {
                    return;
                }

                if (handler.AddMessage(message))
                {
                    await API.SendData(new ComplexMessage(handler.MessageHeader, handler.QueuedMessages));
                    // The queue is emptied only after the send completes, so counting starts again
                    // from zero.
                    handler.QueuedMessages.Clear();
                }
            }

            /// <summary>
            /// Static, so one lock is shared by every MessageHandler. It guards only reads and
            /// writes of Handler.
            /// </summary>
            private static object SyncObject = new object();
        }
    }
}
