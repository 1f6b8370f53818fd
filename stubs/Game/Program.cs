// Stand-in for the game client and the game's server: one process named ffxiv (start it through
// its apphost, bin/.../ffxiv, so that the process table shows that name) that opens a loopback TCP
// connection to itself, waits for the program's capture to start, then sends each segment of a
// segments file from the server's end to the client's end, each in its own bundle: a 40-byte
// header (magic, timestamp, length, connection type, segment count, compression) and the segment,
// zlib-compressed with --zlib. Then it holds the connection a few seconds and closes it.
//
// Usage: ffxiv <segments file> [seconds to wait, default 5] [--zlib]
// The file holds one whole segment a line, in hex; lines starting with # are ignored.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

byte[] magic = { 0x52, 0x52, 0xA0, 0x41, 0xFF, 0x5D, 0x46, 0xE2, 0x7F, 0x2A, 0x64, 0x4D, 0x7B, 0x99, 0xC4, 0x75 };
var segments = File.ReadLines(args[0]).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).Select(Convert.FromHexString).ToList();
var wait = args.Length > 1 && int.TryParse(args[1], out var seconds) ? seconds : 5;
var zlib = args.Contains("--zlib");

using var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
using var client = new TcpClient(AddressFamily.InterNetwork);
client.Connect((IPEndPoint)listener.LocalEndpoint);
using var server = listener.AcceptTcpClient();
listener.Stop();
Console.WriteLine($"ffxiv {Environment.ProcessId}: {server.Client.LocalEndPoint} -> {client.Client.LocalEndPoint}; sending {segments.Count} segments in {wait} s");
Thread.Sleep(TimeSpan.FromSeconds(wait));

foreach (var segment in segments)
{
    var body = segment;
    if (zlib)
    {
        var compressed = new MemoryStream();
        using (var stream = new ZLibStream(compressed, CompressionLevel.Optimal))
        {
            stream.Write(segment);
        }
        body = compressed.ToArray();
    }

    var bundle = new byte[40 + body.Length];
    magic.CopyTo(bundle, 0);
    BitConverter.TryWriteBytes(bundle.AsSpan(16), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    BitConverter.TryWriteBytes(bundle.AsSpan(24), bundle.Length);
    BitConverter.TryWriteBytes(bundle.AsSpan(28), (ushort)1);
    BitConverter.TryWriteBytes(bundle.AsSpan(30), (ushort)1);
    bundle[33] = (byte)(zlib ? 1 : 0);
    body.CopyTo(bundle, 40);
    server.GetStream().Write(bundle);
}

Thread.Sleep(TimeSpan.FromSeconds(3));
Console.WriteLine($"ffxiv {Environment.ProcessId}: sent, closing");
