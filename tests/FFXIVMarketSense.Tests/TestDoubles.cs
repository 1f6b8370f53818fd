using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using FFXIVMarketSenseLib.Interfaces;
using NetworkTrafficAnalyzer.TCP;

namespace FFXIVMarketSense.Tests
{
    /// <summary>
    /// Connection changes handed in by the test, whatever processes are asked for.
    /// </summary>
    internal class HandedInConnectionChanges : IProcessTcpConnectionObservableProvider
    {
        public Subject<ProcessTcpConnectionChange> Changes { get; } = new Subject<ProcessTcpConnectionChange>();
        public IObservable<ProcessTcpConnectionChange> GetObservable(int processId) => Changes;
        public IObservable<ProcessTcpConnectionChange> GetObservable(string processName) => Changes;
        public IObservable<ProcessTcpConnectionChange> GetObservable(IReadOnlyCollection<string> processNames) => Changes;
        public IObservable<ProcessTcpConnectionChange> GetObservable(params string[] processNames) => Changes;
    }

    internal static class QueueRunner
    {
        /// <summary>
        /// Runs the queued work items, as the start does, until none is left.
        /// </summary>
        public static async Task RunQueued(this IBackgroundTaskQueue queue)
        {
            Func<CancellationToken, Task> workItem;
            while ((workItem = await queue.DequeueAsync(new CancellationTokenSource(50).Token)) != null)
            {
                await workItem(CancellationToken.None);
            }
        }
    }
}
