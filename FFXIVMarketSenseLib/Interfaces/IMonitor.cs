/*
 * Declares a monitor that can be started and stopped, reports its running state, raises events on
 * start and stop, and registers handlers of type TAction, each registration returning an
 * IDisposable.
 */
using System;

namespace FFXIVMarketSenseLib.Interfaces
{
    public interface IMonitor<TKey, TAction> : IProcessInfoProvider, IDisposable
    {
        event EventHandler MonitorStarted;
        event EventHandler MonitorStopped;
        IDisposable RegisterHandler(TAction action);
        void Start();
        void Stop();
        bool IsRunning { get; }
    }
}
