// Unity's part, and no more: builds the scene, installs the main thread's SynchronizationContext,
// and calls the scripts as play mode does; with --editor, it goes through the two inspectors as a
// user of the Unity editor would. Start the stand-in stream server first (see README).
using System;
using System.Linq;
using System.Threading;
using LannoTix;
using UnityEditor;
using UnityEngine;

var plugin = new GameObject("CalvaVo").AddComponent<CalvaVoPlugin>();
var avatar = TPoseAvatar.Build();
var receiver = avatar.GetComponent<CalvaVoReceiver>();
var retargeter = avatar.GetComponent<CalvaVoRetargeter>();
var animator = avatar.GetComponent<Animator>();
var context = new UnitySynchronizationContext();
SynchronizationContext.SetSynchronizationContext(context);

// Frames at about 60 a second: the frame's work, then what other threads posted to the main thread.
void Frames(double seconds, Action update)
{
    for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(16))
    {
        update();
        context.ExecuteTasks();
    }
}

// The first actor once a server's announcement lists one, or null after 3 seconds.
string WaitForActor(Func<string[]> listed, Action update)
{
    for (var end = DateTime.Now.AddSeconds(3); DateTime.Now < end; Frames(0.1, update))
    {
        var servers = listed();
        if (servers.Length > 1)
        {
            Console.WriteLine($"Servers: {string.Join(", ", servers)}");
            return servers[1];
        }
    }
    Console.WriteLine("No stream server heard within 3 seconds: start the stand-in server first (see README).");
    return null;
}

void PrintPose(string title)
{
    Console.WriteLine(title);
    foreach (var bone in new[] { HumanBodyBones.Hips, HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
        Console.WriteLine($"  {bone}: {animator.GetBoneTransform(bone).position}");
}

void PrintWeights() => Console.WriteLine("Blend shapes: " +
    string.Join(", ", receiver.LatestBlendShapes.Where(weight => weight.Value > 0).Select(weight => $"{weight.Key} {weight.Value:F2}")));

if (!args.Contains("--editor"))
{
    plugin.Start();
    var actor = WaitForActor(plugin.GetServers, () => { });
    if (actor == null)
    {
        plugin.OnDisable();
        return;
    }
    receiver.server = actor;
    receiver.Start();
    retargeter.Start();
    PrintPose("Rest pose:");
    Frames(3, retargeter.Update);
    PrintWeights();
    PrintPose("Posed after the stream:");

    plugin.OnDisable();
    receiver.OnDisable();
    retargeter.OnDisable();
    Frames(0.1, () => { });
    PrintPose("After OnDisable:");
}
else
{
    void EditorTick() => EditorApplication.update?.Invoke();

    var pluginEditor = Editor.CreateEditor(plugin);
    Console.WriteLine("Ticking \"Run in editor\"");
    GUI.UserEdits["Run in editor"] = true;
    pluginEditor.OnInspectorGUI();

    var receiverEditor = Editor.CreateEditor(receiver);
    var actor = WaitForActor(() =>
    {
        receiverEditor.OnInspectorGUI();
        return (string[])GUI.Shown["Actor"];
    }, EditorTick);
    if (actor != null)
    {
        Console.WriteLine($"Picking \"{actor}\" in the \"Actor\" popup");
        GUI.UserEdits["Actor"] = actor;
        receiverEditor.OnInspectorGUI();
        Frames(3, EditorTick);
        PrintWeights();
        PrintPose("Posed after the stream:");

        Console.WriteLine("Picking \"Select\" in the \"Actor\" popup");
        GUI.UserEdits["Actor"] = "Select";
        receiverEditor.OnInspectorGUI();
        Frames(0.5, EditorTick);
        PrintPose("After the stream stopped:");
    }
    Console.WriteLine("Unticking \"Run in editor\"");
    GUI.UserEdits["Run in editor"] = false;
    pluginEditor.OnInspectorGUI();
    Frames(0.1, EditorTick);
    PrintPose("After Run in editor stopped:");
}
