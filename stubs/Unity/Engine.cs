// Stand-in for the Unity engine's scene and runtime (UnityEngine): GameObjects with components in one
// open scene, a Transform hierarchy without scale, a humanoid Animator that finds its bones by name,
// the main thread's SynchronizationContext, Debug and JsonUtility. Only the members that the scripts,
// the example and the tests call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        public string name { get; set; }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Scene.SelectMany(gameObject => gameObject.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        /// <summary>The open scene: every GameObject made since the host last cleared it.</summary>
        public static readonly List<GameObject> Scene = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>As the editor does: adds what [RequireComponent] names first, then calls Reset.</summary>
        public Component AddComponent(Type type)
        {
            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(required.m_Type0) == null)
                    AddComponent(required.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Reset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        internal Transform()
        {
        }

        /// <summary>Setting the parent keeps the world position and rotation, as in Unity.</summary>
        public Transform parent
        {
            get => _parent;
            set
            {
                var (worldPosition, worldRotation) = (position, rotation);
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
                (position, rotation) = (worldPosition, worldRotation);
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * position;
        public Vector3 InverseTransformPoint(Vector3 position) => InverseTransformVector(position - this.position);
        public Vector3 InverseTransformVector(Vector3 vector) => Quaternion.Inverse(rotation) * vector;

        internal Transform Find(string name) =>
            gameObject.name == name ? this : children.Select(child => child.Find(name)).FirstOrDefault(found => found != null);
    }

    public class Animator : Component
    {
        /// <summary>Finds, in this GameObject's hierarchy, the transform named after the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => transform.Find(humanBoneId.ToString());
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        public static int BoneCount => (int)HumanBodyBones.LastBone;

        /// <summary>Bone names with spaces, such as "Left Upper Leg".</summary>
        public static string[] BoneName { get; } = Enumerable.Range(0, BoneCount)
            .Select(i => UnityEditor.ObjectNames.NicifyVariableName(((HumanBodyBones)i).ToString())).ToArray();

        // Legs, spine, head, arms; each finger bone hangs from the one before it, each proximal
        // from its hand; UpperChest under Chest.
        private static readonly int[] parents = new[] { -1, 0, 0, 1, 2, 3, 4, 0, 7, 54, 9, 54, 54, 11, 12, 13, 14, 15, 16, 5, 6, 10, 10, 10 }
            .Concat(Enumerable.Range(24, 30).Select(i => (i - 24) % 3 == 0 ? (i < 39 ? 17 : 18) : i - 1))
            .Append(8).ToArray();

        public static int GetParentBone(int i) => parents[i];
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    /// <summary>
    /// The main thread's context, as Unity's player loop installs it: what is posted from any
    /// thread runs on the main thread when the host calls ExecuteTasks once a frame.
    /// </summary>
    public sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public void ExecuteTasks()
        {
            for (var count = queue.Count; count > 0 && queue.TryDequeue(out var task); count--)
                task.Item1(task.Item2);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);

        /// <summary>Draws nothing: there is no renderer.</summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}
