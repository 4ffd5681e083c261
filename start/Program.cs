// The start: does the engine's part and no more. It registers the prefabs and the main scene, loads the scene,
// starts networking as Unity's network HUD would, and runs the player loop. Output: the game's Debug.Log lines.
//   start.exe [frames] [--host | --join ADDRESS] [--port PORT]
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

public static class Program
{
    const string Usage = "usage: start.exe [frames] [--host | --join ADDRESS] [--port PORT]";

    static volatile bool stopped;

    public static int Main(string[] args)
    {
        int frames = -1;
        bool host = false;
        string join = null;
        int port = 7777;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--host")
            {
                host = true;
            }
            else if (args[i] == "--join" && i + 1 < args.Length)
            {
                join = args[++i];
            }
            else if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
            {
                i++;
            }
            else if (!int.TryParse(args[i], out frames) || frames < 0)
            {
                System.Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        if (host && join != null)
        {
            System.Console.Error.WriteLine(Usage);
            return 2;
        }

        System.Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            stopped = true;
        };

        MainScene.Load();
        NetworkManagerUnity network = Object.FindObjectOfType<NetworkManagerUnity>();
        if (host || join != null)
        {
            // As the network HUD's buttons do.
            network.networkPort = port;
            if (host)
            {
                if (network.StartHost() == null)
                {
                    return 1;
                }
                Debug.Log("start: hosting on port " + network.networkPort);
            }
            else
            {
                network.networkAddress = join;
                network.StartClient();
                Debug.Log("start: joining " + join + ":" + port);
                MultiplayerManager.instance.onLayoutLoaded.Add(ReportLayout);
            }
        }

        // Frames run at the game's fixed rate while networked or running until stopped, else as fast as they can.
        bool paced = frames < 0 || host || join != null;
        Stopwatch clock = Stopwatch.StartNew();
        int players = 0;
        int avatars = 0;
        for (int frame = 0; (frames < 0 || frame < frames) && !stopped && !Application.quitRequested; frame++)
        {
            PlayerLoop.RunFrame();
            if (join != null)
            {
                ReportConnection();
            }
            if (host && NetworkServer.active && Players() != players)
            {
                players = Players();
                Debug.Log("start: players on this host: " + players);
            }
            if ((host || join != null) && Avatars() != avatars)
            {
                avatars = Avatars();
                Debug.Log("start: other players shown: " + avatars);
            }
            if (paced)
            {
                int wait = (int)((frame + 1) * Time.fixedDeltaTime * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }
        }

        PlayerLoop.SendApplicationQuit();
        PlayerLoop.Reset();
        return 0;
    }

    // Remote connections to this host (the host's own client is connection 0; a gone connection leaves a null).
    static int Players()
    {
        int count = 0;
        foreach (NetworkConnection conn in NetworkServer.connections)
        {
            if (conn != null && conn.hostId != -1)
            {
                count++;
            }
        }
        return count;
    }

    // The other players' avatars in the scene (the local player's own data is not one).
    static int Avatars()
    {
        return Object.FindObjectsOfType<RemotePlayer>().Length - (MultiplayerManager.GetLocalPlayer() ? 1 : 0);
    }

    static bool connected;

    // Logs when the client's connection comes up or goes down.
    static void ReportConnection()
    {
        NetworkManagerUnity network = Object.FindObjectOfType<NetworkManagerUnity>();
        bool now = network && network.client != null && network.client.isConnected;
        if (now != connected)
        {
            connected = now;
            Debug.Log(now ? "start: connected to " + network.networkAddress + ":" + network.networkPort : "start: disconnected");
        }
    }

    // Called by MultiplayerManager once the host's layout has arrived (in the frame the connection came up).
    static void ReportLayout()
    {
        ReportConnection();
        int count = 0;
        string names = string.Empty;
        foreach (Spawnable piece in Object.FindObjectsOfType<Spawnable>())
        {
            // Disabled ones are the inventory's display copies.
            if (piece.enabled)
            {
                count++;
                names += (names.Length > 0 ? ", " : string.Empty) + piece.name;
            }
        }
        Debug.Log("start: loaded the host's layout: " + count + " piece(s)" + (count > 0 ? " (" + names + ")" : string.Empty));
    }
}
