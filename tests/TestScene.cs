using System;
using System.IO;
using System.Linq;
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
}
