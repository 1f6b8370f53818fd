/*
 * Direction of a message relative to the watched process, and TCP control flags as single-bit
 * values laid out as in the TCP header's flag byte.
 */
using System;

namespace NetworkTrafficAnalyzer
{
    public enum MessageDirection
    {
        Outgoing = 1,
        Incoming = 2
    }

    [Flags]
    public enum TCPFlags : byte
    {
        FIN = 1,
        SYN = 2,
        RST = 4,
        PSH = 8,
        ACK = 16,
        URG = 32,
        ECE = 64,
        CWR = 128
    }
}
