/*
 * Event argument types for session activity: SessionEventArgs carries the game process id, session
 * Guid, player details and last retainer talked to, while ItemDataSentEventArgs carries only the
 * session Guid.
 */
using FFXIVNetworkLibrary.Models;
using System;

namespace FFXIVMarketSenseLib.Interfaces
{
    public class SessionEventArgs : EventArgs
    {
        public int ProcessId
        {
            get;
            set;
        }

        public Guid SessionId
        {
            get;
            set;
        }

        public PlayerInfo PlayerInfo
        {
            get;
            set;
        }

        public LastRetainerTalkedTo LastRetainerTalkedTo
        {
            get;
            set;
        }
    }

    public class ItemDataSentEventArgs : EventArgs
    {
        public Guid SessionId
        {
            get;
            set;
        }
    }
}
