/*
 * Exercises the plugin's and receiver's inspectors by feeding edits through the GUI's user-edit
 * table and redrawing. Ticking "Run in editor" starts listening and drives the retargeters from
 * EditorApplication.update. Editing the ports rebinds them. Unticking, an assembly reload or
 * leaving edit mode stops the run and frees the ports. The receiver's Actor popup lists the
 * announced subjects and connects to the one picked.
 */
using LannoTix;
using UnityEditor;
using UnityEngine;
using Xunit;

public class EditorTests
{
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets a fresh avatar; it is made
    /// first because NewAvatar clears the scene, which would drop a plugin made before it.
    /// </summary>
    readonly GameObject avatar = TestScene.NewAvatar();
    readonly CalvaVoPlugin plugin = new GameObject("CalvaVo").AddComponent<CalvaVoPlugin>();

    static void Edit(Editor editor, string label, object value)
    {
        // The next inspector draw returns this value from the control with this label, as if the
        // user had entered it.
        GUI.UserEdits[label] = value;
        editor.OnInspectorGUI();
    }

    [Fact]
    public void RunInEditorStartsTheScriptsAndDrivesTheRetargetersUntilUnticked()
    {
        TestScene.InstallContext();
        var port = TestScene.FreePort();
        plugin.ListenPorts = new[] { port };
        using var server = TestScene.NewServer();
        var receiver = avatar.GetComponent<CalvaVoReceiver>();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        var restHips = avatar.Bone(HumanBodyBones.Hips).position;
        receiver.server = $"127.0.0.1:{server.Port()}/Actor1";
        var editor = Editor.CreateEditor(plugin);

        Edit(editor, "Run in editor", true);

        TestScene.AssertPortBound(port);
        var request = server.Receive();
        var datagram = StreamServer.StreamEncoder.Encode(TestScene.PoseFrame());
        server.Send(datagram, datagram.Length, request.RemoteEndPoint);
        TestScene.WaitUntil(() => retargeter.rig != null);
        // One editor update tick runs the retargeter, which places the hips at the rig's root
        // divided by its height.
        EditorApplication.update();
        TestScene.AssertNear(retargeter.rig.root_pos / retargeter.rig.height, avatar.Bone(HumanBodyBones.Hips).position);

        // Editing the ports while running reopens the sockets on the new ones.
        var newPort = TestScene.FreePort();
        Edit(editor, "Listen Ports", new[] { newPort });
        TestScene.AssertPortFree(port);
        TestScene.AssertPortBound(newPort);

        Edit(editor, "Run in editor", false);

        // Unticking unhooks the update delegate entirely, so retargeters are no longer driven.
        Assert.Null(EditorApplication.update);
        TestScene.AssertPortFree(newPort);
        TestScene.AssertNear(restHips, avatar.Bone(HumanBodyBones.Hips).position);
    }

    [Fact]
    public void AnAssemblyReloadOrLeavingEditModeStopsRunInEditor()
    {
        // Writes into the default ListenPorts array, so that array must already hold at least one
        // entry.
        var port = plugin.ListenPorts[0] = TestScene.FreePort();
        var editor = Editor.CreateEditor(plugin);

        Edit(editor, "Run in editor", true);
        // Raising the reload event stops the run just as unticking does, without touching the
        // toggle.
        AssemblyReloadEvents.beforeAssemblyReload();
        Assert.Null(EditorApplication.update);
        TestScene.AssertPortFree(port);

        // The toggle still shows running until the reload resets it; unticking and ticking starts again.
        Edit(editor, "Run in editor", false);
        Edit(editor, "Run in editor", true);
        TestScene.AssertPortBound(port);
        // The play-mode event with ExitingEditMode also stops the run and frees the port.
        EditorApplication.playModeStateChanged(PlayModeStateChange.ExitingEditMode);
        Assert.Null(EditorApplication.update);
        TestScene.AssertPortFree(port);

        // Leaving edit mode also unticked the toggle, so ticking starts again.
        Edit(editor, "Run in editor", true);
        TestScene.AssertPortBound(port);
        // Unticked at the end so the port and the update hook are released before the next test.
        Edit(editor, "Run in editor", false);
    }

    [Fact]
    public void TheActorPopupListsTheServersAndConnectsToThePickedActor()
    {
        var context = TestScene.InstallContext();
        var port = plugin.ListenPorts[0] = TestScene.FreePort();
        plugin.Start();
        using var server = TestScene.NewServer();
        server.Announce(port, "UnityLink", "Actor1");
        var receiver = avatar.GetComponent<CalvaVoReceiver>();
        var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
        retargeter.Start();
        retargeter.rig = TestScene.ParseRig(TestScene.PoseFrame());
        var editor = Editor.CreateEditor(receiver);
        var actor = $"127.0.0.1:{server.Port()}/Actor1";

        // The popup's options are rebuilt on each draw, so the inspector is redrawn until the
        // announcement is heard and an entry follows "Select".
        TestScene.WaitUntil(() =>
        {
            editor.OnInspectorGUI();
            return ((string[])GUI.Shown["Actor"]).Length > 1;
        });
        Assert.Equal(new[] { "Select", actor }, GUI.Shown["Actor"]);

        Edit(editor, "Actor", actor);
        Assert.Equal(actor, receiver.server);
        // Recorded for undo, so the scene is saved with the pick.
        Assert.True(Undo.Recorded.Contains(receiver), "the pick was not recorded");
        // Picking an actor connects at once, so the server gets the subscription request.
        Assert.Equal("unity:Actor1", System.Text.Encoding.ASCII.GetString(server.Receive().Buffer));

        // "Select" disconnects: the stream's end resets the pose on the main thread.
        Edit(editor, "Actor", "Select");
        context.PumpUntil(() => retargeter.rig == null);
        // Stops the listener that plugin.Start opened, releasing its port.
        plugin.OnDisable();
    }
}
