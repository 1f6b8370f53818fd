/*
 * Declares per-connection session tracking in which every member is keyed by a
 * TcpConnectionDescription. Setters record the character name, server and last retainer for a
 * connection, and getters return its session Guid and PlayerInfo. Events announce session start
 * and finish, server detection and item data being sent.
 */
using FFXIVNetworkLibrary.Models;
using NetworkTrafficAnalyzer;
using System;
using System.Collections.Immutable;

namespace FFXIVMarketSenseLib.Interfaces
{
    public interface IProcessInfoProvider
    {
        event EventHandler<SessionEventArgs> SessionStarted;
        event EventHandler<SessionEventArgs> SessionFinished;
        event EventHandler<SessionEventArgs> ServerDetected;
        event EventHandler<ItemDataSentEventArgs> ItemDataSent;
        void SetCharacterName(TcpConnectionDescription description, string characterName);
        void SetServer(TcpConnectionDescription description, string server);
        void SetLastRetainer(TcpConnectionDescription description, string retainer);
        Guid GetSessionId(TcpConnectionDescription description);
        PlayerInfo GetPlayerInfo(TcpConnectionDescription connection);
        void NotifyItemDataSent(TcpConnectionDescription connection);
    }
}
