/*
 * Parses a raw byte buffer into a read-only message that holds its length, type, timestamp and the
 * whole buffer as payload. The explicit byte[] cast calls FromBytes and returns that base message
 * for every type, because its switch has only a default branch. The protected copy constructor
 * lets derived types start from a message that has already been parsed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;

namespace FFXIVNetworkTrafficAnalyzer.Models
{
    public class FFXIVMessage
    {
        protected const int HeaderLength = 32;

        public int Length { get; }
        public int Timestamp { get; }
        public int MessageType { get; }
        public ImmutableArray<byte> Payload { get; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{this.GetType().Name}. Message Type: {MessageType}. Timestamp: {Timestamp}. Message Payload:");
            sb.Append(BitConverter.ToString(Payload.ToArray()));
            return sb.ToString();
        }

        protected FFXIVMessage(FFXIVMessage message) : this(message.Length, message.Timestamp, message.MessageType, message.Payload) { }

        public FFXIVMessage(int length, int timestamp, int messageType, IEnumerable<byte> payload)
        {
            Length = length;
            Timestamp = timestamp;
            MessageType = messageType;
            // The whole buffer, header included, is copied into an immutable array, so later
            // changes to the caller's array do not reach Payload.
            Payload = payload.ToImmutableArray();
        }

        public static explicit operator FFXIVMessage(byte[] payload)
        {
            var message = FromBytes(payload);

            switch (message.MessageType)
            {
                default:
                    return message;
            }
        }

        private static FFXIVMessage FromBytes(byte[] payload)
        {
            int messageLength = BitConverter.ToInt32(payload, 0);
            var offset = 24;
            // For a buffer of exactly 24 bytes the type is read at byte 14 and the timestamp at
            // bytes 20 to 23; for any other buffer they are read at byte 18 and bytes 24 to 27,
            // and a shorter buffer makes BitConverter throw.
            if (payload.Length == 24)
            {
                offset = 20;
            }
            short messageType = BitConverter.ToInt16(payload, offset - 6);
            int timestamp = BitConverter.ToInt32(payload, offset);
            return new FFXIVMessage(messageLength, timestamp, messageType, payload);
        }
    }
}
