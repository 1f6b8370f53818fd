/*
 * Immutable record of one message: server, character name, client and session ids, an integer
 * message type, a long epoch value, a string payload and the app version. Every property is set
 * once by the constructor, and ToJson turns the whole record into JSON text.
 */
using Newtonsoft.Json;
using System;

namespace FFXIVMarketSenseLib.Models
{
    public class Message
    {
        public string Server
        {
            get;
        }

        public string CharacterName
        {
            get;
        }

        public Guid ClientId
        {
            get;
        }

        public Guid SessionId
        {
            get;
        }

        public int MessageType
        {
            get;
        }

        public long Epoch
        {
            get;
        }

        public string Data
        {
            get;
        }

        public int AppVersion
        {
            get;
        }

        /// <summary>
        /// Order is server, character, client id, session id, type, epoch, data, version;
        /// FFXIVMarketSenseMessage takes the ids first, so positional calls must not be copied
        /// between the two.
        /// </summary>
        public Message(string server,
            string characterName,
            Guid clientId,
            Guid sessionId,
            int messageType,
            long epoch,
            string data,
            int appVersion)
        {
            this.MessageType = messageType;
            this.Epoch = epoch;
            this.Data = data;
            this.Server = server;
            this.CharacterName = characterName;
            this.ClientId = clientId;
            this.SessionId = sessionId;
            this.AppVersion = appVersion;
        }
        /// <summary>
        /// Json.NET writes each public property under its own name, Guids as strings;
        /// ComplexMessage.ToJson inserts this text unchanged.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
