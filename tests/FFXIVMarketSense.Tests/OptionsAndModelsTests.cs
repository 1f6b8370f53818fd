/*
 * Checks three small types: FFMessageHandlerOptions built from a dictionary of codes, the JSON
 * layout of ComplexMessage, and the two resets of MessageBundle. Options read missing codes as 0
 * and fall back to 0x24C for CharacterNameStartIndex. Equality and hash code compare the codes but
 * not that index.
 */
using System;
using System.Collections.Generic;
using FFXIVMarketSenseLib.Models;
using FFXIVMarketSenseLib.Options;
using FFXIVNetworkTrafficAnalyzer.Models;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class OptionsAndModelsTests
    {
        [Fact]
        public void MissingCodesAreZeroTheNameIndexDefaultsAndEqualityIgnoresIt()
        {
            var withoutIndex = new FFMessageHandlerOptions(new Dictionary<string, int> { ["StandardMessage1Type"] = 103 });
            var withIndex = new FFMessageHandlerOptions(new Dictionary<string, int> { ["StandardMessage1Type"] = 103, ["CharacterNameStartIndex"] = 48 });
            var otherCode = new FFMessageHandlerOptions(new Dictionary<string, int> { ["StandardMessage1Type"] = 104 });

            Assert.Equal(0x24C, withoutIndex.CharacterNameStartIndex);
            Assert.Equal(0, withoutIndex.CompositeMessageHeaderMessageType);
            // These two differ only in CharacterNameStartIndex (default versus 48), yet compare
            // equal with the same hash.
            Assert.True(withoutIndex.Equals((object)withIndex));
            Assert.Equal(withoutIndex.GetHashCode(), withIndex.GetHashCode());
            Assert.False(withoutIndex.Equals((object)otherCode));
        }

        [Fact]
        public void AComplexMessageIsItsHeaderAndMessagesEachInTheirOwnJson()
        {
            var header = new Message("Adamantoise", null, Guid.NewGuid(), Guid.NewGuid(), 101, 1, "AQ==", 1);
            var parts = new[] { new Message("Adamantoise", null, Guid.NewGuid(), Guid.NewGuid(), 102, 2, "Ag==", 1), new Message("Adamantoise", null, Guid.NewGuid(), Guid.NewGuid(), 102, 3, "Aw==", 1) };

            // Each part is embedded through its own ToJson, so the result is the header object
            // plus an array in the given order, with no whitespace.
            Assert.Equal($"{{\"Header\":{header.ToJson()},\"Messages\":[{parts[0].ToJson()},{parts[1].ToJson()}]}}", ComplexMessage.ToJson(header, parts));
        }

        [Fact]
        public void ResettingABundleEmptiesItsMessagesButKeepsThe375CountUntilItsOwnReset()
        {
            var bundle = new MessageBundle();
            bundle.Add(new FFXIVMessage(32, 1, 375, new byte[32]));
            bundle.Add(new FFXIVMessage(32, 2, 104, new byte[32]));

            // Reset clears Messages but leaves Message375Count at 1, counted from the first added
            // message; only ResetMessage375 brings it to 0.
            bundle.Reset();
            Assert.Empty(bundle.Messages);
            Assert.Equal(1, bundle.Message375Count);
            bundle.ResetMessage375();
            Assert.Equal(0, bundle.Message375Count);
        }
    }
}
