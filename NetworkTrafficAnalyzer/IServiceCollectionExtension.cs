/*
 * Extension methods that register the analyzer's services as singletons in a
 * Microsoft.Extensions.DependencyInjection container. Each higher-level method also registers the
 * layers beneath it. The chain runs from AddProcessTcpObservableProvider to
 * AddTcpPacketObservableProvider to AddPacketObservableProvider to AddWinSockProvider. None of
 * these chains registers ILoggerFactory; AddNullLoggerFactory is the separate call that binds it
 * to NullLoggerFactory.
 */
using NetworkTrafficAnalyzer.TCP;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace NetworkTrafficAnalyzer
{
  public static class IServiceCollectionExtension
  {
    public static IServiceCollection AddNullLoggerFactory(this IServiceCollection services)
    {
      return services.AddSingleton<ILoggerFactory, NullLoggerFactory>();
    }

    public static IServiceCollection AddWinSockProvider(this IServiceCollection services)
    {
      return services.AddSingleton<ISocketProvider, WinSockProvider>();
    }

    public static IServiceCollection AddPacketObservableProvider(this IServiceCollection services)
    {
      // Calling several of these methods registers the same services more than once. When a single
      // service is resolved, the container uses the last registration.
      services.AddWinSockProvider();
      services.AddSingleton<IIPv4PacketObservableProvider, IPAddressObservableProvider>();
      return services.AddSingleton<IPacketObservableProvider, PacketObservableProvider>();

    }

    public static IServiceCollection AddTcpPacketObservableProvider(this IServiceCollection services)
    {
      services.AddPacketObservableProvider();
      return services.AddSingleton<ITcpPacketObservableProvider, TcpPacketObservableProvider>();
    }

    public static IServiceCollection AddProcessTcpConnectionObservableProvider(this IServiceCollection services)
    {
      // Unlike the methods above, this one registers only its own service and none of its
      // dependencies.
      return services.AddSingleton<IProcessTcpConnectionObservableProvider, ProcessTcpConnectionObservableProvider>();
    }

    public static IServiceCollection AddProcessTcpObservableProvider(this IServiceCollection services)
    {
      services.AddTcpPacketObservableProvider();
      services.AddProcessTcpConnectionObservableProvider();
      return services.AddSingleton<IProcessTcpObservableProvider, ProcessTcpObservableProvider>();
    }
  }
}
