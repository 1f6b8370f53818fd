/*
 * Holds the settings for a client id, an application version number and a switch for sending
 * inventory.
 */
using System;

namespace FFXIVMarketSenseLib.Options
{
    public class FFMessageHandlerLocalOptions
    {
        public Guid ClientId { get; set; }
        public int ApplicationVersion { get; set; }
        public bool InventorySendEnabled { get; set; }
    }
}
