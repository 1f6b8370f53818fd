/*
 * Immutable world record holding a numeric id, a name and the FFXIVDataCenter object it belongs
 * to, linking each world to one data center.
 */
namespace FFXIVMarketSenseLib.Models
{
    public class FFXIVWorld
    {
        public int Id
        {
            get;
        }

        public string Name
        {
            get;
        }

        public FFXIVDataCenter DataCenter
        {
            get;
        }

        public FFXIVWorld(int id, string name, FFXIVDataCenter dc)
        {
            this.Id = id;
            this.Name = name;
            this.DataCenter = dc;
        }
    }
}
