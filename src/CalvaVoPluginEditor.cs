/*
 * Lets the scene's CalvaVo components run inside the editor, without entering play mode, when the
 * inspector toggle is on. EditorStart calls Start on the plugin, every receiver and every
 * retargeter, then hooks the editor update so each retargeter's Update runs on every editor tick.
 * EditorStop undoes the hooks and calls OnDisable on the same objects. Running stops before an
 * assembly reload and when the editor leaves edit mode, so that the play-mode lifecycle takes over
 * from there. While running, any edit to the plugin's fields rebinds its listen ports.
 */
using UnityEditor;
using UnityEngine;

namespace LannoTix
{
    [CustomEditor(typeof(CalvaVoPlugin))]
    class CalvaVoPluginEditor : Editor
    {
        /// <summary>
        /// This is static, so the run state is shared by every plugin inspector and survives
        /// reselecting the object, but not an assembly reload.
        /// </summary>
        static bool isRunning = false;
        public override void OnInspectorGUI()
        {
            var plugin = (CalvaVoPlugin)target;
            using (var change = new EditorGUI.ChangeCheckScope())
            {
                base.OnInspectorGUI();
                // A port edit takes effect at once only while running; otherwise the new ports are
                // picked up by the next Start.
                if (change.changed && isRunning) plugin.OnListenPortsChange();
            }
            using (var change = new EditorGUI.ChangeCheckScope())
            {
                var check = GUILayout.Toggle(isRunning, "Run in editor");
                if (change.changed)
                {
                    if (check)
                    {
                        Debug.Log("CalvaVoPluginEditor: Run in editor Checked");
                        EditorStart();
                    }
                    else
                    {
                        Debug.Log("CalvaVoPluginEditor: Run in editor UnChecked");
                        EditorStop();
                    }
                    // The flag is stored after EditorStart or EditorStop returns, so it stays
                    // unchanged if either of them throws.
                    isRunning = check;
                }
            }
        }

        static void EditorStart()
        {
            Debug.Log("CalvaVoPluginEditor: EditorStart");

            // Both handlers are removed again in EditorStop, so repeated start and stop cycles do
            // not stack subscriptions.
            AssemblyReloadEvents.beforeAssemblyReload += EditorStop;
            EditorApplication.playModeStateChanged += OnModeChange;

            // Throws if the scene has no CalvaVoPlugin.
            GameObject.FindFirstObjectByType<CalvaVoPlugin>().Start();
            foreach (var receiver in GameObject.FindObjectsByType<CalvaVoReceiver>(FindObjectsSortMode.None))
                receiver.Start();
            foreach (var retargeter in GameObject.FindObjectsByType<CalvaVoRetargeter>(FindObjectsSortMode.None))
                retargeter.Start();

            // The update hook is added last, after every component has run Start.
            EditorApplication.update += EditorUpdate;
        }

        static void EditorUpdate()
        {
            foreach (var retargeter in GameObject.FindObjectsByType<CalvaVoRetargeter>(FindObjectsSortMode.None))
                retargeter.Update();
        }

        static void EditorStop()
        {
            Debug.Log("CalvaVoPluginEditor: EditorStop");

            AssemblyReloadEvents.beforeAssemblyReload -= EditorStop;
            EditorApplication.playModeStateChanged -= OnModeChange;

            EditorApplication.update -= EditorUpdate;

            GameObject.FindFirstObjectByType<CalvaVoPlugin>().OnDisable();
            foreach (var receiver in GameObject.FindObjectsByType<CalvaVoReceiver>(FindObjectsSortMode.None))
                receiver.OnDisable();
            foreach (var retargeter in GameObject.FindObjectsByType<CalvaVoRetargeter>(FindObjectsSortMode.None))
                retargeter.OnDisable();
        }

        static void OnModeChange(PlayModeStateChange change)
        {
            // Only the switch from edit mode to play mode stops the editor run; the other mode
            // changes are ignored.
            if (change == PlayModeStateChange.ExitingEditMode)
            {
                EditorStop();
                isRunning = false;
            }
        }
    }
}
