/*
 * Immutable pairing of a data center's numeric id and its name, both set once by the constructor.
 */
namespace FFXIVMarketSenseLib.Models
{
    public class FFXIVDataCenter
    {
        public int Id
        {
            get;
        }

        public string Name
        {
            get;
        }

        public FFXIVDataCenter(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }
    }
}
