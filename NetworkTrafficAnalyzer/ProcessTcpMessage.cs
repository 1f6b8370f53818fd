namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// Record Struct for representing process message
    /// </summary>
    public readonly struct ProcessTcpMessage<T>
    {
        /// <summary>
        /// Data Packet Recieved or intended to be sent
        /// </summary>
        public T Message { get; }
        /// <summary>
        /// Direction the packet is going-Send(console to endpoint)
        /// or Recieved(Endpoint to console)
        /// </summary>
        public MessageDirection Direction { get; }
        /// <summary>
        /// Owner of the connection string that received/intended to recieve the data
        /// </summary>
        public TcpConnectionDescription ConnectionDescription { get; }

        /// <summary>
        /// Captured data tied to the connection it belongs to and the way it travelled.
        /// </summary>
        public ProcessTcpMessage(TcpConnectionDescription tcpConnectionDescription, MessageDirection direction, T message)
        {
            Message = message;
            ConnectionDescription = tcpConnectionDescription;
            Direction = direction;
        }
        /// <summary>
        /// Lets a message be passed where a bare T is expected. The direction and connection are
        /// dropped.
        /// </summary>
        public static implicit operator T(ProcessTcpMessage<T> processMessage) => processMessage.Message;
    }
}
