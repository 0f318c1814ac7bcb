// Stand-in for the Unity editor's inspector and its events (UnityEditor, and GUI/GUILayout of
// UnityEngine). There is no window: the host says what the user does to the control with a given
// label (GUI.UserEdits) before it calls OnInspectorGUI, and reads what a control shows (GUI.Shown).
// A control that the user changes marks the GUI changed, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool changed;

        /// <summary>The user's next edit of each control, by label: the new value, or the option picked.</summary>
        public static readonly Dictionary<string, object> UserEdits = new Dictionary<string, object>();

        /// <summary>What each control, by label, showed when last drawn: the options of a popup.</summary>
        public static readonly Dictionary<string, object> Shown = new Dictionary<string, object>();

        internal static T Edit<T>(string label, T value)
        {
            if (!UserEdits.Remove(label, out var edit) || Equals(edit, value))
                return value;
            changed = true;
            return (T)edit;
        }
    }

    public static class GUILayout
    {
        public static bool Toggle(bool value, string text) => GUI.Edit(text, value);
    }
}

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEditor : Attribute
    {
        public Type inspectedType;

        public CustomEditor(Type inspectedType)
        {
            this.inspectedType = inspectedType;
        }
    }

    public class Editor
    {
        public Object target { get; set; }

        /// <summary>Makes the [CustomEditor] of the object's type (compiled with the scripts here), else the default inspector.</summary>
        public static Editor CreateEditor(Object targetObject)
        {
            var type = targetObject.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => t.GetCustomAttribute<CustomEditor>()?.inspectedType == targetObject.GetType()) ?? typeof(Editor);
            var editor = (Editor)Activator.CreateInstance(type, true);
            editor.target = targetObject;
            return editor;
        }

        /// <summary>The default inspector: a field that the user edits takes the new value.</summary>
        public virtual void OnInspectorGUI()
        {
            foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.IsDefined(typeof(HideInInspector)))
                    field.SetValue(target, GUI.Edit(ObjectNames.NicifyVariableName(field.Name), field.GetValue(target)));
            }
        }
    }

    public static class ObjectNames
    {
        /// <summary>"ListenPorts" becomes "Listen Ports".</summary>
        public static string NicifyVariableName(string name) => Regex.Replace(name, "(?<!^)([A-Z])", " $1");
    }

    public static class EditorGUI
    {
        public class ChangeCheckScope : IDisposable
        {
            private readonly bool outer = GUI.changed;

            public ChangeCheckScope()
            {
                GUI.changed = false;
            }

            public bool changed => GUI.changed;

            public void Dispose() => GUI.changed |= outer;
        }
    }

    public static class EditorGUILayout
    {
        public static int Popup(string label, int selectedIndex, string[] displayedOptions)
        {
            GUI.Shown[label] = displayedOptions;
            return Array.IndexOf(displayedOptions, GUI.Edit(label, displayedOptions[selectedIndex]));
        }
    }

    /// <summary>The undo history: the objects recorded before a change, which the editor then saves with the scene.</summary>
    public static class Undo
    {
        public static readonly List<Object> Recorded = new List<Object>();

        public static void RecordObject(Object objectToUndo, string name) => Recorded.Add(objectToUndo);
    }

    public static class ArrayUtility
    {
        public static int IndexOf<T>(T[] array, T value) => Array.IndexOf(array, value);
    }

    public enum PlayModeStateChange
    {
        EnteredEditMode,
        ExitingEditMode,
        EnteredPlayMode,
        ExitingPlayMode
    }

    /// <summary>Raised by the host, as the editor raises them.</summary>
    public static class AssemblyReloadEvents
    {
        public static Action beforeAssemblyReload;
    }

    public static class EditorApplication
    {
        public static Action update;
        public static Action<PlayModeStateChange> playModeStateChanged;
    }
}
