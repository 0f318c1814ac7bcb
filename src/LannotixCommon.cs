/*
 * Decodes the binary frames sent by a server. BytesConsumer reads a buffer as a bit stream;
 * FrameParser uses it to split a datagram into typed frames. A morph frame becomes an array of
 * floats in 0..1. A rig frame becomes an IKRig of positions, packed rotations, directions and limb
 * chains, with the X axis mirrored. RPLinkServerInfo and RPLinkServer hold one discovery
 * announcement and the time it was heard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using UnityEngine;
 
namespace LannoTix
{
    /// <summary>
    /// Only forward reads are supported. Bit reads and typed reads share one cursor, and each typed
    /// read first skips to the next byte boundary.
    /// </summary>
    class BytesConsumer
    {
        private readonly ReadOnlyMemory<byte> bytes;
        public int BitOffset { get; private set; }
        public int ByteOffset
        {
            get
            {
                return BitOffset / 8;
            }
        }

        public BytesConsumer(ReadOnlyMemory<byte> buffer)
        {
            bytes = buffer;
            BitOffset = 0;
        }

        /// <summary>
        /// Bits are taken least significant first within each byte and placed low to high. If
        /// signed is set, the top bit is sign-extended; for example, 14 bits all set give 16383 -
        /// 16384 = -1.
        /// </summary>
        public int ConsumeBits(int bits, bool signed = true)
        {
            var value = 0;
            for (int i = 0; i < bits; i++)
            {
                if (At(BitOffset++))
                    value |= 1 << i;
            }
            if (signed && ((value & (1 << (bits - 1))) != 0))
                value -= 1 << bits;
            return value;
        }

        private bool At(int b)
        {
            // Bit b is bit (b mod 8) of byte b / 8, counting from the least significant bit.
            return (bytes.Span[b >> 3] & (1 << (b & 0b111))) != 0;
        }

        public void Align()
        {
            var offset = BitOffset & 0b111;
            if (offset != 0)
                BitOffset += 8 - offset;
        }

        public ReadOnlySpan<T> Consume<T>(int len) where T : unmanaged
        {
            Align();

            var size = Marshal.SizeOf<T>();
            var size_bits = size * 8;

            // Slice throws if fewer than size * len bytes remain, and the exception reaches the
            // caller.
            var output = bytes.Slice(ByteOffset, size * len).Span;

            BitOffset += size_bits * len;

            // Cast reinterprets the bytes in the machine's native byte order.
            return MemoryMarshal.Cast<byte, T>(output);
        }

        public T Consume<T>() where T : unmanaged
        {
            return Consume<T>(1)[0];
        }

        public bool Ended => BitOffset >= (bytes.Length * 8);
    }

    static class Vector3Extensions
    {
        internal static Vector3 FlipX(this Vector3 v) => new Vector3(-v.x, v.y, v.z);
    }

    static class QuaternionExtensions
    {
        internal static Quaternion FlipX(this Quaternion q) => new Quaternion(-q.x, q.y, q.z, -q.w);
    }

    class FrameParser
    {
        public static IEnumerable<(FrameType, object)> Parse(ReadOnlyMemory<byte> buf)
        {
            var bytes = new BytesConsumer(buf);
            
            // A datagram may hold several frames back to back. An unknown type code yields INVALID
            // and ends the datagram, as the length of its payload is unknown.
            while (!bytes.Ended)
            {
                // The first byte of each frame gives its type.
                var type = (FrameType)bytes.Consume<byte>();

                (FrameType, object) frame = type switch
                {
                    FrameType.MORPHS => (FrameType.MORPHS, ParseMorphFrame(bytes)),
                    FrameType.IKRIG => (FrameType.IKRIG, ParseIKRig(bytes)),

                    FrameType.DISCONNECT => (FrameType.DISCONNECT, default),
                    _ => (FrameType.INVALID, default)
                };
                yield return frame;

                if (frame.Item1 == FrameType.INVALID)
                    yield break;
            }
        }

        private static Quaternion DeserializeQ(BytesConsumer bits)
        {
            // The two-bit index gives the position of the rebuilt component.
            var index = bits.ConsumeBits(2, false);

            // Each component is a signed 14-bit value divided by 10000, so the range is about
            // -0.8192 to 0.8191; a raw value of 5000 gives 0.5.
            float a = bits.ConsumeBits(14) / 10000.0f;
            float b = bits.ConsumeBits(14) / 10000.0f;
            float c = bits.ConsumeBits(14) / 10000.0f;

            // The fourth component is rebuilt from the unit-length rule. Abs stops rounding from
            // making the root negative; for a = b = c = 0.5, d = sqrt(0.25) = 0.5.
            float d = Mathf.Sqrt(Mathf.Abs(1.0f - (a * a + b * b + c * c)));

            // Index 0 puts the rebuilt value in w. Indexes 1, 2 and 3 put it in x, y or z, and a
            // goes to w. Each quaternion takes 2 + 3 * 14 = 44 bits.
            return index switch
            {
                0 => new Quaternion(a, b, c, d),
                1 => new Quaternion(d, b, c, a),
                2 => new Quaternion(b, d, c, a),
                3 => new Quaternion(b, c, d, a),

                _ => Quaternion.identity
            };
        }

        private static float[] ParseMorphFrame(BytesConsumer bytes)
        {
            var len = 68;

            var data = bytes.Consume<byte>(len);

            // a little odd - to return a float when the data is bytes, but the math checks out :)

            return data.ToArray().Select(v => v / (float)byte.MaxValue).ToArray();
        }

        /// <summary>
        /// The layout matches three packed 16-bit integers, so Consume can reinterpret six bytes as
        /// one value.
        /// </summary>
        private struct Vector3Int16
        {
            public short x, y, z;

            public static Vector3 operator /(Vector3Int16 vec, float divisor)
            {
                return new Vector3(
                    vec.x / divisor,
                    vec.y / divisor,
                    vec.z / divisor
                );
            }
        }

        /// <summary>
        /// The payload is 243 bytes: the id (1), root position (12), seven rotations of 308 bits
        /// rounded up to 39 bytes by the next aligned read, four directions (24), six chains of 14
        /// bytes, ten fingers of 8 bytes, height (2) and one padding byte.
        /// </summary>
        public static IKRig ParseIKRig(BytesConsumer bytes)
        {
            // id
            bytes.Consume<byte>();
            
            // Dividing a short by 32767 gives a value in about -1..1.
            const float NORM = 32767;

            var ikrig = new IKRig();
            ikrig.root_pos = bytes.Consume<Vector3>().FlipX();
            ikrig.rots = Enumerable.Range(0, 7).Select(_ => DeserializeQ(bytes).FlipX()).ToArray();
            ikrig.dirs = bytes.Consume<Vector3Int16>(4).ToArray().Select(v => (v / NORM).FlipX()).ToArray();
            ikrig.chains = Enumerable.Range(0, 6).Select(_ => new Chain
            {
                direction = (bytes.Consume<Vector3Int16>() / NORM).FlipX(),
                pole = (bytes.Consume<Vector3Int16>() / NORM).FlipX(),
                len = bytes.Consume<short>() / NORM,
            }).ToArray();
            ikrig.fingers = Enumerable.Range(0, 10).Select(_ => new Chain
            {
                direction = (bytes.Consume<Vector3Int16>() / NORM).FlipX(),
                len = bytes.Consume<short>() / NORM,
            }).ToArray();
            // A raw height of 32768 gives about 1.0; the full range is 0 to 2.
            ikrig.height = bytes.Consume<ushort>() / (float)ushort.MaxValue * 2.0f;

            // padding
            bytes.Consume<byte>();

            return ikrig;
        }
    }

    struct Chain
    {
        public Vector3 direction;
        public Vector3 pole;
        public float len;

        /// <summary>
        /// Because Chain is a struct, this changes and returns the copy it is called on, not the
        /// array element it came from.
        /// </summary>
        public Chain WithPole(Vector3 pole)
        {
            this.pole = pole;
            return this;
        }
    }

    class IKRig
    {
        public byte id;

        public Vector3 root_pos;

        public Quaternion[] rots;
        public Vector3[] dirs;
        public Chain[] chains;
        public Chain[] fingers;
        public float height;
        public float hand_contact;

        /// <summary>
        /// The accessors read fixed slots, and ParseIKRig fills exactly 7 rotations, 4 directions,
        /// 6 chains and 10 fingers.
        /// </summary>
        public Quaternion root_rot => rots[0];
        public Quaternion l_hand_rot => rots[1];
        public Quaternion r_hand_rot => rots[2];
        public Quaternion l_foot_rot => rots[3];
        public Quaternion r_foot_rot => rots[4];
        public Quaternion l_clav_rot => rots[5];
        public Quaternion r_clav_rot => rots[6];

        public Vector3 l_hip_dir => dirs[0];
        public Vector3 r_hip_dir => dirs[1];
        public Vector3 l_shoulder_dir => dirs[2];
        public Vector3 r_shoulder_dir => dirs[3];

        public Chain l_arm => chains[0];
        public Chain r_arm => chains[1];
        public Chain l_leg => chains[2];
        public Chain r_leg => chains[3];
        public Chain spine => chains[4];
        public Chain neck => chains[5];
        public Chain l_thumb => fingers[0];
        public Chain r_thumb => fingers[1];
        public Chain l_index => fingers[2];
        public Chain r_index => fingers[3];
        public Chain l_middle => fingers[4];
        public Chain r_middle => fingers[5];
        public Chain l_ring => fingers[6];
        public Chain r_ring => fingers[7];
        public Chain l_pinky => fingers[8];
        public Chain r_pinky => fingers[9];
    }

    [Serializable]
    struct RPLinkServerInfo
    {
        public string pluginName;
        public string serverName;
        public int streamPort;
        public string[] subjects;

        /// <summary>
        /// This text is the key in the plugin's server table, so two announcements with the same
        /// name and stream port share one entry.
        /// </summary>
        public override readonly string ToString()
        {
            return $"{serverName}:{streamPort}";
        }
    }

    class RPLinkServer
    {
        public RPLinkServerInfo info;
        public System.Net.IPEndPoint endPoint;
        public DateTime last = DateTime.Now;
        public bool Expired()
        {
            // Expiry counts from when the object was created, which is when the announcement
            // arrived.
            return (DateTime.Now - last) > TimeSpan.FromSeconds(5);
        }
    }
}
