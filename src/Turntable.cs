/*
 * Turns a turntable's axle toward one of nine stepped angles picked from a dial-driven input
 * value. The value is also stored for saves and network sync. FixedUpdate turns axle collisions
 * off while the parent Spawnable is unsnapped and eases the axle toward the target. Loading snaps
 * the axle straight to it.
 */
using UnityEngine;

public class Turntable : Rideable {
    public float turnSpeed = 0.1f;

    [Header("Turntable Properties")]
    public Transform axle;
    public PhysicalInputValue rot = new PhysicalInputValue(0.5f, 9);
    public PhysicalInputDial controlDial;

    const float stepAngle = 22.5f;
    const int stepCount = 9;

    Spawnable spawnable;
    Powerable powerable;
    Rigidbody axleBody;

    float midStep;
    float angleOffset;

    public override void Start() {
        base.Start();

        spawnable = GetComponentInParent<Spawnable>();
        powerable = GetComponent<Powerable>();

        axleBody = axle.GetComponent<Rigidbody>();
        axleBody.detectCollisions = false;

        if (controlDial) controlDial.Watch(rot);

        // floor(9/2) gives 4, the middle of steps 0 to 8.
        midStep = Mathf.FloorToInt(stepCount / 2f);
    }

    public void FixedUpdate() {
        if (spawnable.snapped) { // Enable collisions when snapped
            if (!axleBody.detectCollisions) axleBody.detectCollisions = true;
        } else { // Disable collisions when picked up
            if (axleBody.detectCollisions) axleBody.detectCollisions = false;
        }

        // Rotate the axle to match the new rotation
        float angle = CalculateAngle();
        // Turns at most turnSpeed degrees per physics step toward the target, while its Powerable's
        // source is on if it has one.
        if (!powerable || powerable.powerSource) axle.localEulerAngles = new Vector3(0, Mathf.MoveTowards(axle.localEulerAngles.y, angle, turnSpeed), 0);
    }

    /// <summary>
    /// Steps 0 to 3 give 0, 22.5, 45 and 67.5 degrees, and step 4 gives 90-11.25=78.75. Step 5
    /// gives 112.5-22.5=90, and step 8 gives 180-22.5=157.5.
    /// </summary>
    private float CalculateAngle() {
        int step = rot.step;
        float angle = step * stepAngle;
        // Flip the direction after the middle step
        if (step > midStep) {
            angle -= stepAngle;
        } else if (step == midStep) {
            angle -= stepAngle / 2;
        }

        return angle;
    }

    public override SaveDictionary ToPropDict() {
        var saveDict = base.ToPropDict();
        // Stored as text under "d" and read back as a float in FromPropDict.
        saveDict.Add("d", string.Empty + rot.value);
        return saveDict;
    }
    public override void FromPropDict(SaveDictionary props) {
        base.FromPropDict(props);
        rot.Set(props.Get<float>("d"));

        // Sets the angle directly so a loaded turntable starts at its target instead of sweeping
        // there.
        axle.localEulerAngles = new Vector3(0, CalculateAngle(), 0);
    }

    public override SaveDictionary ToNetPropDict(int netId) {
        var saveDict = base.ToNetPropDict(netId);
        // Uses the same "d" key as saves, so both load paths read it the same way.
        saveDict.Add("d", string.Empty + rot.value);
        return saveDict;
    }

    public override void FromNetPropDict(SaveDictionary props) {
        base.FromNetPropDict(props);
        rot.Set(props.Get<float>("d"));

        axle.localEulerAngles = new Vector3(0, CalculateAngle(), 0);
    }
}
