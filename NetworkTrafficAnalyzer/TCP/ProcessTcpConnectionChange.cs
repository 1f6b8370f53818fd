using System;
using NetworkTrafficAnalyzer.TCP;

namespace NetworkTrafficAnalyzer.TCP
{
    /// <summary>
    /// Represent change on process run by service
    /// </summary>
    public class ProcessTcpConnectionChange
    {
        /// <summary>
        /// Unique identifier of target process
        /// </summary>
        public Guid ConnectionId { get; }

        public TcpConnectionDescription Connection { get; }

        /// <summary>
        /// Type od action performed on the process
        /// </summary>
        public ConnectionChangeType ChangeType { get; }

        /// <summary>
        /// Stores the given id as is; this class never creates one.
        /// </summary>
        public ProcessTcpConnectionChange(Guid connectionId, TcpConnectionDescription connection, ConnectionChangeType changeType)
        {
            ConnectionId = connectionId;
            Connection = connection;
            ChangeType = changeType;
        }
    }
}
