using System;
using LannoTix;
using UnityEngine;

/// <summary>
/// The avatar as a Unity scene holds it: a humanoid skeleton of transforms named after
/// HumanBodyBones in a T-pose (facing +Z, left arm along -X, every local rotation identity), with
/// an Animator and a CalvaVoReceiver, which brings its CalvaVoRetargeter, on the root.
/// </summary>
public static class TPoseAvatar
{
    public static GameObject Build(string name = "Avatar")
    {
        var avatar = new GameObject(name);
        var bones = new Transform[HumanTrait.BoneCount];
        for (var i = 0; i < bones.Length; i++)
            bones[i] = new GameObject(((HumanBodyBones)i).ToString()).transform;
        for (var i = 0; i < bones.Length; i++)
        {
            var parent = HumanTrait.GetParentBone(i);
            bones[i].parent = parent == -1 ? avatar.transform : bones[parent];
            bones[i].localPosition = Offset((HumanBodyBones)i);
            if (bones[i].gameObject.name.EndsWith("Distal"))
            {
                // The fingertip, which the finger solver aims the distal bone at.
                var tip = new GameObject(bones[i].gameObject.name + "Tip").transform;
                tip.parent = bones[i];
                tip.localPosition = bones[i].localPosition;
            }
        }

        avatar.AddComponent<Animator>();
        avatar.AddComponent<CalvaVoReceiver>();
        return avatar;
    }

    /// <summary>Each bone's place beside its humanoid parent; the right side mirrors the left.</summary>
    static Vector3 Offset(HumanBodyBones bone)
    {
        var name = bone.ToString();
        if (name.StartsWith("Right"))
        {
            var left = Offset(Enum.Parse<HumanBodyBones>("Left" + name.Substring(5)));
            return new Vector3(-left.x, left.y, left.z);
        }
        return bone switch
        {
            HumanBodyBones.Hips => new Vector3(0, 1, 0),
            HumanBodyBones.LeftUpperLeg => new Vector3(-0.1f, -0.05f, 0),
            HumanBodyBones.LeftLowerLeg or HumanBodyBones.LeftFoot => new Vector3(0, -0.45f, 0),
            HumanBodyBones.LeftToes => new Vector3(0, -0.05f, 0.12f),
            HumanBodyBones.Spine or HumanBodyBones.Head => new Vector3(0, 0.1f, 0),
            HumanBodyBones.Chest or HumanBodyBones.UpperChest or HumanBodyBones.Neck => new Vector3(0, 0.15f, 0),
            HumanBodyBones.LeftEye => new Vector3(-0.03f, 0.06f, 0.08f),
            HumanBodyBones.Jaw => new Vector3(0, -0.02f, 0.05f),
            HumanBodyBones.LeftShoulder => new Vector3(-0.05f, 0.1f, 0),
            HumanBodyBones.LeftUpperArm => new Vector3(-0.12f, 0, 0),
            HumanBodyBones.LeftLowerArm => new Vector3(-0.28f, 0, 0),
            HumanBodyBones.LeftHand => new Vector3(-0.25f, 0, 0),
            HumanBodyBones.LeftThumbProximal => new Vector3(-0.03f, -0.01f, 0.04f),
            HumanBodyBones.LeftIndexProximal => new Vector3(-0.09f, 0, 0.03f),
            HumanBodyBones.LeftMiddleProximal => new Vector3(-0.09f, 0, 0.01f),
            HumanBodyBones.LeftRingProximal => new Vector3(-0.09f, 0, -0.01f),
            HumanBodyBones.LeftLittleProximal => new Vector3(-0.08f, 0, -0.03f),
            _ => new Vector3(-0.025f, 0, 0)
        };
    }
}
