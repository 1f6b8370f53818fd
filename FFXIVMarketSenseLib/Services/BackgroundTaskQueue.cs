/*
 * Queues asynchronous work items for a consumer that awaits them one at a time; the semaphore
 * counts queued items, so DequeueAsync waits until one is there.
 */
using FFXIVMarketSenseLib.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace FFXIVMarketSenseLib.Services
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly ConcurrentQueue<Func<CancellationToken, Task>> _workItems =
            new ConcurrentQueue<Func<CancellationToken, Task>>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);

        public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            _workItems.Enqueue(workItem);
            // Released after Enqueue, so a woken waiter finds the item it was counted for.
            _signal.Release();
        }

        public async Task<Func<CancellationToken, Task>> DequeueAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                await _signal.WaitAsync(cancellationToken);
                _workItems.TryDequeue(out var workItem);

                return workItem;
            }
            catch (OperationCanceledException)
            {
                // Cancellation yields null instead of throwing, and callers must check for it.
                return null;
            }
        }
    }
}
