/*
 * Groups one header Message with a list of body Messages, and builds a single JSON object whose
 * Header field holds the header and whose Messages array holds each body message in order.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace FFXIVMarketSenseLib.Models
{
    public class ComplexMessage
    {
        public Message Header
        {
            get;
            set;
        }

        public IImmutableList<Message> Messages
        {
            get;
            set;
        }

        public ComplexMessage(Message header, IEnumerable<Message> messages)
        {
            this.Header = header;
            // ToImmutableList copies the sequence once, so later changes to the caller's
            // collection never reach Messages.
            this.Messages = messages.ToImmutableList();
        }

        /// <summary>
        /// Static and uses no instance state; the text is built by concatenating each
        /// Message.ToJson result, giving {"Header":{...},"Messages":[{...},{...}]} for two messages
        /// and "Messages":[] for an empty sequence.
        /// </summary>
        public static string ToJson(Message header, 
            IEnumerable<Message> messages)
        {
            var sb = new StringBuilder();

            sb.Append("{").Append("\"Header\":").Append(header.ToJson())
                .Append(",");

            sb.Append("\"Messages\":[");

            sb.Append(string.Join(",", messages.Select(m => m.ToJson())));

            sb.Append("]")
                .Append("}");

            return sb.ToString();
        }
    }
}
