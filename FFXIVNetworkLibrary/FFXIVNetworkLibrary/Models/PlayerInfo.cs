/*
 * Read-only pairing of a character name and a server, set only through the constructor.
 */
namespace FFXIVNetworkLibrary.Models
{
    public class PlayerInfo
    {
        public PlayerInfo(string playerName, string server)
        {
            CharacterName = playerName;
            Server = server;
        }

        public string CharacterName { get; }
        public string Server { get; }

        public override string ToString()
        {
            // The server comes first, so server Alpha with character Kai prints as "Alpha:Kai".
            return Server + ":" + CharacterName;
        }
    }
}
