using System.IO;
using UnityEngine;
using Xunit;

public class TrainTests
{
    // The main scene, with a straight line of track pieces laid along z on its table (z 12.5 to 12.5 + 5 * pieces).
    static GameObject[] Line(int pieces)
    {
        Assert.True(SaveManager.GetUserDirPath().StartsWith(Path.GetTempPath().TrimEnd('/') + "/"));
        PlayerLoop.Reset();
        MainScene.Load();
        GameObject[] track = new GameObject[pieces];
        for (int i = 0; i < pieces; i++)
        {
            track[i] = (GameObject)Object.Instantiate(Resources.Load<GameObject>(Prefabs.TrackPath), new Vector3(0, 0, 15 + i * 5), Quaternion.identity);
        }
        return track;
    }

    static T Car<T>(string path, float z, float yaw = 0) where T : Railcar
    {
        return Object.Instantiate(Resources.Load<T>(path), new Vector3(0, 0.5f, z), Quaternion.Euler(0, yaw, 0));
    }

    [Fact]
    public void LocomotiveDrivesAtThrottleSpeedOnPoweredRails()
    {
        Line(6);
        Locomotive loco = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        int derails = Stats.GetStat<int>("derailCount");
        loco.speed.Set(0.75f);
        loco.brakeForce.Set(1);
        PlayerLoop.RunSeconds(0.5f);
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed} {loco.transform.parent}");
        Assert.Equal(0, loco.currentSpeed);

        loco.brakeForce.Set(0);
        PlayerLoop.RunSeconds(1);
        float speed = loco.currentSpeed;
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        PlayerLoop.RunSeconds(0.5f);
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        Assert.InRange(speed, 6.25f, 7.5f);
        Assert.Equal(speed, loco.currentSpeed, 3);
        Assert.Equal(derails, Stats.GetStat<int>("derailCount"));

        PlayerLoop.RunSeconds(3);
        System.Console.WriteLine($"pos {loco.transform.position} rot {loco.transform.eulerAngles} speed {loco.currentSpeed} wa {loco.wheelAcceleration} powered {loco.powered} derailed {loco.derailed}");
        Assert.True(loco.derailed);
        Assert.Equal(derails + 1, Stats.GetStat<int>("derailCount"));
    }

    [Fact]
    public void CoupledTrainSharesControlsAndDecouplesFromTheEnd()
    {
        Line(9);
        // A locomotive, a boxcar and a second locomotive facing back, their couplings touching.
        Locomotive a = Car<Locomotive>(Prefabs.LocomotivePath, 20);
        Railcar car = Car<Railcar>(Prefabs.CarPath, 31);
        Locomotive b = Car<Locomotive>(Prefabs.LocomotivePath, 42, 180);
        PlayerLoop.RunSeconds(3);
        Assert.Same(car.backCoupling, a.frontCoupling.connectedCoupling);
        Assert.Same(b.frontCoupling, car.frontCoupling.connectedCoupling);
        int joints = 0;
        foreach (Railcar r in new Railcar[] { a, car, b })
        {
            foreach (ConfigurableJoint joint in r.GetComponents<ConfigurableJoint>())
            {
                // Reeled in: each anchor at its car's coupling point.
                Assert.Equal(new Vector3(0, 1, 5.5f), Vector3.Scale(joint.anchor, new Vector3(1, 1, Mathf.Sign(joint.anchor.z))));
                Assert.Equal(new Vector3(0, 1, 5.5f), Vector3.Scale(joint.connectedAnchor, new Vector3(1, 1, Mathf.Sign(joint.connectedAnchor.z))));
                joints++;
            }
        }
        Assert.Equal(2, joints);

        a.speed.Set(0.75f);
        a.brakeForce.Set(0.5f);
        a.switchDir.Set(1);
        a.lightsEnabled.Set(1);
        a.doorsOpen.Set(1);
        a.doorsOpenLeft.Set(0.5f);
        PlayerLoop.RunFrames(2);
        // The reversed locomotive takes the mirrored throttle and steering, and A's left is its right.
        Assert.Equal(0.25f, b.speed.value);
        Assert.Equal(new[] { 0.5f, 0.5f }, new[] { car.brakeForce.value, b.brakeForce.value });
        Assert.Equal(new[] { 1f, 0f }, new[] { car.switchDir.value, b.switchDir.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.lightsEnabled.value, b.lightsEnabled.value });
        Assert.Equal(new[] { 1f, 1f }, new[] { car.doors[1].value, b.doorsOpen.value });
        Assert.Equal(new[] { 0.5f, 0.5f, 0f }, new[] { car.doorsOpenLeft.value, b.doorsOpenRight.value, b.doorsOpenLeft.value });

        // Decoupling toward the front drops the far end of the train first, then the next car.
        a.decoupleFront.Set(1);
        PlayerLoop.RunFrames(2);
        Assert.Same(car.backCoupling, a.frontCoupling.connectedCoupling);
        Assert.Null(b.frontCoupling.connectedCoupling);
        Assert.Empty(b.GetComponents<ConfigurableJoint>());
        a.speed.Set(1);
        a.decoupleFront.Set(0);
        PlayerLoop.RunFrames(2);
        Assert.Equal(0.25f, b.speed.value);
        a.decoupleFront.Set(1);
        PlayerLoop.RunFrames(2);
        Assert.Null(a.frontCoupling.connectedCoupling);
        Assert.Null(car.backCoupling.connectedCoupling);
    }
}
