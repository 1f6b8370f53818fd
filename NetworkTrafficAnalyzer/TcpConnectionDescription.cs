/*
 * Immutable description of one TCP connection owned by a process: the owning process, the local
 * and remote endpoints, and a preformatted text form. Equality and hashing use the process ID,
 * process name, both addresses and both ports. So two descriptions of the same connection, built
 * separately, compare equal and can serve as dictionary keys. The long-based constructor builds
 * IPAddress objects and forwards to the main one.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NetworkTrafficAnalyzer
{
    public class TcpConnectionDescription
    {

        /// <summary>
        /// Gets the id of the associated process
        /// </summary>
        public int ProcessId { get; }
        /// <summary>
        /// Gets process name
        /// </summary>
        public string ProcessName { get; }
        /// <summary>
        /// Gets local ip address
        /// </summary>
        public long LocalIP { get; }
        /// <summary>
        /// Gets local port address
        /// </summary>
        public ushort LocalPort { get; }
        /// <summary>
        /// Gets Remote ip address
        /// </summary>
        public long RemoteIP { get; }
        /// <summary>
        /// Gets Remote Port address
        /// </summary>
        public ushort RemotePort { get; }

        public IPAddress LocalIPAddress { get; }

        public IPAddress RemoteIPAddress { get; }

        public string LocalIPAddressString { get; }

        public string RemoteIPAddressString { get; }

        public string Description { get; }
        public override string ToString()
        {
            return Description;
        }
        public TcpConnectionDescription(int processId, string processName, IPAddress localIp, ushort localPort, IPAddress remoteIp, ushort remotePort)
        {
            this.ProcessId = processId;
            this.ProcessName = processName;
            this.LocalIP = localIp.AddressFamily == AddressFamily.InterNetwork ? BitConverter.ToInt32(localIp.GetAddressBytes(), 0) : BitConverter.ToInt64(localIp.GetAddressBytes(), 0);
            this.LocalPort = localPort;
            this.RemoteIP = remoteIp.AddressFamily == AddressFamily.InterNetwork ? BitConverter.ToInt32(remoteIp.GetAddressBytes(), 0) : BitConverter.ToInt64(remoteIp.GetAddressBytes(), 0);
            this.RemotePort = remotePort;
            this.LocalIPAddress = localIp;
            this.RemoteIPAddress = remoteIp;
            LocalIPAddressString = LocalIPAddress.ToString();
            RemoteIPAddressString = RemoteIPAddress.ToString();
            Description = $"{this.ProcessName}:{this.ProcessId} {this.LocalIPAddressString}:{this.LocalPort} -> {this.RemoteIPAddressString}:{this.RemotePort}";
        }
        /// <summary>
        /// IPAddress(long) always builds an IPv4 address and throws for a value outside 0 to
        /// 0xFFFFFFFF.
        /// </summary>
        public TcpConnectionDescription(int processId, string processName, long localIp, ushort localPort, long remoteIp, ushort remotePort) : this(processId, processName, new IPAddress(localIp), localPort, new IPAddress(remoteIp), remotePort)
        {
        }
        ///<inheritdoc/>
        public override bool Equals(Object obj)
        {
            if (obj != null)
            {
                TcpConnectionDescription ph = obj as TcpConnectionDescription;
                if (ph != null)
                {
                    return Equals(ph);
                }
            }
            return false;
        }

        ///<inheretdoc/>
        public bool Equals(TcpConnectionDescription ph)
        {
            if (ph == null)
                return false;

            // LocalIP and RemoteIP are not compared directly; they are derived from the addresses,
            // which are compared.
            return ph.ProcessId == this.ProcessId &&
                            ph.ProcessName == this.ProcessName &&
                            ph.LocalIPAddress.Equals(this.LocalIPAddress) &&
                            ph.LocalPort == this.LocalPort &&
                            ph.RemoteIPAddress.Equals(this.RemoteIPAddress) &&
                            ph.RemotePort == this.RemotePort;
        }

        ///<inheritdoc/>
        public static bool operator ==(TcpConnectionDescription p1, TcpConnectionDescription p2)
        {
            // The casts to object keep this operator from calling itself. A null left side equals
            // only a null right side. A non-null left side passes the right side on to Equals,
            // which returns false for null.
            if ((object)p1 == null && (object)p2 == null)
            {
                return true;
            }
            else if ((object)p1 == null)
            {
                return false;
            }
            else return p1.Equals(p2);
        }

        ///<inheritdoc/>
        public static bool operator !=(TcpConnectionDescription p1, TcpConnectionDescription p2)
        {
            // object.Equals handles nulls and then calls the Equals(object) override, so the
            // result is always the opposite of ==.
            return !object.Equals(p1, p2);
        }

        ///<inheretdoc/>
        public override int GetHashCode()
        {
            unchecked
            {
                // Each field is folded in as hash * 7 plus the field's hash. The unchecked block
                // makes overflow wrap instead of throw. A null ProcessName throws here.
                int hash = 13;
                hash = (hash * 7) + this.ProcessId.GetHashCode();
                hash = (hash * 7) + this.ProcessName.GetHashCode();
                hash = (hash * 7) + this.LocalIPAddress.GetHashCode();
                hash = (hash * 7) + this.LocalPort.GetHashCode();
                hash = (hash * 7) + this.RemoteIPAddress.GetHashCode();
                hash = (hash * 7) + this.RemotePort.GetHashCode();
                return hash;
            }
        }
    }
}
