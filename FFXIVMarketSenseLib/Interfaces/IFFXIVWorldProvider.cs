/*
 * Declares lookup of FFXIVWorld records as a full list, or as a single entry by numeric id or by
 * name.
 */
using FFXIVMarketSenseLib.Models;
using System.Collections.Generic;

namespace FFXIVMarketSenseLib.Interfaces
{
    public interface IFFXIVWorldProvider
    {
        FFXIVWorld GetWorldById(int id);
        IList<FFXIVWorld> GetWorlds();
        FFXIVWorld GetWorldByName(string name);
    }
}
