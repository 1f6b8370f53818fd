/*
 * Holds 15 integer message-type codes and a character-name start index, all get-only and fixed
 * once a constructor has run. The dictionary constructor reads each value by its property name,
 * turning any missing key into 0 and a missing or zero start index into 0x24C. The positional
 * constructor takes the 15 codes directly and sets no start index. Equals and GetHashCode both
 * cover exactly the 15 codes and leave out the start index, so two instances that differ only
 * there compare equal and share a hash.
 */
using System;
using System.Collections.Generic;

namespace FFXIVMarketSenseLib.Options
{
    public class FFMessageHandlerOptions
    {
        /// <summary>
        /// None of the properties has a setter, so an instance cannot change after construction,
        /// which keeps its hash stable while it sits in a dictionary or set.
        /// </summary>
        public int CompositeMessageHeaderMessageType { get; }
        public int CompositeMessageDataMessageType { get; }
        public int StandardMessage1Type { get; }
        public int InventoryItemMessageType { get; }
        public int InventoryTrigger1MessageType { get; }
        public int InventoryTrigger2MessageType { get; }
        public int RetainerNameMessageType { get; }
        public int ServerDetectedAndInventorySendTriggerMessageType { get; }
        public int MessageTypeRetainerCrystals { get; }
        public int MessageTypeChangeAreasCharacterName { get; }
        public int MessageTypeRetainerForSaleItems { get; }
        public int MessageTypeChangeAreasServer { get; }
        public int MessageTypeSaleNotification { get; }
        public int MessageTypeDesynthResult { get; }
        public int MessageTypeAreaChangeTrigger { get; }
        /// <summary>
        /// A position rather than a message type; it is set only by the dictionary constructor and
        /// takes part in neither Equals nor GetHashCode.
        /// </summary>
        public int CharacterNameStartIndex { get; }

        /// <summary>
        /// codes must not be null, because TryGetValue is called on it directly. Keys must match
        /// the property names exactly as the dictionary's comparer sees them, which for a default
        /// Dictionary&lt;string, int&gt; means case-sensitively; extra keys are ignored.
        /// </summary>
        public FFMessageHandlerOptions(IDictionary<string, int> codes)
        {
            // TryGetValue sets the out variable to 0 when the key is absent and its bool result is
            // discarded, so a missing or misspelled key quietly yields a code of 0 rather than an
            // error.
            codes.TryGetValue("CompositeMessageHeaderMessageType", out var compMsgHdrType);
            codes.TryGetValue("CompositeMessageDataMessageType", out var compMsgDtType);
            codes.TryGetValue("StandardMessage1Type", out var stdMsg1Type);
            codes.TryGetValue("InventoryItemMessageType", out var invItmMsgType);
            codes.TryGetValue("InventoryTrigger1MessageType", out var invTgr1MsgType);
            codes.TryGetValue("InventoryTrigger2MessageType", out var invTgr2MsgType);
            codes.TryGetValue("RetainerNameMessageType", out var rtrNameMsgType);
            codes.TryGetValue("ServerDetectedAndInventorySendTriggerMessageType", out var svrDtInvTgrMsgType);
            codes.TryGetValue("MessageTypeRetainerCrystals", out var retCrystalsType);
            codes.TryGetValue("MessageTypeChangeAreasCharacterName", out var chgArcMsgType);
            codes.TryGetValue("MessageTypeRetainerForSaleItems", out var sleItmsType);
            codes.TryGetValue("MessageTypeChangeAreasServer", out var chgArsSrvMsgType);
            codes.TryGetValue("MessageTypeSaleNotification", out var sleNotfnType);
            codes.TryGetValue("MessageTypeDesynthResult", out var desynthResType);
            codes.TryGetValue("MessageTypeAreaChangeTrigger", out var areaChangeType);
            codes.TryGetValue("CharacterNameStartIndex", out var charNameInx);

            this.CompositeMessageHeaderMessageType = compMsgHdrType;
            this.CompositeMessageDataMessageType = compMsgDtType;
            this.StandardMessage1Type = stdMsg1Type;
            this.InventoryItemMessageType = invItmMsgType;
            this.InventoryTrigger1MessageType = invTgr1MsgType;
            this.InventoryTrigger2MessageType = invTgr2MsgType;
            this.RetainerNameMessageType = rtrNameMsgType;
            this.ServerDetectedAndInventorySendTriggerMessageType = svrDtInvTgrMsgType;
            this.MessageTypeRetainerCrystals = retCrystalsType;
            this.MessageTypeChangeAreasCharacterName = chgArcMsgType;
            this.MessageTypeRetainerForSaleItems = sleItmsType;
            this.MessageTypeChangeAreasServer = chgArsSrvMsgType;
            this.MessageTypeSaleNotification = sleNotfnType;
            this.MessageTypeDesynthResult = desynthResType;
            this.MessageTypeAreaChangeTrigger = areaChangeType;
            // Zero stands for both an absent key and an explicit 0, and either one becomes 0x24C;
            // for example, a dictionary without this key gives 0x24C, while one mapping it to
            // 0x250 keeps 0x250.
            this.CharacterNameStartIndex = charNameInx == 0 ? 0x24C : charNameInx;
        }

