using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace NetworkTrafficAnalyzer
{
    /// <summary>
    /// Reads the system's IPv4 TCP table with its owning process ids through the IP Helper API's
    /// GetExtendedTcpTable.
    /// </summary>
    public static class GetExtendedTcpTableWrapper
    {
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        private const uint ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved);

        /// <summary>
        /// One row of MIB_TCPROW_OWNER_PID: addresses in network byte order, ports in network byte
        /// order in the low 16 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            private uint state;
            private uint localAddr;
            private uint localPort;
            private uint remoteAddr;
            private uint remotePort;
            private uint owningPid;

            public uint ProcessId => owningPid;
            public IPAddress LocalAddress => new IPAddress(localAddr);
            public ushort LocalPort => (ushort)IPAddress.NetworkToHostOrder((short)localPort);
            public IPAddress RemoteAddress => new IPAddress(remoteAddr);
            public ushort RemotePort => (ushort)IPAddress.NetworkToHostOrder((short)remotePort);
        }

        /// <summary>
        /// The first call asks for the size needed; the table is read again while it keeps
        /// growing past the buffer.
        /// </summary>
        public static TcpRow[] GetAllTCPConnections()
        {
            int size = 0;
            uint result = GetExtendedTcpTable(IntPtr.Zero, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            while (result == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr table = Marshal.AllocHGlobal(size);
                try
                {
                    result = GetExtendedTcpTable(table, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
                    if (result == 0)
                    {
                        var rows = new TcpRow[Marshal.ReadInt32(table)];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            rows[i] = Marshal.PtrToStructure<TcpRow>(table + sizeof(int) + i * Marshal.SizeOf<TcpRow>());
                        }
                        return rows;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(table);
                }
            }
            throw new Win32Exception((int)result);
        }
    }
}
