/*
 * Defines the kinds of change reported for a process's TCP connections, and the contract for
 * observing those changes for a process chosen by id, by one name or by several names.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Joins;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer.TCP
{
    /// <summary>
    /// NoChange is never produced by ConnectionTracker; only Added and Removed are reported.
    /// </summary>
    public enum ConnectionChangeType
    {
        NoChange,
        ConnectionAdded,
        ConnectionRemoved
    }

    public interface IProcessTcpConnectionObservableProvider
    {
        /// <summary>
        /// Selection by id matches one process exactly, while the name overloads can match every
        /// process that has the given name.
        /// </summary>
        IObservable<ProcessTcpConnectionChange> GetObservable(int processId);
        IObservable<ProcessTcpConnectionChange> GetObservable(string processName);
        IObservable<ProcessTcpConnectionChange> GetObservable(IReadOnlyCollection<string> processNames);
        IObservable<ProcessTcpConnectionChange> GetObservable(params string[] processNames);
    }
}
