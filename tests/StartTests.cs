/*
 * Loads the main scene, runs it for 100 frames and requires that nothing is logged as an error or
 * exception. It then checks that the inventory resolves each of the four prefab pieces to the same
 * Spawnable that Resources loads from that piece's path.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainSceneRunsAndInventoryFindsEachPiece()
    {
        // The game keeps its files under the home folder, which Mono reads once at startup: test.sh points it at
        // a temp folder.
        Assert.True(SaveManager.GetUserDirPath().StartsWith(Path.GetTempPath().TrimEnd('/') + "/"),
            "HOME must be a temp folder (test.sh sets it), not " + SaveManager.GetUserDirPath());

        List<string> errors = new List<string>();
        // Only errors and exceptions are collected, so warnings and plain log lines don't fail the
        // test.
        Application.LogCallback onLog = (message, stack, type) =>
        {
            if (type == LogType.Error || type == LogType.Exception)
            {
                errors.Add(message);
            }
        };
        // The player loop is reset before the handler is hooked, and the finally block resets it
        // again, so this run starts and ends with an empty loop.
        PlayerLoop.Reset();
        Application.logMessageReceived += onLog;
        try
        {
            MainScene.Load();
            PlayerLoop.RunFrames(100);

            Assert.Empty(errors);
            Assert.True(Inventory.instance);
            // These paths follow the order of Prefabs.Pieces, so index i pairs a piece name with
            // its prefab path.
            string[] paths = { Prefabs.TablePath, Prefabs.TrackPath, Prefabs.LocomotivePath, Prefabs.CarPath };
            for (int i = 0; i < paths.Length; i++)
            {
                Spawnable piece = Inventory.instance.GetSpawnable(Prefabs.Pieces[i]);
                Assert.True(piece != null, Prefabs.Pieces[i] + " not found");
                Assert.Same(Resources.Load<Spawnable>(paths[i]), piece);
            }
        }
        finally
        {
            Application.logMessageReceived -= onLog;
            PlayerLoop.Reset();
        }
    }
}
