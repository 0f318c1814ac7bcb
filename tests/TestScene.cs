using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using LannoTix;
using StreamServer;
using UnityEngine;
using Xunit;

// The scene, the editor's state and the main thread's context are process-wide, as in Unity.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestScene
{
    /// <summary>The pose file that the stand-in server ships.</summary>
    internal static PoseFrame PoseFrame() => PoseFile.Load(Path.Combine(AppContext.BaseDirectory, "pose.json")).frames[0];

    internal static IKRig ParseRig(PoseFrame frame) =>
        (IKRig)FrameParser.Parse(StreamEncoder.Encode(frame)).First(parsed => parsed.Item1 == FrameType.IKRIG).Item2;

    /// <summary>A new scene holding only the example's T-pose avatar.</summary>
    internal static GameObject NewAvatar()
    {
        GameObject.Scene.Clear();
        return TPoseAvatar.Build();
    }

    internal static Transform Bone(this GameObject avatar, HumanBodyBones bone) => avatar.GetComponent<Animator>().GetBoneTransform(bone);

    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected {expected}, was {actual}");

    /// <summary>
    /// Installs the main thread's context, as Unity's player loop does. Call it in the test's body,
    /// which xunit restores after the test; installed elsewhere it would take xunit's own
    /// continuations, which nothing runs, and hang the run.
    /// </summary>
    internal static UnitySynchronizationContext InstallContext()
    {
        var context = new UnitySynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(context);
        return context;
    }

    internal static int FreePort()
    {
        using var probe = new UdpClient(0);
        return probe.Port();
    }

    /// <summary>A UDP socket on loopback that plays the stream server.</summary>
    internal static UdpClient NewServer() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

    internal static int Port(this UdpClient client) => ((IPEndPoint)client.Client.LocalEndPoint).Port;

    internal static void Announce(this UdpClient server, int port, string pluginName, params string[] subjects)
    {
        var json = JsonSerializer.Serialize(new { pluginName, serverName = "Test", streamPort = server.Port(), subjects });
        server.Send(Encoding.ASCII.GetBytes(json), json.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    internal static UdpReceiveResult Receive(this UdpClient server)
    {
        var received = server.ReceiveAsync();
        Assert.True(received.Wait(3000), "nothing was received");
        return received.Result;
    }

    internal static void WaitUntil(Func<bool> condition)
    {
        for (var end = DateTime.Now.AddSeconds(3); !condition(); Thread.Sleep(10))
            Assert.True(DateTime.Now < end, "timed out");
    }

    /// <summary>Runs the main thread's frames, which run what other threads posted, until the condition holds.</summary>
    internal static void PumpUntil(this UnitySynchronizationContext context, Func<bool> condition) =>
        WaitUntil(() =>
        {
            context.ExecuteTasks();
            return condition();
        });

    internal static void AssertPortBound(int port) => Assert.Throws<SocketException>(() => new UdpClient(port).Dispose());

    internal static void AssertPortFree(int port) => new UdpClient(port).Dispose();
}
