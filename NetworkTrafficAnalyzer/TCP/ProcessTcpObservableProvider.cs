/*
 * Builds one merged TCP message stream for one or more process names. One ProcessTcpObservable per
 * name is cached, so repeated requests for the same name share a single instance and its
 * listeners.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer.TCP
{
    internal class ProcessTcpObservableProvider : IProcessTcpObservableProvider
    {
        private ILoggerFactory loggerFactory;
        private ITcpPacketObservableProvider tcpObserverProvider;
        private IProcessTcpConnectionObservableProvider tcpConnectionObservableProvider;

        /// <summary>
        /// Uses the default string comparer, which is case-sensitive, so names differing only in
        /// case get separate instances.
        /// </summary>
        private ConcurrentDictionary<string, IObservable<ProcessTcpMessage<TcpData>>> Observables;
        public ProcessTcpObservableProvider(ILoggerFactory factory, ITcpPacketObservableProvider tcpObserverProvider, IProcessTcpConnectionObservableProvider tcpConnectionObservableProvider)
        {
            loggerFactory = factory;
            this.tcpObserverProvider = tcpObserverProvider;
            this.tcpConnectionObservableProvider = tcpConnectionObservableProvider;
            Observables = new ConcurrentDictionary<string, IObservable<ProcessTcpMessage<TcpData>>>();
        }

        public IObservable<ProcessTcpMessage<TcpData>> GetProcessTcpObservable(string processName, params string[] processNames)
        {
            if (processName == null)
                throw new ArgumentNullException(nameof(processName));

            // A blank first name is allowed only when at least one of the extra names is not
            // blank.
            if(string.IsNullOrWhiteSpace(processName) && !processNames.Any(t => !string.IsNullOrWhiteSpace(t)) )
                throw new ArgumentException();

            IObservable<ProcessTcpMessage<TcpData>> observable = null;
            // Blank names are removed and duplicates merged. For example ("a", "b", " ", "a")
            // yields ["a", "b"].
            foreach(var p in new[] { processName }.Union(processNames ?? Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToArray())
            {
                // Under concurrent calls GetOrAdd can run the factory more than once, but only one
                // instance is stored and returned.
                var obs = Observables.GetOrAdd(p, (key) => new ProcessTcpObservable(new[] { key }, loggerFactory.CreateLogger<ProcessTcpObservable>(), tcpObserverProvider, tcpConnectionObservableProvider));

                if (observable == null)
                    observable = obs;
                else
                    observable = observable.Merge(obs);
            }

            return observable;
        }

        public IObservable<ProcessTcpMessage<TcpData>> GetProcessTcpObservable(string processName)
        {
            return GetProcessTcpObservable(processName, new string[0]);
        }
    }
}
