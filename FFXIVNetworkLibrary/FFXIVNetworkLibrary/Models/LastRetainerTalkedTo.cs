/*
 * Holds one retainer name, set by the constructor and read-only afterwards.
 */
namespace FFXIVNetworkLibrary.Models
{
    public class LastRetainerTalkedTo
    {
        public LastRetainerTalkedTo(string retainerName)
        {
            RetainerName = retainerName;
        }

        public string RetainerName { get; }

        public override string ToString()
        {
            // No space follows the colon, so the name Ana prints as "Last Retainer Talked To:Ana".
            return "Last Retainer Talked To:" + RetainerName;
        }
    }
}
