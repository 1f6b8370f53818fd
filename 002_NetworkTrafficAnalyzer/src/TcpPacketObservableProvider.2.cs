using Microsoft.Extensions.Logging;
using NetworkTrafficAnalyzer.TCP;
using System.Reactive.Linq;

namespace NetworkTrafficAnalyzer
{
}
