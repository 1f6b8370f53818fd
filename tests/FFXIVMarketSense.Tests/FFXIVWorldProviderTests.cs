/*
 * Looks worlds up in FFXIVWorldProvider by id and by name, checks a world's data center, and
 * expects null rather than an exception for an unknown id.
 */
using FFXIVMarketSenseLib.Services;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    public class FFXIVWorldProviderTests
    {
        [Fact]
        public void WorldsAreFoundByIdAndNameWithTheirDataCenter()
        {
            var worlds = new FFXIVWorldProvider();

            var adamantoise = worlds.GetWorldById(73);
            Assert.Equal("Adamantoise", adamantoise.Name);
            Assert.Equal("Aether", adamantoise.DataCenter.Name);
            Assert.Equal(91, worlds.GetWorldByName("Balmung").Id);
            Assert.Null(worlds.GetWorldById(9999));
        }
    }
}
