using System.Threading;
using LannoTix;
using UnityEngine;
using Xunit;

public class CalvaVoPluginTests
{
    [Fact]
    public void ListsTheSubjectsOfUnityLinkServersUntilTheyGoQuiet()
    {
        GameObject.Scene.Clear();
        var port = TestScene.FreePort();
        var plugin = new GameObject("CalvaVo").AddComponent<CalvaVoPlugin>();
        // 0 and the repeated port are skipped; binding the port twice would throw.
        plugin.ListenPorts = new[] { port, 0, port };
        plugin.Start();
        using var other = TestScene.NewServer();
        using var server = TestScene.NewServer();

        other.Announce(port, "OtherLink", "Actor0");
        server.Announce(port, "UnityLink", "Actor1", "Actor2");

        TestScene.WaitUntil(() => plugin.GetServers().Length > 1);
        Assert.Equal(new[] { "Select", $"127.0.0.1:{server.Port()}/Actor1", $"127.0.0.1:{server.Port()}/Actor2" }, plugin.GetServers());

        plugin.OnDisable();
        TestScene.AssertPortFree(port);
        // A server not heard from for 5 seconds is dropped.
        Thread.Sleep(5100);
        Assert.Equal(new[] { "Select" }, plugin.GetServers());
    }
}