        /// <summary>
        /// Sets only the 15 message-type codes, so CharacterNameStartIndex stays at the int default
        /// of 0 here; only the dictionary constructor supplies 0x24C. Because the start index is
        /// outside equality, an instance built this way can equal one built from a dictionary.
        /// </summary>
        public FFMessageHandlerOptions(int compositeMessageHeaderMessageType,
            int compositeMessageDataMessageType,
            int standardMessage1Type,
            int inventoryItemMessageType,
            int inventoryTrigger1MessageType,
            int inventoryTrigger2MessageType,
            int retainerNameMessageType,
            int serverDetectedAndInventorySendTriggerMessageType,
            int messageTypeRetainerCrystals,
            int messageTypeChangeAreasCharacterName,
            int messageTypeRetainerForSaleItems,
            int messageTypeChangeAreasServer,
            int messageTypeSaleNotification,
            int messageTypeDesynthResult,
            int messageTypeAreaChangeTrigger)
        {
            this.CompositeMessageHeaderMessageType = compositeMessageHeaderMessageType;
            this.CompositeMessageDataMessageType = compositeMessageDataMessageType;
            this.StandardMessage1Type = standardMessage1Type;
            this.InventoryItemMessageType = inventoryItemMessageType;
            this.InventoryTrigger1MessageType = inventoryTrigger1MessageType;
            this.InventoryTrigger2MessageType = inventoryTrigger2MessageType;
            this.RetainerNameMessageType = retainerNameMessageType;
            this.ServerDetectedAndInventorySendTriggerMessageType = serverDetectedAndInventorySendTriggerMessageType;
            this.MessageTypeRetainerCrystals = messageTypeRetainerCrystals;
            this.MessageTypeChangeAreasCharacterName = messageTypeChangeAreasCharacterName;
            this.MessageTypeRetainerForSaleItems = messageTypeRetainerForSaleItems;
            this.MessageTypeChangeAreasServer = messageTypeChangeAreasServer;
            this.MessageTypeSaleNotification = messageTypeSaleNotification;
            this.MessageTypeDesynthResult = messageTypeDesynthResult;
            this.MessageTypeAreaChangeTrigger = messageTypeAreaChangeTrigger;
        }

        /// <summary>
        /// Requires the exact same runtime type, so a subclass instance never equals a base
        /// instance even with matching codes; a null argument or a different type returns false
        /// before the cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null ||
                this.GetType() != obj.GetType())
            {
                return false;
            }

            return this.Equals((FFMessageHandlerOptions)obj);
        }

        /// <summary>
        /// Compares the 15 codes one by one and stops at the first mismatch; a null opts throws
        /// NullReferenceException on its first property access instead of returning false.
        /// </summary>
        public bool Equals(FFMessageHandlerOptions opts)
        {
            return (this.CompositeMessageHeaderMessageType == opts.CompositeMessageHeaderMessageType &&
                this.CompositeMessageDataMessageType == opts.CompositeMessageDataMessageType &&
                this.StandardMessage1Type == opts.StandardMessage1Type &&
                this.InventoryItemMessageType == opts.InventoryItemMessageType &&
                this.InventoryTrigger1MessageType == opts.InventoryTrigger1MessageType &&
                this.InventoryTrigger2MessageType == opts.InventoryTrigger2MessageType &&
                this.RetainerNameMessageType == opts.RetainerNameMessageType &&
                this.ServerDetectedAndInventorySendTriggerMessageType == opts.ServerDetectedAndInventorySendTriggerMessageType &&
                this.MessageTypeRetainerCrystals == opts.MessageTypeRetainerCrystals &&
                this.MessageTypeChangeAreasCharacterName == opts.MessageTypeChangeAreasCharacterName &&
                this.MessageTypeRetainerForSaleItems == opts.MessageTypeRetainerForSaleItems &&
                this.MessageTypeChangeAreasServer == opts.MessageTypeChangeAreasServer &&
                this.MessageTypeSaleNotification == opts.MessageTypeSaleNotification &&
                this.MessageTypeDesynthResult == opts.MessageTypeDesynthResult &&
                this.MessageTypeAreaChangeTrigger == opts.MessageTypeAreaChangeTrigger);
        }

        /// <summary>
        /// Combines the same 15 codes that Equals compares and nothing else, so equal instances
        /// always produce equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                // Seed 17, multiplied by 23 before each code is added, so swapping two codes
                // changes the result; an int's GetHashCode is its own value, so with a header code
                // of 5 the first step gives 17 * 23 + 5 = 396, and the next gives 396 * 23 plus
                // the data code.
                int hash = 0x11;
                hash = (hash * 0x17) + 
                    this.CompositeMessageHeaderMessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.CompositeMessageDataMessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.StandardMessage1Type.GetHashCode();
                hash = (hash * 0x17) + 
                    this.InventoryItemMessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.InventoryTrigger1MessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.InventoryTrigger2MessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.RetainerNameMessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.ServerDetectedAndInventorySendTriggerMessageType.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeRetainerCrystals.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeChangeAreasCharacterName.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeRetainerForSaleItems.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeChangeAreasServer.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeSaleNotification.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeDesynthResult.GetHashCode();
                hash = (hash * 0x17) + 
                    this.MessageTypeAreaChangeTrigger.GetHashCode();
                // Past about a dozen codes the running value wraps around the int range, so
                // negative results are normal.
                return hash;
            }
        }
    }
}
