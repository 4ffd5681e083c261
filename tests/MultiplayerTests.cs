using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

// The other player's game: a second app domain of this process, whose engine and game state (statics) are its own.
// The test's thread drives it; calls take lambdas that capture nothing, and plain values.
public class Peer : MarshalByRefObject
{
    public object Do(Func<object, object> f, object arg = null)
    {
        return f(arg);
    }
}

// Two players on loopback: the host in the test's own domain, the client in a Peer, each with the main scene and a
// light switch that the SceneSaveManager keeps and a PhysicalNetworkSync shares, and the host's locomotive.
public class MultiplayerTests : IDisposable
{
    static readonly List<string> errors = new List<string>();
    static bool layoutLoaded;

    readonly AppDomain domain;
    readonly Peer client;
    readonly Locomotive loco;

    public MultiplayerTests()
    {
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/') + "/", SaveManager.GetUserDirPath());
        int port = (int)Play(0);
        loco = ((GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.LocomotivePath), new Vector3(5, 0, 35), Quaternion.identity)).GetComponent<Locomotive>();
        domain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
        client = (Peer)domain.CreateInstanceAndUnwrap(typeof(Peer).Assembly.FullName, typeof(Peer).FullName);
        client.Do(Play, port);
    }

    public void Dispose()
    {
        client.Do(a => { PlayerLoop.Reset(); return null; });
        AppDomain.Unload(domain);
        PlayerLoop.Reset();
    }

    // Loads the main scene and hosts on a free port (port 0; returns the port) or joins 127.0.0.1:port.
    static object Play(object port)
    {
        PlayerLoop.Reset();
        errors.Clear();
        SteamVR_Controller.ResetAll();
        layoutLoaded = false;
        Application.logMessageReceived -= OnLog;
        Application.logMessageReceived += OnLog;
        MainScene.Load();
        GameObject lights = new GameObject("Lights");
        lights.transform.SetParent(Object.FindObjectOfType<SceneSaveManager>().transform, false);
        PhysicalInputSlider slider = Prefabs.Slider(lights.transform, "LightSwitch", new Vector3(9, 21.4f, 7), 8);
        slider.gameObject.AddComponent<PhysicalNetworkSync>();
        lights.AddComponent<PhysicalInputSync>().inputs = new PhysicalInput[] { slider };
        MultiplayerManager.instance.onLayoutLoaded.Add(() => layoutLoaded = true);
        NetworkManagerUnity network = Object.FindObjectOfType<NetworkManagerUnity>();
        network.networkPort = (int)port;
        if ((int)port == 0)
        {
            network.StartHost();
        }
        else
        {
            network.networkAddress = "127.0.0.1";
            network.StartClient();
        }
        return network.networkPort;
    }

    static void OnLog(string message, string stack, LogType type)
    {
        if (type == LogType.Error || type == LogType.Exception)
        {
            errors.Add(message);
        }
    }

    // Runs frames on both sides until done holds (false after 10 s).
    bool Until(Func<bool> done)
    {
        for (System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; Thread.Sleep(1))
        {
            PlayerLoop.RunFrame();
            client.Do(a => { PlayerLoop.RunFrame(); return null; });
            if (done())
            {
                return true;
            }
        }
        return false;
    }

    // The position of the live piece called name, or null.
    static object Find(object name)
    {
        foreach (Spawnable piece in Object.FindObjectsOfType<Spawnable>())
        {
            if (piece.enabled && piece.spawnableName == (string)name)
            {
                return piece.transform.position.ToString();
            }
        }
        return null;
    }

    // The right hand (device 2) of the client: sets its pose in the rig and its trigger, returns what it holds.
    static object RightHand(object poseAndTrigger)
    {
        float[] p = (float[])poseAndTrigger;
        SteamVR_Controller.Input(2).SetPose(new Vector3(p[0], p[1], p[2]), Quaternion.identity);
        SteamVR_Controller.Input(2).SetPress(SteamVR_Controller.ButtonMask.Trigger, p[3] > 0);
        Hand hand = GameObject.Find("Controller (right)").GetComponentInChildren<Hand>();
        return hand.grabTarget ? hand.grabTarget.name : null;
    }

    // Each live piece as "name network-id position", sorted.
    static object Pieces(object unused)
    {
        return string.Join("; ", Object.FindObjectsOfType<Spawnable>().Where(p => p.enabled).Select(p => p.spawnableName + " " + MultiplayerManager.GetNetworkId(p.GetInstanceID()) + " " + p.transform.position).OrderBy(p => p));
    }

    static float Lights(object unused)
    {
        return GameObject.Find("Lights").GetComponent<PhysicalInputSync>().value.value;
    }

    // The joining client gets the host's layout and scene values, pieces spawned, moved and removed on either
    // side follow on the other, and leaving ends the session.
    [Fact]
    public void HostAndJoinKeepTheLayoutInSync()
    {
        GameObject.Find("Lights").GetComponent<PhysicalInputSync>().value.Set(1);
        Assert.True(Until(() => (bool)client.Do(a => layoutLoaded)), "the layout never arrived");
        Assert.Equal("(5.0, 0.0, 35.0)", client.Do(Find, "Locomotive"));
        Assert.Equal(1f, client.Do(a => Lights(a)));

        loco.transform.position += new Vector3(10, 0, 0);
        loco.bellValue.Set(1);
        Assert.True(Until(() => (string)client.Do(Find, "Locomotive") == "(15.0, 0.0, 35.0)"), "the host's move never arrived");
        Assert.Equal(1f, client.Do(a => Object.FindObjectOfType<Locomotive>().bellValue.value));

        // The client spawns a boxcar at its right palm, grabs it and carries it (the joint would) 10 units on.
        client.Do(a => Object.Instantiate(Resources.Load<GameObject>(Prefabs.CarPath), new Vector3(5, 19.5f, 7), Quaternion.identity).name);
        Assert.True(Until(() => (string)Find("Boxcar") == "(5.0, 19.5, 7.0)"), "the client's piece never arrived");
        Assert.True(Until(() => client.Do(RightHand, new[] { 0.25f, 1.1f, 0.3f, 1 }) != null), "the client's hand grabbed nothing");
        client.Do(a =>
        {
            GameObject.Find("Boxcar(Clone)").transform.position += new Vector3(0, 0, 10);
            return RightHand(new[] { 0.25f, 1.1f, 0.8f, 1 });
        });
        Assert.True(Until(() => (string)Find("Boxcar") == "(5.0, 19.5, 17.0)"), "the client's move never arrived");

        client.Do(a => { RightHand(new[] { 0.25f, 1.1f, 0.8f, 0 }); Object.Destroy(GameObject.Find("Boxcar(Clone)")); return null; });
        Object.Destroy(loco.gameObject);
        Assert.True(Until(() => Find("Boxcar") == null && client.Do(Find, "Locomotive") == null), "a removal never arrived");

        MultiplayerManager.instance.Disconnect();
        Assert.False(MultiplayerManager.connected || MultiplayerManager.isHost || NetworkServer.active);
        Assert.True(Until(() => !(bool)client.Do(a => MultiplayerManager.connected)), "the client stayed in the session");
        Assert.Empty(errors);
        Assert.Empty((List<string>)client.Do(a => errors));
    }

    // A client that placed a piece of its own before the join drops it and takes the host's layout with
    // its ids, so that a removal on the client removes the same piece on the host.
    [Fact]
    public void JoiningTakesTheHostsLayoutForTheClientsOwn()
    {
        client.Do(a => { Object.Instantiate(Resources.Load<GameObject>(Prefabs.CarPath), new Vector3(-5, 0, 35), Quaternion.identity); PlayerLoop.RunFrame(); return null; });
        Assert.True(Until(() => (bool)client.Do(a => layoutLoaded)), "the layout never arrived");
        Assert.Equal("Locomotive 1 (5.0, 0.0, 35.0); Table 0 (0.0, 0.0, 35.0)", Pieces(null));
        Assert.Equal(Pieces(null), client.Do(Pieces));

        client.Do(a => { Object.Destroy(Object.FindObjectOfType<Locomotive>().gameObject); return null; });
        Assert.True(Until(() => Find("Locomotive") == null), "the removal never arrived");
        Assert.Equal("Table 0 (0.0, 0.0, 35.0)", client.Do(Pieces));
        Assert.Equal(Pieces(null), client.Do(Pieces));
        Assert.Empty(errors);
        Assert.Empty((List<string>)client.Do(a => errors));
    }

    // Each player's head and hands reach the other as an avatar with a name tag, which rides the train its
    // player rides and goes when its player leaves.
    [Fact]
    public void RemotePlayersShowHeadHandsNameAndRide()
    {
        MultiplayerManager.GetLocalPlayer().playerName = "Host";
        string head = (string)client.Do(a =>
        {
            MultiplayerManager.GetLocalPlayer().playerName = "Guest";
            SteamVR_Controller.Input(0).SetPose(new Vector3(0.5f, 1.5f, 0.25f), Quaternion.Euler(0, 90, 0));
            RightHand(new[] { 0.75f, 1.25f, 0.5f, 0 });
            return MultiplayerManager.GetLocalPlayer().transform.position + " " + GameObject.Find("Controller (right)").GetComponentInChildren<Hand>().transform.position;
        });
        Func<RemotePlayer> avatar = () => Object.FindObjectsOfType<RemotePlayer>().FirstOrDefault(p => p != MultiplayerManager.GetLocalPlayer());
        Assert.True(Until(() => avatar() && avatar().transform.position + " " + avatar().handRight.position == head), "the client's avatar never came");
        Assert.Equal("Guest", avatar().GetComponentInChildren<MeshText>().text);
        Assert.Equal("Host", client.Do(a => Object.FindObjectsOfType<RemotePlayer>().First(p => p != MultiplayerManager.GetLocalPlayer()).GetComponentInChildren<MeshText>().text));

        // A tag that is hidden while its player's name changes shows the new name once it is back.
        MeshText tag = avatar().GetComponentInChildren<MeshText>();
        tag.gameObject.SetActive(false);
        client.Do(a => MultiplayerManager.GetLocalPlayer().playerName = "Guest 2");
        Assert.True(Until(() => avatar().playerName == "Guest 2"), "the new name never came");
        tag.gameObject.SetActive(true);
        Assert.True(Until(() => tag.text == "Guest 2"), "the tag kept the old name");

        // The client rides the locomotive (as its hand's use of it does).
        client.Do(a => { Object.FindObjectOfType<Locomotive>().Activate(GameObject.Find("Controller (right)").GetComponentInChildren<Hand>()); return null; });
        Assert.True(Until(() => avatar().transform.parent == loco.rideAnchor), "the avatar never rode along");

        client.Do(a => { MultiplayerManager.instance.Disconnect(); return null; });
        Assert.True(Until(() => !avatar()), "the avatar stayed");
        Assert.Empty(errors);
        Assert.Empty((List<string>)client.Do(a => errors));
    }

    // The client slides its light switch by hand and the host's switch follows; a change on the host goes back.
    [Fact]
    public void ControlValuesReachTheOtherSide()
    {
        Assert.True(Until(() => (bool)client.Do(a => layoutLoaded)));
        Assert.True(Until(() => client.Do(RightHand, new[] { 0.25f, 1.1f, 0.3f, 1 }) != null), "the client's hand grabbed nothing");
        client.Do(RightHand, new[] { 0.45f, 1.1f, 0.3f, 1 });
        Assert.True(Until(() => (float)client.Do(a => Lights(a)) == 0.5f));
        client.Do(RightHand, new[] { 0.45f, 1.1f, 0.3f, 0 });
        int settle = 50;
        Assert.True(Until(() => Lights(null) == 0.5f && --settle < 0), "the client's value never arrived");
        Assert.Equal(0f, GameObject.Find("LightSwitch").GetComponent<PhysicalInputSlider>().handle.localPosition.x);

        GameObject.Find("Lights").GetComponent<PhysicalInputSync>().value.Set(0.25f);
        Assert.True(Until(() => (float)client.Do(a => Lights(a)) == 0.25f), "the host's value never arrived");
        Assert.Empty(errors);
        Assert.Empty((List<string>)client.Do(a => errors));
    }
}
