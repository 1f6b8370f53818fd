/*
 * Immutable wrapper that tags one captured FFXIVMessage with the client id, session id, app
 * version, server name and character name it belongs to. Every property is get-only and set only
 * by the constructor.
 */
using FFXIVNetworkTrafficAnalyzer.Models;
using System;

namespace FFXIVMarketSenseLib.Models
{
    public class FFXIVMarketSenseMessage
    {
        public Guid ClientId
        {
            get;
        }

        public Guid SessionId
        {
            get;
        }

        public int AppVersion
        {
            get;
        }

        public string Server
        {
            get;
        }

        public string CharacterName
        {
            get;
        }

        public FFXIVMessage Message
        {
            get;
        }

        /// <summary>
        /// Parameter order puts the two Guids first, unlike Message, whose constructor starts with
        /// server and character name; positional callers must follow this order.
        /// </summary>
        public FFXIVMarketSenseMessage(Guid clientId, 
            Guid sessionId,
            int appVersion,
            string server, 
            string characterName, 
            FFXIVMessage message)
        {
            this.ClientId = clientId;
            this.SessionId = sessionId;
            this.AppVersion = appVersion;
            this.Server = server;
            this.CharacterName = characterName;
            this.Message = message;
        }
    }
}
