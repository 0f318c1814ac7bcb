// Stand-in stream server: the pose file it plays and the stream's wire encoding, the inverse of
// the scripts' FrameParser.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace StreamServer
{
    /// <summary>Subjects and frames, in the stream's own axes (the receiver mirrors X).</summary>
    public class PoseFile
    {
        public string[] subjects;
        public PoseFrame[] frames;

        public static PoseFile Load(string path) =>
            JsonSerializer.Deserialize<PoseFile>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
    }

    public class PoseFrame
    {
        /// <summary>68 weights, 0..1.</summary>
        public float[] morphs;
        public Rig rig;
    }

    public class Rig
    {
        public float[] root_pos;
        /// <summary>7 rotations (x, y, z, w): root, hands, feet, clavicles.</summary>
        public float[][] rots;
        /// <summary>4 directions: hips, shoulders.</summary>
        public float[][] dirs;
        /// <summary>6 chains: arms, legs, spine, neck.</summary>
        public Chain[] chains;
        /// <summary>10 finger chains, left and right in turn, thumbs first.</summary>
        public Chain[] fingers;
        public float height;
    }

    public class Chain
    {
        public float[] direction;
        public float[] pole = new float[3];
        public float len;
    }

    public static class StreamEncoder
    {
        public const byte Morphs = 3, IKRig = 6, Disconnect = 255;

        /// <summary>One datagram: a morph frame, then an IK rig frame.</summary>
        public static byte[] Encode(PoseFrame frame)
        {
            var data = new List<byte> { Morphs };
            data.AddRange(frame.morphs.Select(weight => (byte)Math.Round(Math.Clamp(weight, 0, 1) * byte.MaxValue)));

            var rig = frame.rig;
            data.AddRange(new byte[] { IKRig, 0 });
            foreach (var value in rig.root_pos)
                data.AddRange(BitConverter.GetBytes(value));
            data.AddRange(PackRotations(rig.rots));
            foreach (var dir in rig.dirs)
                AddVector(data, dir);
            foreach (var chain in rig.chains)
            {
                AddVector(data, chain.direction);
                AddVector(data, chain.pole);
                AddInt16(data, chain.len);
            }
            foreach (var finger in rig.fingers)
            {
                AddVector(data, finger.direction);
                AddInt16(data, finger.len);
            }
            data.AddRange(BitConverter.GetBytes((ushort)Math.Round(Math.Clamp(rig.height / 2, 0, 1) * ushort.MaxValue)));
            data.Add(0);
            return data.ToArray();
        }

        /// <summary>
        /// Smallest-three, 44 bits a rotation, low bit first: the place of the largest part
        /// (0 w, 1 x, 2 y, 3 z) in 2 bits, then the other parts in that order as signed 14-bit
        /// values times 10000. The whole rotation is negated where needed so that the dropped
        /// part, which the reader rebuilds as a square root, is positive.
        /// </summary>
        static byte[] PackRotations(float[][] rotations)
        {
            var packed = new byte[(rotations.Length * 44 + 7) / 8];
            var bit = 0;
            void Put(int value, int width)
            {
                for (var i = 0; i < width; i++, bit++)
                {
                    if (((value >> i) & 1) != 0)
                        packed[bit >> 3] |= (byte)(1 << (bit & 7));
                }
            }
            foreach (var q in rotations)
            {
                var parts = new[] { q[3], q[0], q[1], q[2] };
                var place = Array.IndexOf(parts, parts.MaxBy(Math.Abs));
                var sign = Math.Sign(parts[place]);
                Put(place, 2);
                foreach (var part in parts.Where((_, i) => i != place))
                    Put((int)Math.Round(part * sign * 10000), 14);
            }
            return packed;
        }

        static void AddVector(List<byte> data, float[] vector)
        {
            foreach (var value in vector)
                AddInt16(data, value);
        }

        static void AddInt16(List<byte> data, float value) =>
            data.AddRange(BitConverter.GetBytes((short)Math.Round(Math.Clamp(value, -1, 1) * short.MaxValue)));
    }
}
