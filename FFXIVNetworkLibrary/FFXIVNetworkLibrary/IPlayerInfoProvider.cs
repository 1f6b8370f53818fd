/*
 * Lookup that returns the character name and server for a given process id.
 */
using FFXIVNetworkLibrary.Models;

namespace FFXIVNetworkLibrary
{
    public interface IPlayerInfoProvider
    {
        PlayerInfo GetPlayerInfo(int processId);
    }
}
