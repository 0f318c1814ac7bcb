/*
 * Draws the default receiver inspector, plus an "Actor" popup listing the streams that the scene's
 * CalvaVoPlugin currently sees. Choosing an entry saves it on the receiver and reconnects at once;
 * choosing "Select" disconnects.
 */
using System;
using UnityEditor;
using UnityEngine;

namespace LannoTix
{
    [CustomEditor(typeof(CalvaVoReceiver))]
    class CalvaVoReceiverEditor : Editor
    {
        public override void OnInspectorGUI()
        {
            base.OnInspectorGUI();

            var plugin = GameObject.FindFirstObjectByType<CalvaVoPlugin>();
            // Without a plugin in the scene, only the default fields are shown.
            if (plugin == null)
                return;

            var receiver = (CalvaVoReceiver)target;

            var servers = plugin.GetServers();
            int serverIndex = ArrayUtility.IndexOf(servers, receiver.server);
            // A saved server that is no longer announced, or was never set, is shown as "Select".
            if (serverIndex == -1)
                serverIndex = 0;
            using (var change = new EditorGUI.ChangeCheckScope())
            {
                serverIndex = EditorGUILayout.Popup("Actor", serverIndex, servers);
                string server = servers[serverIndex];
                if (change.changed)
                {
                    // Recorded for undo, which also marks the scene changed, so the pick is saved.
                    Undo.RecordObject(receiver, "Select Actor");
                    receiver.server = server;
                    if (server != "Select")
                        receiver.StartServer("calvavo://" + server);
                    else
                        receiver.StartServer("");
                }
            }
        }
    }
}
