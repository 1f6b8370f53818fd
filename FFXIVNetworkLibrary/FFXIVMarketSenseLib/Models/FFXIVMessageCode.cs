/*
 * Enum giving each message kind a fixed code from 0x01 to 0x0F, covering market, retainer,
 * inventory and area-change data.
 */
using System.Collections.Immutable;

namespace FFXIVMarketSenseLib.Models
{
    public enum FFXIVMessageCode
    {
        /// <summary>
        /// Numbering starts at one, so this enum's default value of zero matches no named member.
        /// </summary>
        SelectedItemNumberOfPriceResults = 0x01,
        ItemPriceData = 0x02,
        ItemPriceHistory = 0x03,
        ItemSearchResults = 0x04,
        InventoryItem = 0x05,
        ItemForSaleRetainer = 0x06,
        ItemContainer = 0x07,
        RetainerName = 0x08,
        RetainerCrystal = 0x09,
        SaleNotification = 0x0A,
        Desynth = 0x0B,
        MessageTypeStoreInBundleTrigger1 = 0x0C,

        ChangeServer = 0x0D,
        ChangeAreaCharacterName = 0x0E,
        ChangeAreasServer = 0x0F
    }
}
