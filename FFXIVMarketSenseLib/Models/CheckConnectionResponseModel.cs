/*
 * Plain settable holder for the outcome of a connection check: a success flag, a numeric status
 * code and the response text.
 */
namespace FFXIVMarketSenseLib.Models
{
    public class CheckConnectionResponseModel
    {
        public bool Success
        {
            get;
            set;
        }

        public int StatusCode
        {
            get;
            set;
        }

        public string Response
        {
            get;
            set;
        }
    }
}
