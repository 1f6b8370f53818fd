/*
 * Parses world and data-center lists from two embedded text resources once, at construction, and
 * answers lookups by id or name over those lists.
 */
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Models;
using System.Collections.Generic;
using System.Linq;
using FFXIVMarketSenseLib.Properties;

namespace FFXIVMarketSenseLib.Services
{
    public class FFXIVWorldProvider : IFFXIVWorldProvider
    {
        /// <summary>
        /// Both lists start empty, so a parse failure in the constructor leaves empty lists rather
        /// than null.
        /// </summary>
        IList<FFXIVWorld> Worlds = new List<FFXIVWorld>();
        IList<FFXIVDataCenter> DataCenters = new List<FFXIVDataCenter>();

        public FFXIVWorldProvider()
        {
            // Any parse error is swallowed. If it hits the world list, the parsed data centers are
            // kept and Worlds stays empty; if it hits the data centers, both stay empty.
            try
            {
                DataCenters = Resources.ffxiv_datacenters
                       .Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries)
                       .Select(t => t.Split(','))
                       .Select(t => new FFXIVDataCenter(int.Parse(t[0]), t[1].Trim('"')))
                       .ToList();
                // Field 2 names the data center and is matched exactly against the names already
                // parsed; no match leaves DataCenter null.
                Worlds = Resources.ffxiv_worlds
                    .Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Split(','))
                    .Select(t => new FFXIVWorld(int.Parse(t[0]), t[1].Trim('"'), DataCenters.FirstOrDefault(y => y.Name.Equals(t[2].Trim('"')))))
                    .ToList();
            }
            catch { }
        }

        public FFXIVWorld GetWorldById(int id)
        {
            // Skips worlds whose data center is missing or named INVALID, so such an id returns
            // null.
            return Worlds.FirstOrDefault(t => t.Id == id && t.DataCenter?.Name != null && t.DataCenter?.Name != "INVALID");
        }

        public FFXIVWorld GetWorldByName(string name)
        {
            // Exact, case-sensitive match, with no data-center check; null if nothing matches.
            return Worlds.FirstOrDefault(t => t.Name == name);
        }

        public IList<FFXIVDataCenter> GetDataCenters()
        {
            // Returns a new list on each call, so callers can't change the stored list, though the
            // items are shared.
            return DataCenters.ToList();
        }

        public IList<FFXIVWorld> GetWorlds()
        {
            return Worlds.ToList();
        }
    }
}
