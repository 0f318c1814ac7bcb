/*
 * Drives a humanoid Animator's bones every frame from an IKRig's chain data, fitting the pose to
 * the model's own proportions. Setup, called from Start when a target is set, caches each bone
 * transform by HumanBodyBones index together with a rest rotation relative to the target root.
 * SetBoneRotation then combines every solved rotation with that cached rest rotation. Update
 * places and rotates the hips, solves legs and arms as two-bone chains, bends the spine, neck and
 * fingers along parabolic arcs, and sets the shoulders directly, drawing debug lines for each
 * solve. ResetPose runs on disable: it writes back the rotations and hip position saved in Start
 * and clears rig so Update stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LannoTix
{
    internal class CalvaVoRetargeter : MonoBehaviour
    {
        /// <summary>
        /// Maps each humanoid bone to its parent as HumanTrait reports it; the root's parent index
        /// of -1 is turned into Hips by the int GetBone overload. It is built on first use of the
        /// parent property.
        /// </summary>
        static Lazy<Dictionary<HumanBodyBones, HumanBodyBones>> parent_lazy = new(() => Enumerable.Range(0, HumanTrait.BoneCount).ToDictionary(i => GetBone(i), i => GetBone(HumanTrait.GetParentBone(i))));
        /// <summary>
        /// Maps each bone to its other-side twin by swapping a leading "Left"/"Right" in the enum
        /// name, e.g. LeftUpperArm -&gt; RightUpperArm. Bones without a side, such as Spine, map to
        /// themselves. LastBone is skipped.
        /// </summary>
        static Dictionary<HumanBodyBones, HumanBodyBones> mirror = Enum.GetValues(typeof(HumanBodyBones)).OfType<HumanBodyBones>().SkipLast(1).ToDictionary(
            b => b,
            b =>
            {
                string name = b.ToString();
                if (name.StartsWith("Left"))
                    return Enum.Parse<HumanBodyBones>(name.Replace("Left", "Right"));
                if (name.StartsWith("Right"))
                    return Enum.Parse<HumanBodyBones>(name.Replace("Right", "Left"));
                return b;
            });

        /// <summary>
        /// HumanTrait names contain spaces ("Left Upper Leg"), so removing them gives the enum
        /// member name; Enum.Parse throws if no member matches.
        /// </summary>
        private static HumanBodyBones ToHumanBodyBones(string humanBone) => Enum.Parse<HumanBodyBones>(humanBone.Replace(" ", "")); //may be slow
        /// <summary>
        /// Index -1 (no parent) is read as index 0, so the root bone is its own parent in the
        /// parent map.
        /// </summary>
        private static HumanBodyBones GetBone(int i) => ToHumanBodyBones(HumanTrait.BoneName[i == -1 ? 0 : i]);
        private static Dictionary<HumanBodyBones, HumanBodyBones> parent => parent_lazy.Value;

        /// <summary>
        /// Rest rotation of each bone relative to the target root rotation, indexed by
        /// (int)HumanBodyBones; identity where the avatar lacks the bone.
        /// </summary>
        private Quaternion[] targetTPoseRotations;
        /// <summary>
        /// Bone transforms indexed by (int)HumanBodyBones, excluding LastBone; entries are null for
        /// bones the avatar does not map.
        /// </summary>
        private Transform[] targetBones;
        public Animator target;
        /// <summary>
        /// Hips height in the target's local space, captured in Setup; Update divides it by
        /// rig.height to scale the incoming root position.
        /// </summary>
        private float targetHipHeight = 1f;
        public bool offset;
        public bool yScale = true;
        public bool xzScale = true;
        public Vector3 customScale = Vector3.one;

        public IKRig rig;

        /// <summary>
        /// One row per finger in the order left thumb, right thumb, left index, and so on, matching
        /// how Update indexes rig.fingers. LastBone marks the fingertip slot, which
        /// SolveFingerIKChain fills with the distal bone's first child.
        /// </summary>
        static HumanBodyBones[][] finger_chains = new HumanBodyBones[][]{
            new HumanBodyBones[] { HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal, HumanBodyBones.LastBone },
            new HumanBodyBones[] { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal, HumanBodyBones.LastBone }
        };
        /// <summary>
        /// Keeps only the component(s) with the largest absolute value and zeroes the rest, e.g.
        /// (0.2, -0.9, 0.1) -&gt; (0, -0.9, 0); on a tie every tied component is kept.
        /// </summary>
        static Vector3 Snap(Vector3 v)
        {
            var (x, y, z) = (Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
            var m = Mathf.Max(x, y, z);
            return new Vector3(x == m ? v.x : 0, y == m ? v.y : 0, z == m ? v.z : 0);
        }
        /// <summary>
        /// Must run before Update or SetBoneRotation can work, since both read targetBones and
        /// targetTPoseRotations. It only reads the current pose and never moves a transform.
        /// </summary>
        public void Setup(Animator target)
        {
            this.target = target;
            var ids = Enum.GetValues(typeof(HumanBodyBones)).OfType<HumanBodyBones>().SkipLast(1);

            targetBones = ids.Select(id => target.GetBoneTransform(id)).ToArray();

            // Storing inverse(root rotation) * world rotation lets SetBoneRotation put the root
            // rotation back in front, so the rest pose follows the target root.
            targetTPoseRotations = targetBones
                .Select(bone => (bone != null) ? (Quaternion.Inverse(target.transform.rotation) * bone.rotation) : Quaternion.identity)
                .ToArray();

            // Each listed bone's parent (upper/lower arm, upper/lower leg) has its stored rest
            // rotation turned so that the segment to the child lies on its dominant local axis.
            // For example, a direction (0.95, -0.3, 0) snaps to (0.95, 0, 0), removing about 17.5
            // degrees of tilt. All eight bones and their parents must resolve, or GetDirection
            // dereferences null.
            foreach (var id in new[] { HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot })
            {
                var dir = GetDirection(id, parent[id]);
                targetTPoseRotations[(int)parent[id]] = Quaternion.FromToRotation(dir, Snap(dir)) * targetTPoseRotations[(int)parent[id]];
            }

            //capture hip height
            targetHipHeight = target.transform.InverseTransformPoint(GetBone(HumanBodyBones.Hips).position).y;

            {
                // Logs one "Bone: True/False" line for each enum value; LastBone always prints
                // False because GetBone's bounds check returns null for it.
                var bonesFound = "";
                foreach (var id in Enum.GetValues(typeof(HumanBodyBones)).Cast<HumanBodyBones>())
                {
                    var s = $"{id}: {GetBone(id) != null}";
                    bonesFound += s + "\n";
                }
                Debug.Log(bonesFound);
            }
        }

        /// <summary>
        /// Produces world rotation = root rotation * q * rest rotation, so q is a rotation in the
        /// target's local frame on top of the captured rest pose; q = identity restores that
        /// (axis-snapped) rest pose.
        /// </summary>
        private void SetBoneRotation(HumanBodyBones bone, Quaternion q)
        {
            targetBones[(int)bone].rotation = target.transform.rotation * q * targetTPoseRotations[(int)bone];
        }

        /// <summary>
        /// Returns null for LastBone, whose index equals the array length, instead of throwing.
        /// </summary>
        private Transform GetBone(HumanBodyBones bone)
        {
            return ((int)bone < targetBones.Length) ? targetBones[(int)bone] : null;
        }

        /// <summary>
        /// Vector from the from-bone to the to-bone, expressed in the target root's local space
        /// (including its scale).
        /// </summary>
        private Vector3 GetDirection(HumanBodyBones to, HumanBodyBones from)
        {
            return target.transform.InverseTransformVector(GetBone(to).position - GetBone(from).position);
        }

        /// <summary>
        /// Blends linearly from start to end and adds a bump of (1 - (2t-1)^2) * height along
        /// outDirection. The bump is 0 at t = 0 and t = 1 and full at t = 0.5; at t = 0.25 it is
        /// 0.75 * height.
        /// </summary>
        private static Vector3 SampleParabola(Vector3 start, Vector3 end, float height, float t, Vector3 outDirection)
        {
            var pr = t * 2 - 1;

            var fromToEnd = end - start;

            return start + t * fromToEnd + (-pr * pr + 1) * height * outDirection.normalized;
        }

        /// <summary>
        /// Draws ten red segments along the arc and a yellow chord between the endpoints.
        /// </summary>
        private void DrawParabola(Vector3 root, Vector3 end, float height, Vector3 pole)
        {
            var prev = root;
            for (int i = 1; i <= 10; i++)
            {
                var next = SampleParabola(root, end, height, i / 10f, pole);
                DrawLine(prev, next, Color.red);
                prev = next;
            }

            DrawLine(root, end, Color.yellow);
        }

        private static float parabolaHeight = 1f;

        /// <summary>
        /// Returns (h, r): r is the distance from P0 along the centre line to the plane where the
        /// spheres meet, and h is the radius of that circle. Example: R0 = 3, R1 = 4, d = 5 gives r
        /// = (9 - 16 + 25) / 10 = 1.8 and h = sqrt(9 - 3.24) = 2.4. Spheres too far apart, or
        /// coincident with equal radii, return (0, R0).
        /// </summary>
        private static (float, float) FindSphereIntersectionRadius(Vector3 P0, Vector3 P1, float R0, float R1)
        {
            //https://mathworld.wolfram.com/Sphere-SphereIntersection.html
            float r = R0; //default

            float d = Vector3.Distance(P0, P1);

            //Separate
            if (d > Mathf.Abs(R0 + R1))
                return (0, r);

            //One enveloped in another
            if (d == 0f && R0 == R1)
                return (0, r);

            //centerr/intersecting
            r = (R0 * R0 - R1 * R1 + d * d) / (2 * d);
            // Clamping at zero turns a negative radicand, as when one sphere lies inside the
            // other, into h = 0 instead of NaN.
            var h = Mathf.Sqrt(Mathf.Max(0, R0 * R0 - r * r));
            return (h, r);
        }


        /// <summary>
        /// Finds the middle joint on the circle where spheres of the two bone lengths around root
        /// and effector meet, pushed toward the pole. It returns look rotations for the upper and
        /// lower bone whose up vectors lie in the plane of root, effector and pole.
        /// </summary>
        private static (Quaternion, Quaternion) Solve2Bones(Vector3 root, Vector3 effector, Vector3 pole, float upper_length, float lower_length)
        {
            var (h, r) = FindSphereIntersectionRadius(root, effector, upper_length, lower_length);

            // With no usable circle the chain is treated as fully stretched: the middle joint sits
            // upper_length from root along the effector direction.
            if (h < Mathf.Epsilon)
            {
                r = upper_length;
            }

            var dirToEndEffector = (effector - root).normalized;
            var center = root + dirToEndEffector * r;
            // Offsets the circle centre by h perpendicular to the root-effector line, toward the
            // pole's projection.
            var pCenter = center + Vector3.ProjectOnPlane(pole - center, dirToEndEffector).normalized * h;

            var upperDir = (pCenter - root).normalized;
            // Both up vectors are built from the normal of the root-effector-pole plane, so upper
            // and lower bones share one bend plane.
            var rotUpper = Quaternion.LookRotation(upperDir, Vector3.Cross(-upperDir, Vector3.Cross(effector - root, (pole - root).normalized)));

            var lowerDir = (effector - pCenter).normalized;

            var rotLower = Quaternion.LookRotation(lowerDir, Vector3.Cross(-lowerDir, Vector3.Cross(effector - root, (pole - root).normalized)));
            return (rotUpper, rotLower);
        }

        /// <summary>
        /// Blends this limb's effector with one built from the mirror limb, using the mirror
        /// chain's direction and reach fraction on the mirror side's bone lengths, placed from the
        /// mirror root.
        /// </summary>
        private Vector3 AdjustRatio(Vector3 end_effector, Chain chain, Chain mirrorChain, HumanBodyBones root, HumanBodyBones middle, HumanBodyBones end)
        {
            // Weight of the limb's own effector: |pole| >= 0.1 gives 1, |pole| = 0.07 gives 0.7,
            // and the 0.05 floor caps the blend at 0.5.
            var ratioW = Mathf.Min(Mathf.Clamp(chain.pole.magnitude, 0.05f, 1f) / 0.1f, 1f);
            var mirrorOrigin = GetBone(mirror[root]).position;

            var mirrorLength = (Vector3.Distance(GetBone(mirror[root]).position, GetBone(mirror[middle]).position) +
                                Vector3.Distance(GetBone(mirror[middle]).position, GetBone(mirror[end]).position));
            var mirrorRatio = mirrorChain.direction.magnitude / mirrorChain.len;

            var end_effectorMirror = mirrorOrigin + mirrorChain.direction.normalized * (mirrorLength * mirrorRatio);

            var ratioAvg = (end_effector + end_effectorMirror) / 2;
            // With w = 0.7 the result is 0.7e + 0.3 * (e + m) / 2 = 0.85e + 0.15m.
            return end_effector * ratioW + ratioAvg * (1 - ratioW);
        }


        /// <summary>
        /// Places the effector at the source chain's reach fraction of this model's limb length,
        /// solves the two bones toward a pole offset from the root-effector midpoint, then writes
        /// root, middle and end rotations. ratio scales only the x component of direction and pole.
        /// </summary>
        private void SolveIKChain(Chain chain, Chain mirrorChain, HumanBodyBones root, HumanBodyBones middle, HumanBodyBones end, Quaternion rotation_offset, Quaternion end_rotation, float ratio = 1)
        {
            var m = new Vector3(ratio, 1, 1);

            Chain chainLocal = new Chain { direction = Vector3.Scale(chain.direction, m), pole = Vector3.Scale(chain.pole, m), len = chain.len };

            //Initialization Code
            var parent_root_pos = GetBone(root).parent.position + (GetBone(root).position - GetBone(root).parent.position) / ratio;
            var root_pos = GetBone(root).position;
            var upper_length = Vector3.Distance(GetBone(root).position, GetBone(middle).position);
            var lower_length = Vector3.Distance(GetBone(middle).position, GetBone(end).position);
            var limb_length = upper_length + lower_length;


            // Source reach fraction, e.g. a chain of len 0.9 with direction magnitude 0.45 gives
            // 0.5, so a 1.0 m target limb gets its effector 0.5 m from the start point.
            var real_ratio = chain.direction.magnitude / chain.len;
            // With offset set, the start point is the root's parent plus the parent-to-root offset
            // divided by ratio; with ratio 1 this is the root's own position.
            var end_effector = ((offset ? parent_root_pos : root_pos)/*parent_root true for torso */ + chainLocal.direction.normalized * (limb_length * real_ratio));
            end_effector = AdjustRatio(end_effector, chain, mirrorChain, root, middle, end);
            var normalizedPole = chainLocal.pole.normalized;
            // Arc height grows with how much shorter the effector distance is than the limb
            // length; it is used only for the debug arc here.
            var parabolaHeight_local = CalvaVoRetargeter.parabolaHeight * Mathf.Sqrt(Mathf.Abs((limb_length * limb_length) - (end_effector - root_pos).sqrMagnitude));

            DrawParabola(root_pos, end_effector, parabolaHeight_local, chainLocal.pole);

            //avg position
            var (upperRot, lowerRot) = Solve2Bones(root_pos, end_effector, (root_pos + end_effector) / 2 + normalizedPole, upper_length, lower_length);


            DrawLine(root_pos, root_pos + upperRot * Vector3.forward * upper_length, Color.cyan);
            DrawLine(root_pos + upperRot * Vector3.forward * upper_length, root_pos + upperRot * Vector3.forward * upper_length + lowerRot * Vector3.forward * lower_length, Color.cyan);

            // The end bone takes end_rotation without rotation_offset, while the two upper bones
            // get the offset that aligns the look rotation's forward with the bone axis.
            SetBoneRotation(root, upperRot * rotation_offset);
            SetBoneRotation(middle, lowerRot * rotation_offset);
            SetBoneRotation(end, end_rotation);

            DrawLine(GetBone(root).position, GetBone(middle).position, Color.green);
            DrawLine(GetBone(middle).position, GetBone(end).position, Color.green);


        }
        /// <summary>
        /// Bends a finger along a parabola whose chord follows the source direction at the source
        /// reach fraction, rotating each segment toward the next sample point with the pole as up.
        /// </summary>
        private void SolveFingerIKChain(Chain chain, HumanBodyBones[] boneIds, Quaternion rotation_offset)
        {
            // Any missing phalanx skips the finger entirely; only the LastBone tip slot may be
            // absent.
            if (boneIds.Any(id => GetBone(id) == null && id != HumanBodyBones.LastBone)) //jump in case that a bone is missing in the model
                return;

            // The tip slot becomes the distal bone's first child, or is dropped if it has none, so
            // bones holds 3 or 4 transforms and stays index-aligned with boneIds.
            var bones = boneIds.Select((id, i) => (id == HumanBodyBones.LastBone) ? ((GetBone(boneIds[i - 1]).childCount == 0) ? null : GetBone(boneIds[i - 1]).GetChild(0)) : GetBone(id)).OfType<Transform>().ToArray();

            var pos = bones[0].position;
            var lens = bones.Zip(bones.Skip(1), (from, to) => Vector3.Distance(from.position, to.position)).ToArray();
            var total_length = lens.Sum();

            var ratio = chain.direction.magnitude / chain.len;

            var parabolaDir = chain.direction.normalized;

            var effector = pos + parabolaDir * (total_length * ratio);
            var parabolaHeight_local = CalvaVoRetargeter.parabolaHeight * Mathf.Sqrt(Mathf.Abs((total_length * total_length) - (effector - pos).sqrMagnitude));

            DrawParabola(bones[0].position, bones.Last().position, parabolaHeight_local, chain.pole);

            var current = pos;
            var s = 0f;
            // Segment i ends at the arc point whose arc-length fraction is the cumulative bone
            // length; without a fingertip child the distal bone has no segment and keeps its
            // current rotation.
            for (int i = 0; i < bones.Length - 1; i++)
            {
                s += lens[i];
                var p = SampleParabola(pos, effector, parabolaHeight_local, s / total_length, chain.pole);
                var fingerRot = Quaternion.LookRotation((p - current).normalized, chain.pole);
                SetBoneRotation(boneIds[i], fingerRot * rotation_offset);
                current = p;
            }

            for (int i = 0; i < bones.Length - 1; i++)
                DrawLine(bones[i].position, bones[i + 1].position, Color.green);
        }

        /// <summary>
        /// With blendSideAxes true the spine uses a blend of hip and shoulder side axes as up
        /// vectors. normals has two entries, so this branch takes at most three bones.
        /// </summary>
        private void SolveSpineIKChain(Chain chain, HumanBodyBones[] bones, Quaternion rotation_offset, bool blendSideAxes = false)
        {
            // Same parabola placement as the fingers, but every listed bone must exist; only
            // bones[0..Length-2] are rotated, and the last one serves as the endpoint.
            var pos = GetBone(bones[0]).position;
            var lens = bones.Zip(bones.Skip(1), (from, to) => Vector3.Distance(GetBone(from).position, GetBone(to).position)).ToArray();
            var total_length = lens.Sum();

            var ratio = chain.direction.magnitude / chain.len;

            var parabolaDir = chain.direction.normalized;

            var effector = pos + parabolaDir * (total_length * ratio);
            var parabolaHeight_local = CalvaVoRetargeter.parabolaHeight * Mathf.Sqrt(Mathf.Abs((total_length * total_length) - (effector - pos).sqrMagnitude));

            DrawParabola(GetBone(bones[0]).position, GetBone(bones[bones.Length - 1]).position, parabolaHeight_local, chain.pole);

            if (blendSideAxes)
            {
                // Side axes from the right to the left upper leg and the right to the left upper
                // arm, in target-local space.
                var yDir = GetDirection(HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg);
                var yDir2 = GetDirection(HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm);

                var xDir = Vector3.Cross(parabolaDir, yDir);
                var xDir2 = Vector3.Cross(parabolaDir, yDir2);

                // The first spine bone's up vector is 60% hip-based and 40% shoulder-based; the
                // next one uses the shoulder-based axis alone.
                xDir = xDir * 0.6f + xDir2 * 0.4f;

                var normals = new[] { xDir, xDir2 }; //should be forward and upwards
                var current = pos;
                var s = 0f;
                var effector2 = (pos + effector) / 2;
                DrawLine(effector2, effector2 + chain.pole, Color.magenta);

                for (int i = 0; i < bones.Length - 1; i++)
                {
                    s += lens[i];
                    var p = SampleParabola(pos, effector, parabolaHeight_local, s / total_length, chain.pole);
                    // Computed only for the red debug line.
                    var upper_direction = SampleParabola(pos, effector, parabolaHeight_local, s / total_length, normals[i]);
                    DrawLine(current, p, Color.green);
                    DrawLine(current, upper_direction, Color.red);
                    var spineRot = Quaternion.LookRotation((p - current).normalized, normals[i]);
                    SetBoneRotation(bones[i], spineRot * rotation_offset);
                    DrawLine((current + p) / 2, (current + p) / 2 + normals[i], Color.magenta);
                    current = p;
                }

            }
            else
            {
                var current = pos;
                var s = 0f;
                for (int i = 0; i < bones.Length - 1; i++)
                {
                    s += lens[i];
                    var p = SampleParabola(pos, effector, parabolaHeight_local, s / total_length, chain.pole);
                    DrawLine(current, p, Color.green);
                    var spineRot = Quaternion.LookRotation((p - current).normalized, chain.pole);
                    SetBoneRotation(bones[i], spineRot * rotation_offset);
                    current = p;
                }
            }


        }

        /// <summary>
        /// Does nothing until both a rig and Setup's cached bones exist. Hips go first because
        /// every chain start position is read from the transforms after the hips move.
        /// </summary>
        public void Update()
        {
            if (rig == null || targetBones == null)
                return;

            // Scales source positions to the target, e.g. hip height 0.9 with rig.height 1.0
            // places the hips at 0.9 * root_pos.
            var t = targetHipHeight / rig.height;

            GetBone(HumanBodyBones.Hips).position = target.transform.TransformPoint(rig.root_pos * t);
            SetBoneRotation(HumanBodyBones.Hips, rig.root_rot);

            SolveIKChain(rig.l_leg, rig.r_leg, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, Quaternion.Euler(-90, 0, 0), rig.l_foot_rot);
            SolveIKChain(rig.r_leg, rig.l_leg, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, Quaternion.Euler(-90, 0, 0), rig.r_foot_rot);

            // UpperChest is optional in Unity avatars; without it only Spine is rotated, with
            // Chest as the endpoint.
            var spineBones = GetBone(HumanBodyBones.UpperChest) != null ?
                new[] { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest } :
                new[] { HumanBodyBones.Spine, HumanBodyBones.Chest };

            SolveSpineIKChain(rig.spine, spineBones, Quaternion.Euler(90, 0, 0) * Quaternion.Euler(0, 180, 0), true);
            // Neck and shoulders are optional too; a missing one is left out.
            if (GetBone(HumanBodyBones.Neck) != null)
                SolveSpineIKChain(rig.neck, new[] { HumanBodyBones.Neck, HumanBodyBones.Head }, Quaternion.Euler(90, 0, 0), false);
            if (GetBone(HumanBodyBones.LeftShoulder) != null)
                SetBoneRotation(HumanBodyBones.LeftShoulder, rig.l_clav_rot * Quaternion.Euler(0, 0, 0));
            if (GetBone(HumanBodyBones.RightShoulder) != null)
                SetBoneRotation(HumanBodyBones.RightShoulder, rig.r_clav_rot * Quaternion.Euler(0, 0, 0));


            //Hand Alignment 
            //Mirror Mapping 
            var original_magnitude = GetDirection(HumanBodyBones.RightUpperArm, HumanBodyBones.LeftUpperArm).magnitude;
            // The source shoulder span, divided by 1.1, is compared with the target's upper-arm
            // span. For example, 0.3 / (0.44 / 1.1) = 0.75 scales the x of the arm directions.
            var mirror_shoulder_dir = rig.r_shoulder_dir - rig.l_shoulder_dir;
            var new_magnitude = (mirror_shoulder_dir / 1.1f).magnitude; //lazy tpose conversion

            var tpose_ratio = original_magnitude / new_magnitude;

            SolveIKChain(rig.l_arm, rig.r_arm, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand, Quaternion.Euler(0, 90, 0) * Quaternion.Euler(90, 0, 0), rig.l_hand_rot, tpose_ratio);
            SolveIKChain(rig.r_arm, rig.l_arm, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand, Quaternion.Euler(0, -90, 0) * Quaternion.Euler(90, 0, 0), rig.r_hand_rot, tpose_ratio);

            //Fingers
            for (int i = 0; i < rig.fingers.Length; i++)
            {
                // Even indices are left-hand fingers and indices 0-1 are thumbs, matching the row
                // order of finger_chains.
                var finger = rig.fingers[i]; var isLeft = i % 2 == 0; var isThumb = (i / 2) == 0;
                var hand_root_rot = isLeft ? rig.l_hand_rot : rig.r_hand_rot;
                var prime_axis = isThumb ? Vector3.right : (isLeft ? Vector3.forward : -Vector3.forward);
                // Pole is perpendicular to the finger direction and a hand axis rotated by the
                // hand rotation: the hand's right axis for thumbs, forward or backward for other
                // fingers.
                var pole = Vector3.Cross(finger.direction, hand_root_rot * prime_axis).normalized;
                var rot_offset = Quaternion.Euler(isThumb ? -30 : 0, (isThumb ? 50 : 90) * (isLeft ? 1 : -1), 0); //some how this needs be flipped..
                SolveFingerIKChain(finger.WithPole(pole), finger_chains[i], rot_offset);
            }
        }

        /// <summary>
        /// thickness is not passed on; Debug.DrawLine draws a single-frame line.
        /// </summary>
        private void DrawLine(Vector3 from, Vector3 to, Color color, float thickness = 3f)
        {
            Debug.DrawLine(from, to, color);
        }

        /// <summary>
        /// Hip world position and per-bone world rotations saved in Start, used by ResetPose.
        /// </summary>
        Vector3 backupPosition;
        Quaternion[] backupRotations;

        /// <summary>
        /// Runs only when target was assigned beforehand; otherwise nothing is cached and Update
        /// and ResetPose stay inert.
        /// </summary>
        public void Start()
        {
            if (target != null)
            {
                Setup(target);
                // Only the hip position is backed up; other bones are restored by rotation only.
                backupPosition = targetBones[(int)HumanBodyBones.Hips].position;
                backupRotations = targetBones.Select(t => t != null ? t.rotation : Quaternion.identity).ToArray();
            }
        }

        /// <summary>
        /// Unity calls this when the component is added or reset in the editor, defaulting target
        /// to an Animator on the same GameObject.
        /// </summary>
        private void Reset()
        {
            if (target == null)
                target = GetComponent<Animator>();
        }

        /// <summary>
        /// Disabling the component puts the model back in its saved pose.
        /// </summary>
        public void OnDisable()
        {
            ResetPose();
        }

        /* Reset to T-Pose for export */
        public void ResetPose()
        {
            //Exit conditions
            if (backupRotations == null)
                return;

            // Clearing rig makes Update return early, so the restored pose is not overwritten next
            // frame.
            rig = null;

            //Reset Rot
            for (int i = 0; i < backupRotations.Length; i++)
            {
                // World rotations are written back in HumanBodyBones index order; bones the avatar
                // lacks are skipped.
                if (targetBones[i] != null)
                    targetBones[i].rotation = backupRotations[i];
            }

            //Reset Pos
            targetBones[(int)HumanBodyBones.Hips].position = backupPosition;
        }
    }
}
