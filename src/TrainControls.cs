/*
 * Binds cab controls to the Locomotive on this object or a parent. Start connects each assigned
 * input to the matching train value and sets the speedometer markers in km/h. Update then writes
 * the speed fraction to the gauge every frame.
 */
using UnityEngine;

public class TrainControls : MonoBehaviour {
    public PhysicalInput throttle, brake, steering, whistleCord, bellCord,
        lightSwitch, doors, doorsLeft, doorsRight, decoupleFront, decoupleBack;
    public PhysicalGauge speedometer;
    private Locomotive train;

    private void Start() {
        // Every Watch call and Update dereference train, so a Locomotive must exist up the
        // hierarchy.
        train = GetComponentInParent<Locomotive>();

        // Watch the various physical inputs
        if (throttle) throttle.Watch(train.speed);
        if (brake) brake.Watch(train.brakeForce);
        if (steering) steering.Watch(train.switchDir);
        if (whistleCord) whistleCord.Watch(train.whistleValue);
        if (bellCord) bellCord.Watch(train.bellValue);
        if (lightSwitch) lightSwitch.Watch(train.lightsEnabled);
        if (doors) doors.Watch(train.doorsOpen);
        if (doorsLeft) doorsLeft.Watch(train.doorsOpenLeft);
        if (doorsRight) doorsRight.Watch(train.doorsOpenRight);
        if (decoupleFront) decoupleFront.Watch(train.decoupleFront);
        if (decoupleBack) decoupleBack.Watch(train.decoupleBack);
        // Multiplies by 3.6 for km/h, e.g. a maxSpeed of 20 gives markers 0 to 72.
        if (speedometer) speedometer.UpdateMarkers(0, (int)(train.maxSpeed * 3.6f));
    }

    public void Eject() {
        // Forwards to the train found in Start.
        train.Eject();
    }

    private void Update() {
        if (speedometer && speedometer) {
            // Update the speedometer to the train's current speed
            speedometer.value = Mathf.Abs(train.currentSpeed / train.maxSpeed);
            speedometer.SyncView(false);
        }
    }
}
