/*
 * Runs an end-to-end scenario with child programs: a WebService on a loopback port, the host from
 * Program.CreateHost pointed at it, and an ffxiv program sending game segments read from a temp
 * file. The web service's output is gathered line by line into a BlockingCollection. The test
 * waits for its listening line before starting the host, then waits for an upload line. It checks
 * that the market message went up carrying the server name from the earlier server-change segment.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FFXIVMarketSense;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FFXIVMarketSense.Tests
{
    /// <summary>
    /// Runs the program as Main wires it, with the web service and game stand-ins beside it.
    /// Capture opens a raw socket, so this needs root.
    /// </summary>
    public class StartTests
    {
        private static Process Run(string program, string arguments, BlockingCollection<string> printed)
        {
            // The child programs are looked up beside the test assembly and run from that
            // directory.
            var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program), arguments) { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
            // A null Data marks the end of output and is skipped.
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) printed.Add(line.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        [Fact]
        public async Task AMarketMessageAfterAServerChangeIsUploadedWithThatServer()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
            // Binding port 0 and stopping the listener yields a port number to hand to the web
            // service.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The codes of stubs/WebService/FFXIVMarketSenseMessageCodes.yml: 112 a server change
            // (its name at offset 64), 103 a market message.
            var serverChange = Wire.Segment(112, 1, new byte[32].Concat(Encoding.UTF8.GetBytes("Adamantoise")).Concat(new byte[5]).ToArray());
            var market = Wire.Segment(103, 2, 1, 2, 3, 4);
            var segments = Path.GetTempFileName();
            File.WriteAllLines(segments, new[] { Convert.ToHexString(serverChange), Convert.ToHexString(market) });
            var printed = new BlockingCollection<string>();
            Process web = Run("WebService", $"--urls http://127.0.0.1:{port}", printed), game = null;
            try
            {
                // Blocks until the web service reports it is listening, so the host does not start
                // before the endpoint is up; the 50 s token ends the wait otherwise.
                printed.GetConsumingEnumerable(timeout.Token).First(line => line.Contains("Now listening"));
                using var host = Program.CreateHost(new[] { $"--ApiAccess:Uri=http://127.0.0.1:{port}/", $"--ClientId={Guid.NewGuid()}" });
                await host.StartAsync(timeout.Token);
                // Started after the host, so the host is already running when the segments go out.
                game = Run("ffxiv", $"{segments} 3", new BlockingCollection<string>());

                // Upload lines show the path, a space, then the JSON body.
                var upload = printed.GetConsumingEnumerable(timeout.Token).First(line => line.StartsWith("/api/scraper/Message "));
                await host.StopAsync();

                var message = JObject.Parse(upload.Substring(upload.IndexOf(' ') + 1));
                Assert.Equal("Adamantoise", (string)message["Server"]);
                Assert.Equal(103, (int)message["MessageType"]);
                Assert.Equal(Convert.ToBase64String(market), (string)message["Data"]);
            }
            finally
            {
                // Killing in finally keeps the child processes from outliving a failed or
                // timed-out test.
                web.Kill();
                game?.Kill();
            }
        }
    }
}
