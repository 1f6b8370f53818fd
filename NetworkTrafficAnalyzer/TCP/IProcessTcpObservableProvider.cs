/*
 * Declares how to obtain an observable stream of ProcessTcpMessage<TcpData> values for one or
 * several process names.
 */
using System;

namespace NetworkTrafficAnalyzer.TCP
{
    public interface IProcessTcpObservableProvider
    {
        IObservable<ProcessTcpMessage<TcpData>> GetProcessTcpObservable(string processName);
        /// <summary>
        /// The separate first parameter means at least one process name must be passed.
        /// </summary>
        IObservable<ProcessTcpMessage<TcpData>> GetProcessTcpObservable(string processName, params string[] processNames);
    }
}
