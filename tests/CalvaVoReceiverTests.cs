/*
 * Drives a receiver against a loopback UDP socket that plays the server. It checks the
 * subscription request and the blend shapes and pose read from datagrams. It also checks that a
 * disconnect, or a bad server string, ends the stream and resets the avatar's pose through the
 * main thread's context.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using LannoTix;
using StreamServer;
using UnityEngine;
using Xunit;

public class CalvaVoReceiverTests
{
    [Fact]
    public void ReceivesTheActorsStreamUntilADisconnect()
    {
        var avatar = TestScene.NewAvatar();
        var receiver = avatar.GetComponent<CalvaVoReceiver>();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        var restHips = avatar.Bone(HumanBodyBones.Hips).position;
        var context = TestScene.InstallContext();
        using var server = TestScene.NewServer();
        var closed = false;
        // Subscribed before Start, so no close raised after the receiver starts can be missed.
        receiver.OnClose += (sender, e) => closed = true;
        receiver.server = $"127.0.0.1:{server.Port()}/Actor1";
        receiver.Start();
        retargeter.Start();

        var request = server.Receive();
        // The request is "unity:" followed by the subject named after the slash in the server
        // string.
        Assert.Equal("unity:Actor1", Encoding.ASCII.GetString(request.Buffer));

        // A malformed datagram logs an error, and the stream goes on.
        var (standardError, errors) = (Console.Error, new StringWriter());
        Console.SetError(errors);
        // Two malformed bytes go ahead of the good frame, so the receive loop has to log the error
        // and keep reading.
        server.Send(new byte[] { 3, 1 }, 2, request.RemoteEndPoint);
        var datagram = StreamEncoder.Encode(TestScene.PoseFrame());
        server.Send(datagram, datagram.Length, request.RemoteEndPoint);
        // A non-null rig proves the frame after the malformed one was parsed, and stderr is
        // restored only once that error is already written.
        TestScene.WaitUntil(() => retargeter.rig != null);
        Console.SetError(standardError);
        Assert.Contains("CalvaVoReceiver: OnData", errors.ToString());

        // Received values come back within 0.002 of those sent, hence that tolerance, while the
        // zero is compared exactly.
        Assert.Equal(51, receiver.LatestBlendShapes.Count);
        Assert.Equal(0.3f, receiver.LatestBlendShapes["jawOpen"], 0.002f);
        Assert.Equal(0.6f, receiver.LatestBlendShapes["mouthSmileRight"], 0.002f);
        Assert.Equal(0f, receiver.LatestBlendShapes["noseSneerRight"]);

        // A lone byte 255 parses as a disconnect frame.
        server.Send(new byte[] { 255 }, 1, request.RemoteEndPoint);
        TestScene.WaitUntil(() => closed);
        // The pose is reset on the main thread, once it runs what was posted to it.
        context.PumpUntil(() => retargeter.rig == null);
        TestScene.AssertNear(restHips, avatar.Bone(HumanBodyBones.Hips).position);
    }

    [Fact]
    public void AnEmptyNonUriOrNonIPServerClosesTheOldStreamAndOpensNone()
    {
        var avatar = TestScene.NewAvatar();
        var receiver = avatar.GetComponent<CalvaVoReceiver>();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        var context = TestScene.InstallContext();
        using var server = TestScene.NewServer();
        retargeter.Start();
        retargeter.rig = TestScene.ParseRig(TestScene.PoseFrame());
        receiver.StartServer($"calvavo://127.0.0.1:{server.Port()}/Actor1");
        server.Receive();

        foreach (var other in new[] { $"calvavo://localhost:{server.Port()}/Actor1", "not a uri", "" })
        {
            receiver.StartServer(other);
            // Poll waits 300,000 microseconds (0.3 s) for a datagram; none arriving means no
            // request went out, and the message names the failing string.
            Assert.False(server.Client.Poll(300_000, SelectMode.SelectRead), other);
        }
        // Closing the first stream ends it, and the rig is cleared only when the context's posted
        // tasks run.
        context.PumpUntil(() => retargeter.rig == null);
    }
}
