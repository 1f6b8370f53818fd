/*
 * Pairs running processes with TCP connections by joining process IDs against the table from
 * GetExtendedTcpTableWrapper.GetAllTCPConnections. Each match becomes a TcpConnectionDescription.
 * The three overloads differ only in which processes enter the join: all of them, those with the
 * given IDs, or those with the given names.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace NetworkTrafficAnalyzer
{
	public class ProcessHelpers
	{
        public static IList<TcpConnectionDescription> GetProcessTcpAddress()
        {
            var processes = Process.GetProcesses();
            var connections = GetExtendedTcpTableWrapper.GetAllTCPConnections();
            // This is an inner join, so a process with no connection, or a connection whose owner
            // isn't listed, is dropped. A process with three connections yields three entries.
            var query = processes.Join(connections, a => a.Id, b => (int)b.ProcessId, (a, b) => new TcpConnectionDescription(a.Id, a.ProcessName, b.LocalAddress, b.LocalPort, b.RemoteAddress, b.RemotePort));
            return query.ToList();
        }
        public static IList<TcpConnectionDescription> GetProcessTcpAddress(params int[] processIds)
        {
            List<TcpConnectionDescription> results = new List<TcpConnectionDescription>();
            // A null array yields an empty list. The connection table is read again for every ID.
            // An ID with no running process makes GetProcessById throw.
            if (processIds == null) return results;
            foreach (var processId in processIds)
            {
                var processes = new[] { Process.GetProcessById(processId) };
                var connections = GetExtendedTcpTableWrapper.GetAllTCPConnections();
                var query = processes.Join(connections, a => a.Id, b => (int)b.ProcessId, (a, b) => new TcpConnectionDescription(a.Id, a.ProcessName, b.LocalAddress, b.LocalPort, b.RemoteAddress, b.RemotePort));
                results.AddRange(query);
            }
            return results;
        }
        public static IList<TcpConnectionDescription> GetProcessTcpAddress(params string[] processNames){
            List<TcpConnectionDescription> results = new List<TcpConnectionDescription>();
            if (processNames == null) return results;
            foreach (var processName in processNames)
            {
                // The extension is stripped, so "name.exe" and "name" match the same processes. A
                // name with no running process adds nothing.
                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
                var connections = GetExtendedTcpTableWrapper.GetAllTCPConnections();
                var query = processes.Join(connections, a => a.Id, b => (int)b.ProcessId, (a, b) => new TcpConnectionDescription(a.Id, a.ProcessName, b.LocalAddress, b.LocalPort, b.RemoteAddress, b.RemotePort));
                results.AddRange(query);
            }
            return results;
        }
    }
}
