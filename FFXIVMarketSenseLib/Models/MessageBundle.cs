/*
 * Mutable accumulator of FFXIVMessage objects for one session, alongside settable server,
 * character, last retainer, client, session and version fields. Add appends a message and, when
 * its type is 375, bumps a separate counter. Reset and ResetMessage375 clear the list and the
 * counter independently, so a full reset needs both calls.
 */
using FFXIVNetworkTrafficAnalyzer.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FFXIVMarketSenseLib.Models
{
    public class MessageBundle
    {
        public string Server
        {
            get;
            set;
        }

        public string CharacterName
        {
            get;
            set;
        }

        public string LastRetainer
        {
            get;
            set;
        }

        public Guid ClientId
        {
            get;
            set;
        }

        public Guid SessionId
        {
            get;
            set;
        }

        public int AppVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Exposes the live list itself; after Reset, an enumerable obtained earlier still points
        /// to the old list rather than the new one.
        /// </summary>
        public IEnumerable<FFXIVMessage> Messages
        {
            get
            {
                return this.messages;
            }
        }

        /// <summary>
        /// Messages are kept in arrival order, duplicates included; only type 375 affects the
        /// counter.
        /// </summary>
        public void Add(FFXIVMessage message)
        {
            this.messages.Add(message);

            if (message.MessageType == 375)
                message375Count++;
        }

        /// <summary>
        /// Replaces the list instead of clearing it and leaves message375Count untouched.
        /// </summary>
        public void Reset()
        {
            this.messages = new List<FFXIVMessage>();
        }

        public void ResetMessage375()
        {
            message375Count = 0;
        }

        /// <summary>
        /// Left out of Json.NET output, while the read-only Messages list is still serialised.
        /// </summary>
        [JsonIgnore]
        public int Message375Count
        {
            get
            {
                return message375Count;
            }
        }

        private int message375Count = 0;

        private IList<FFXIVMessage> messages = 
            new List<FFXIVMessage>();
    }
}
