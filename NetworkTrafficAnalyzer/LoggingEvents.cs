/*
 * Fixed event ids for log entries; PacketObservableProvider uses PacketReceived when it reports a
 * complete datagram.
 */
using Microsoft.Extensions.Logging;

namespace NetworkTrafficAnalyzer
{
  class LoggingEvents
  {

    public static readonly EventId ListenerStart = new EventId(1);
    public static readonly EventId ListenerStop = new EventId(2);
    public static readonly EventId PacketReceived = new EventId(3);
    public static readonly EventId TcpPacketReceived = new EventId(4);

  }
}
