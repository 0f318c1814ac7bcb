using System.Linq;
using LannoTix;
using UnityEngine;
using Xunit;

public class CalvaVoRetargeterTests
{
    /// <summary>Where a limb of the given length reaches along a chain: the rig's fraction of full reach.</summary>
    static Vector3 Reach(Chain chain, float length) => chain.direction.normalized * (length * chain.direction.magnitude / chain.len);

    [Fact]
    public void PosesTheAvatarAfterTheRigAndResetPoseGivesBackTheRestPose()
    {
        var avatar = TestScene.NewAvatar();
        var bones = Enumerable.Range(0, HumanTrait.BoneCount).Select(i => avatar.Bone((HumanBodyBones)i)).ToArray();
        var rest = bones.Select(bone => (bone.position, bone.rotation)).ToArray();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        retargeter.Start();

        var rig = retargeter.rig = TestScene.ParseRig(TestScene.PoseFrame());
        retargeter.Update();

        // The rest hip height is 1, so the hips go to the rig's root scaled by 1 / height.
        TestScene.AssertNear(rig.root_pos / rig.height, avatar.Bone(HumanBodyBones.Hips).position);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.LeftUpperLeg).position + Reach(rig.l_leg, 0.9f), avatar.Bone(HumanBodyBones.LeftFoot).position);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.RightUpperLeg).position + Reach(rig.r_leg, 0.9f), avatar.Bone(HumanBodyBones.RightFoot).position);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.LeftUpperArm).position + Reach(rig.l_arm, 0.53f), avatar.Bone(HumanBodyBones.LeftHand).position, 0.01f);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.RightUpperArm).position + Reach(rig.r_arm, 0.53f), avatar.Bone(HumanBodyBones.RightHand).position, 0.01f);
        // The spine and neck bend forward after the rig, so the head leaves its rest place.
        Assert.True(avatar.Bone(HumanBodyBones.Head).position.z > rest[(int)HumanBodyBones.Head].position.z + 0.01f);

        retargeter.ResetPose();

        Assert.Null(retargeter.rig);
        for (var i = 0; i < bones.Length; i++)
        {
            TestScene.AssertNear(rest[i].position, bones[i].position);
            TestScene.AssertNear(rest[i].rotation * Vector3.forward, bones[i].rotation * Vector3.forward);
        }
    }

    [Fact]
    public void AnAvatarAwayFromTheOriginWithoutNeckOrShouldersIsPosedInItsPlace()
    {
        var avatar = TestScene.NewAvatar();
        avatar.transform.position = new Vector3(2, 0, 3);
        // Neck and shoulders are optional on a humanoid; renamed, the Animator doesn't find them.
        foreach (var bone in new[] { HumanBodyBones.Neck, HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder })
            avatar.Bone(bone).gameObject.name += "Unmapped";
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        retargeter.Start();
        var rig = retargeter.rig = TestScene.ParseRig(TestScene.PoseFrame());
        rig.height = 1.25f;

        retargeter.Update();

        // The rig's root, scaled by the hip heights' ratio 1 / 1.25, is taken from the avatar's place.
        TestScene.AssertNear(avatar.transform.position + rig.root_pos * 0.8f, avatar.Bone(HumanBodyBones.Hips).position);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.LeftUpperArm).position + Reach(rig.l_arm, 0.53f), avatar.Bone(HumanBodyBones.LeftHand).position, 0.01f);
        TestScene.AssertNear(avatar.Bone(HumanBodyBones.RightUpperArm).position + Reach(rig.r_arm, 0.53f), avatar.Bone(HumanBodyBones.RightHand).position, 0.01f);
    }

    [Fact]
    public void ASmallPoleBlendsTheEffectorWithTheMirroredLimbsReach()
    {
        var avatar = TestScene.NewAvatar();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        retargeter.Start();
        var rig = retargeter.rig = TestScene.ParseRig(TestScene.PoseFrame());
        // A pole of length 0.05 weighs the leg's own effector at one half.
        rig.chains[2] = rig.l_leg.WithPole(rig.l_leg.pole * 0.05f);

        retargeter.Update();

        var left = avatar.Bone(HumanBodyBones.LeftUpperLeg).position + Reach(rig.l_leg, 0.9f);
        var mirrored = avatar.Bone(HumanBodyBones.RightUpperLeg).position + Reach(rig.r_leg, 0.9f);
        TestScene.AssertNear(left * 0.75f + mirrored * 0.25f, avatar.Bone(HumanBodyBones.LeftFoot).position);
    }
}
