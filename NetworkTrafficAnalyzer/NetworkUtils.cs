using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System;
using System.Collections.Generic;

namespace NetworkTrafficAnalyzer
{
  public class NetworkUtils
  {
    public static IPAddress GetDefaultGateway()
    {
      return NetworkInterface.GetAllNetworkInterfaces()
         .Where(n => n.OperationalStatus == OperationalStatus.Up)
         .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
         .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
         .Select(g => g?.Address)
         .Where(a => a != null)
         .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
         .Where(a => Array.FindIndex(a.GetAddressBytes(), b => b != 0) >= 0)
         .FirstOrDefault();
    }

    public static IPAddress GetDefaultGatewayUnicastIPv4Address()
    {
      return NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .OrderByDescending(n => n.GetIPv4Statistics().BytesReceived)
        .SelectMany(n => n.GetIPProperties()?.UnicastAddresses)
        .Select(g => g?.Address)
        .Where(a => a != null)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
        .Where(a => Array.FindIndex(a.GetAddressBytes(), b => b != 0) >= 0)
        .FirstOrDefault();
    }

    public static IEnumerable<IPAddress> GetLocalIPAddresses()
    {
      // This method is a lazy iterator, so the DNS lookup of the host's own name runs on
      // enumeration and again on every later enumeration.
      IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
      foreach (IPAddress ip in host.AddressList)
      {
        yield return ip;
      }

    }

    public static IEnumerable<IPAddress> GetLocalIPv4Addresses()
    {
      // Both filters re-enumerate GetLocalIPAddresses, which repeats the DNS lookup each time.
      return GetLocalIPAddresses().Where(r => r.AddressFamily == AddressFamily.InterNetwork);
    }

    public static IEnumerable<IPAddress> GetLocalIPv6Addresses()
    {
      return GetLocalIPAddresses().Where(r => r.AddressFamily == AddressFamily.InterNetworkV6);
    }
  }

}
