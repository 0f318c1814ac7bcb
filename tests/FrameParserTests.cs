/*
 * Checks the frame parser and the bit reader beneath it. One encoded datagram must yield every
 * frame in order, with x mirrored in positions, directions and rotations. The reader must take
 * bits low-first and move to the next whole byte for typed reads.
 */
using System;
using System.Linq;
using LannoTix;
using UnityEngine;
using Xunit;

public class FrameParserTests
{
    static void AssertMirrored(float[] sent, Vector3 parsed) =>
        TestScene.AssertNear(new Vector3(-sent[0], sent[1], sent[2]), parsed, 1e-4f);

    [Fact]
    public void ParsesEveryFrameOfOneDatagramWithXMirrored()
    {
        var frame = TestScene.PoseFrame();
        var identity = new[] { 0f, 0, 0, 1 };
        // The largest part in each of the four places (w, x, y, z), once negative.
        frame.rig.rots = new[] { new[] { 0.1f, -0.5f, 0.5f, 0.7f }, new[] { 0.7f, 0.5f, -0.1f, 0.5f }, new[] { 0.5f, -0.7f, 0.1f, 0.5f },
            new[] { -0.1f, 0.5f, 0.7f, -0.5f }, identity, identity, identity };
        // The appended bytes 255 and 7 come back as a disconnect and then an invalid frame, so
        // parsing goes on past the encoder's own frames.
        var datagram = StreamServer.StreamEncoder.Encode(frame).Concat(new byte[] { 255, 7 }).ToArray();

        var frames = FrameParser.Parse(datagram).ToList();

        Assert.Equal(new[] { FrameType.MORPHS, FrameType.IKRIG, FrameType.DISCONNECT, FrameType.INVALID }, frames.Select(parsed => parsed.Item1));
        Assert.Equal(frame.morphs, (float[])frames[0].Item2, (sent, parsed) => Math.Abs(sent - parsed) < 0.002f);
        var rig = (IKRig)frames[1].Item2;
        AssertMirrored(frame.rig.root_pos, rig.root_pos);
        for (var i = 0; i < 7; i++)
        {
            // The same rotation mirrored across the YZ plane: (-x, y, z, -w), or its negation.
            var (sent, parsed) = (frame.rig.rots[i], rig.rots[i]);
            // For unit quaternions, a dot product of ±1 means the same rotation up to sign.
            // Identity sent as (0,0,0,1) mirrors to (0,0,0,-1), and a parsed w of ±1 gives 1.
            Assert.Equal(1, Math.Abs(-sent[0] * parsed.x + sent[1] * parsed.y + sent[2] * parsed.z - sent[3] * parsed.w), 1e-3);
        }
        for (var i = 0; i < 4; i++)
            AssertMirrored(frame.rig.dirs[i], rig.dirs[i]);
        for (var i = 0; i < 6; i++)
        {
            AssertMirrored(frame.rig.chains[i].direction, rig.chains[i].direction);
            AssertMirrored(frame.rig.chains[i].pole, rig.chains[i].pole);
            Assert.Equal(frame.rig.chains[i].len, rig.chains[i].len, 1e-4);
        }
        for (var i = 0; i < 10; i++)
        {
            AssertMirrored(frame.rig.fingers[i].direction, rig.fingers[i].direction);
            Assert.Equal(frame.rig.fingers[i].len, rig.fingers[i].len, 1e-4);
        }
        Assert.Equal(frame.rig.height, rig.height, 1e-4);
    }

    [Fact]
    public void ReadsBitsLowFirstAndWholeValuesFromTheNextByte()
    {
        // Bit 0 of the first byte is 0, bits 1–7 of it and bits 0–5 of the second are ones, and
        // bit 6 of the second is 0.
        var bytes = new BytesConsumer(new byte[] { 0b1111_1110, 0b0011_1111, 42, 0x00, 0x80 });

        Assert.Equal(0, bytes.ConsumeBits(1, false));
        // Thirteen ones read with the default come back as -1, so that read is signed.
        Assert.Equal(-1, bytes.ConsumeBits(13));
        Assert.Equal(0, bytes.ConsumeBits(1, false));
        // Fifteen bits were taken, so the last bit of the second byte is skipped and the byte read
        // gets 42.
        Assert.Equal(42, bytes.Consume<byte>());
        // 0x00 then 0x80 read as 0x8000, so whole values are little-endian.
        Assert.Equal(0x8000, bytes.Consume<ushort>());
        Assert.True(bytes.Ended);
    }
}
