/*
 * Declares a queue of cancellable asynchronous work items: producers enqueue delegates, and
 * consumers await DequeueAsync and run what they receive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Interfaces
{
    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);

        /// <summary>
        /// This token governs the wait for an item; the dequeued delegate takes its own token when
        /// invoked.
        /// </summary>
        Task<Func<CancellationToken, Task>> DequeueAsync(
            CancellationToken cancellationToken);
    }
}
