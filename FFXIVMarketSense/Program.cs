/*
 * Builds the generic host and wires the capture pipeline into it. A process TCP observable limited
 * to the game's two process names feeds FFXIVBundleDecoder, and the decoded messages feed the
 * FFXIVMessageGatherer registered as the monitor. FFMessageHandler and MarketSenseService consume
 * that monitor. The shared parts are singletons, so the service, the handler and the monitor
 * resolve one queue and one monitor. On systems other than Windows, the Linux raw socket provider
 * is registered as ISocketProvider after the provider setup, and a later registration is the one a
 * single resolve returns.
 */
using FFXIVMarketSenseLib.Handlers;
using FFXIVMarketSenseLib.Interfaces;
using FFXIVMarketSenseLib.Options;
using FFXIVMarketSenseLib.Services;
using FFXIVNetworkTrafficAnalyzer;
using FFXIVNetworkTrafficAnalyzer.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NetworkTrafficAnalyzer;
using NetworkTrafficAnalyzer.TCP;
using System;
using System.Threading.Tasks;

namespace FFXIVMarketSense
{
    /// <summary>
    /// Starts the program: the monitor watches the game's connections, FFMessageHandler turns its
    /// messages into uploads through ApiAccess, until Ctrl+C.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host stops, starting MarketSenseService on the way in and
            // stopping it on the way out.
            CreateHost(args).Run();
        }

        /// <summary>
        /// Settings come from appsettings.json beside the program, then from the command line.
        /// </summary>
        public static IHost CreateHost(string[] args)
        {
            // Setting the content root to the program's own directory means the working directory
            // the program is started from does not affect which settings file is read.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var services = builder.Services;

            services.AddProcessTcpObservableProvider();
            if (!OperatingSystem.IsWindows())
            {
                services.AddSingleton<ISocketProvider, LinuxRawSocketProvider>();
            }
            // The ApiAccess section binds ApiAccessOptions, whose Uri becomes the named
            // HttpClient's base address below.
            services.Configure<ApiAccessOptions>(builder.Configuration.GetSection("ApiAccess"));
            // The base address is read from the bound options each time a client with this name is
            // created.
            services.AddHttpClient("FFXIVMarketSenseApiAccess", (provider, client) => client.BaseAddress = provider.GetRequiredService<IOptions<ApiAccessOptions>>().Value.Uri);
            services.AddSingleton<IApiAccess, ApiAccess>();
            // Bound from the configuration root, not a section, so keys such as ClientId and
            // ApplicationVersion sit at the top level of the settings.
            services.Configure<FFMessageHandlerLocalOptions>(builder.Configuration);
            services.AddSingleton<IFFXIVWorldProvider, FFXIVWorldProvider>();
            // One instance: the queue MarketSenseService drains is the same one handed to the
            // monitor when it is constructed.
            services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
            // The two names are the ones FFXIVMessageGatherer's session tracking watches.
            services.AddSingleton<IMonitor<int, Func<ProcessTcpMessage<FFXIVMessage>, int, Task>>>(provider => ActivatorUtilities.CreateInstance<FFXIVMessageGatherer>(provider,
                new FFXIVBundleDecoder().Decode(provider.GetRequiredService<IProcessTcpObservableProvider>().GetProcessTcpObservable("ffxiv_dx11.exe", "ffxiv.exe"))));
            // Only created when MarketSenseService resolves it, which is why that resolve comes
            // before the monitor is started.
            services.AddSingleton<FFMessageHandler>();
            services.AddHostedService<MarketSenseService>();

            return builder.Build();
        }
    }
}
