/*
 * Runs as the host's background service. It first asks the web service for a connection check and
 * logs the outcome. It then resolves FFMessageHandler, starts the monitor and drains the shared
 * work queue one item at a time, in order, until the stopping token is cancelled. A failing item
 * is logged and the loop carries on, and the monitor is stopped once the loop exits.
 */
using FFXIVMarketSenseLib.Handlers;
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Options;
using FFXIVNetworkTrafficAnalyzer.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NetworkTrafficAnalyzer;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FFXIVMarketSense
{
    /// <summary>
    /// Checks the connection to the web service, creates FFMessageHandler, starts the monitor and
    /// runs each work item the monitor queues until the program stops.
    /// </summary>
    public class MarketSenseService : BackgroundService
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider services;
        private readonly IApiAccess api;
        private readonly IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> monitor;
        private readonly IBackgroundTaskQueue queue;
        private readonly FFMessageHandlerLocalOptions options;

        public MarketSenseService(ILogger<MarketSenseService> logger, IServiceProvider services, IApiAccess api, IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>> monitor, IBackgroundTaskQueue queue, IOptions<FFMessageHandlerLocalOptions> options)
        {
            _logger = logger;
            this.services = services;
            this.api = api;
            this.monitor = monitor;
            this.queue = queue;
            this.options = options.Value;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The check's outcome is only logged, so a failed check does not keep the service from
            // starting the monitor and the queue loop.
            var check = await api.CheckConnection(options.ClientId, options.ApplicationVersion);
            _logger.LogInformation($"Checked the connection to {api.WebsiteUri}: {(check.Success ? "connected" : "not connected")}, status {check.StatusCode}");

            // FFMessageHandler loads the message codes and registers itself with the monitor.
            services.GetRequiredService<FFMessageHandler>();
            // Kept after the handler is resolved, so the handler has registered with the monitor
            // before capture begins.
            monitor.Start();

            while (!stoppingToken.IsCancellationRequested)
            {
                // The stopping request ends the loop through its condition, and a null item is
                // skipped without being run.
                var workItem = await queue.DequeueAsync(stoppingToken);
                if (workItem == null)
                {
                    continue;
                }

                try
                {
                    // Each item gets the stopping token and is awaited before the next is taken,
                    // so this loop never runs two items at once.
                    await workItem(stoppingToken);
                }
                catch (Exception ex)
                {
                    // Catching every exception, cancellation from the item included, keeps one bad
                    // item from ending the service.
                    _logger.LogError(ex, "A queued work item failed");
                }
            }

            // Reached once the loop condition sees the stopping request.
            monitor.Stop();
        }
    }
}
