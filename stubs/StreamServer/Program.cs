// Stand-in for the motion-capture stream server, which can't run here. It plays a pose file: it
// announces itself once a second as JSON to the announce port of one host (127.0.0.1 unless --host
// says otherwise, never a broadcast), and to each client that asks for a known subject with
// "unity:<subject>" and keeps asking, it sends about 30 datagrams a second, each a morph frame and
// an IK rig frame from the file's frames in turn. Enter or the end of input stops it; each client
// then gets a disconnect frame.
//
// Options: --pose <file> (pose.json beside the program), --host <address> (127.0.0.1),
// --announce-port <port> (33000), --stream-port <port> (33001), --name <server name>.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using StreamServer;

string Option(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var pose = PoseFile.Load(Option("--pose", Path.Combine(AppContext.BaseDirectory, "pose.json")));
var datagrams = pose.frames.Select(StreamEncoder.Encode).ToArray();
var announceTo = new IPEndPoint(IPAddress.Parse(Option("--host", "127.0.0.1")), int.Parse(Option("--announce-port", "33000")));
var udp = new UdpClient(int.Parse(Option("--stream-port", "33001")));
var streamPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
var announcement = JsonSerializer.Serialize(new { pluginName = "UnityLink", serverName = Option("--name", "StandInServer"), streamPort, pose.subjects });
var clients = new ConcurrentDictionary<IPEndPoint, DateTime>();

_ = Task.Run(async () =>
{
    while (true)
    {
        await udp.SendAsync(Encoding.ASCII.GetBytes(announcement), announceTo);
        await Task.Delay(1000);
    }
});
_ = Task.Run(async () =>
{
    while (true)
    {
        var request = await udp.ReceiveAsync();
        var text = Encoding.ASCII.GetString(request.Buffer);
        if (!text.StartsWith("unity:") || !pose.subjects.Contains(text.Substring(6)))
            continue;
        if (!clients.ContainsKey(request.RemoteEndPoint))
            Console.WriteLine($"Streaming {text.Substring(6)} to {request.RemoteEndPoint}");
        clients[request.RemoteEndPoint] = DateTime.Now;
    }
});
_ = Task.Run(async () =>
{
    for (var frame = 0; ; frame++)
    {
        foreach (var (client, asked) in clients)
        {
            // A client that stopped asking is dropped; the receiver asks every 2 seconds.
            if (DateTime.Now - asked > TimeSpan.FromSeconds(5))
                clients.TryRemove(client, out _);
            else
                await udp.SendAsync(datagrams[frame % datagrams.Length], client);
        }
        await Task.Delay(33);
    }
});

Console.WriteLine($"Announcing {announcement} to {announceTo}. Press Enter to stop.");
Console.ReadLine();
foreach (var client in clients.Keys)
    udp.Send(new[] { StreamEncoder.Disconnect }, 1, client);
Console.WriteLine("Stopped; each client was sent a disconnect frame.");
