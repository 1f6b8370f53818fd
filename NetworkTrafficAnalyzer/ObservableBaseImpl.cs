/*
 * Keeps a list of observers, guarded by a lock, and ties a push source's lifetime to that list.
 * When an add leaves exactly one observer, Start is called. When a removal leaves the list empty,
 * Stop is called. Subclasses push values through NotifyObserversOnNext and end the stream with the
 * completion or error notifier, each of which also empties the list. Disposing the handle returned
 * by a subscription is what removes that observer again.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace NetworkTrafficAnalyzer
{
    public abstract class ObservableBaseImpl<T> : ObservableBase<T>
    {
        /// <summary>
        /// Guarded by Locker. Holds each observer at most once, because AddObserver checks Contains
        /// before adding.
        /// </summary>
        private List<IObserver<T>> observers = new List<IObserver<T>>();
        private object Locker = new object();
        ///<inheritdoc/>
        protected override IDisposable SubscribeCore(IObserver<T> observer)
        {
            AddObserver(observer);
            // Disposing this handle removes the observer and calls Stop if the list is then empty.
            return Disposable.Create(() =>
            {
                RemoveObserver(observer);
            });
        }
        protected abstract void Start();

        protected abstract void Stop();

        /// <summary>
        /// Observers are called one after another on the caller's thread while the lock is held. A
        /// slow observer delays the rest and blocks subscribe and unsubscribe meanwhile. A copy is
        /// walked, so an observer may unsubscribe while it is called.
        /// </summary>
        protected void NotifyObserversOnNext(T data)
        {
            lock (Locker)
            {
                foreach (var observer in observers.ToArray())
                {
                    observer.OnNext(data);
                }
            }
        }

        protected void NotifyObserversOnCompleted()
        {
            lock (Locker)
            {
                // Observers are told on parallel workers while the lock is held. An exception from
                // one observer is swallowed so the others are still told. The list is cleared only
                // after every call has returned.
                Parallel.ForEach(observers.ToArray(), observer =>
                {
                    try
                    {
                        observer.OnCompleted();
                    }
                    catch { }
                });
                observers.Clear();
            }
        }

        protected void NotifyObserversOnError(Exception error)
        {
            lock (Locker)
            {
                // Uses the same pattern as completion: every observer gets the error, failures are
                // ignored, and the list is emptied afterwards.
                Parallel.ForEach(observers.ToArray(), observer =>
                {
                    try
                    {
                        observer.OnError(error);
                    }
                    catch { }
                });
                observers.Clear();
            }
        }

        private void AddObserver(IObserver<T> observer)
        {
            lock (Locker)
            {
                if (!observers.Contains(observer))
                {
                    observers.Add(observer);
                }

                // The source begins producing with the first subscriber.
                if (observers.Count == 1)
                {
                    Start();
                }
            }
        }

        private void RemoveObserver(IObserver<T> observer)
        {
            lock (Locker)
            {
                if (observer != null)
                {
                    if (observers.Contains(observer))
                    {
                        observers.Remove(observer);
                    }
                }

                // Reached even when the observer was null or not in the list, so any removal that
                // finds the list empty calls Stop.
                if (observers.Count == 0)
                {
                    Stop();
                }
            }
        }
    }
}
