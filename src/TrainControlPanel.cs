/*
 * Lets a summonable panel drive one chosen Locomotive at a time. Summoning picks a train if none
 * is set, and NextTrain/PrevTrain cycle through every Locomotive in the scene. SetTrain binds the
 * panel's inputs to that train's values, derives a camera offset from its bounds and starts a
 * pulsing highlight. Each LateUpdate then feeds the train's speed to the speedometer and holds the
 * first-person camera at the offset, or blanks the camera's render texture once when no train is
 * set.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class TrainControlPanel : Summonable {
    public PhysicalInput throttle, brake, steering, whistleCord, bellCord,
        lightSwitch, doors, doorsLeft, doorsRight, decoupleFront, decoupleBack;
    public PhysicalGauge speedometer;

    public Camera fpvCamera;
    public Material highlightMaterial;

    [System.NonSerialized]
    public Locomotive train;
    private Vector3 cameraOffset;

    public float highlightDuration = 5f;
    /// <summary>
    /// Kept so a later SetTrain can stop the previous pulse before starting a new one.
    /// </summary>
    private IEnumerator highlightCoroutine;

    private Hand hand;

    // Start is called before the first frame update
    void Start() {
        hand = FindObjectOfType<Hand>();
    }

    public override void Summon(Vector3 targetPos, Quaternion targetRot) {
        base.Summon(targetPos, targetRot);

        if (!train) NextTrain();
    }

    public void NextTrain() {
        SelectTrain(1);
    }
    public void PrevTrain() {
        SelectTrain(-1);
    }
    /// <summary>
    /// Wraps around the scene's trains, e.g. with 3 trains and the current at index 2, dir +1 gives
    /// (3+3)%3=0; from index 0, dir -1 gives (-1+3)%3=2. With no train set, the first train is
    /// chosen whatever the direction.
    /// </summary>
    private void SelectTrain(int dir) {
        var allTrains = new List<Locomotive>(FindObjectsOfType<Locomotive>());
        if (allTrains.Count <= 0) return;

        int idx = train ? allTrains.IndexOf(train) + dir : 0;
        idx = (idx + allTrains.Count) % allTrains.Count;
        SetTrain(allTrains[idx]);
    }

    /// <summary>
    /// Runs for about highlightDuration seconds; _RimExp follows 5*sin(t*10), swinging between -5
    /// and 5 about every 0.63 seconds.
    /// </summary>
    private IEnumerator HighlightTrain(Locomotive train) {
        float highlightTime = 0f;
        MaterialPropertyBlock matProps = new MaterialPropertyBlock();
        while (highlightTime <= highlightDuration) {
            highlightTime += Time.deltaTime;

            matProps.SetFloat("_RimExp", 5f * Mathf.Sin(highlightTime * 10f));
            train.gameObject.RenderHighlight(highlightMaterial, matProps);
            yield return null;
        }
    }

    public void SetTrain(Locomotive newTrain) {
        train = newTrain;

        // Use only the side distances for our camera offset
        Bounds bounds = Utils.GetTransformWorldBounds(train.transform, train.transform);
        cameraOffset = bounds.extents;
        // With x zeroed, the offset sits on the train's centreline, raised and pushed forward by
        // the half-sizes in y and z from the train's pivot.
        cameraOffset.x = 0f;

        if (highlightCoroutine != null) StopCoroutine(highlightCoroutine);
        highlightCoroutine = HighlightTrain(train);
        StartCoroutine(highlightCoroutine);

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
        // Multiplies by 3.6 to turn metres per second into km/h, so a maxSpeed of 25 gives markers
        // 0 to 90; the int cast drops fractions.
        if (speedometer) speedometer.UpdateMarkers(0, (int)(train.maxSpeed * 3.6f));

        // Update the FPV camera's parent
        if (fpvCamera) {
            // Unparented so the camera is not moved or destroyed with the panel; LateUpdate places
            // it in world space.
            fpvCamera.transform.parent = null;
            fpvCamera.gameObject.DontDestroyOnLoad();
        }
    }

    public void ResetThrottle() {
        if (train) train.speed.Set(0.5f);
    }

    public void Ride() {
        if (train && train.rideAnchor) {
            // Looked up again in case Start found no Hand.
            if (!hand) hand = FindObjectOfType<Hand>();
            train.Activate(hand);
        }
    }

    public override void LateUpdate() {
        base.LateUpdate();

        if (train) {
            // Update the speedometer to the train's current speed
            if (speedometer) {
                // Fraction of top speed, made positive so reversing reads the same, e.g. -10 of 25
                // gives 0.4.
                speedometer.value = Mathf.Abs(train.currentSpeed / train.maxSpeed);
                speedometer.SyncView(false);
            }

            // Set the FPV camera to the driver's view position
            if (fpvCamera) {
                if (!fpvCamera.enabled) fpvCamera.enabled = true;

                fpvCamera.transform.position = train.transform.TransformPoint(cameraOffset);
                fpvCamera.transform.rotation = train.transform.rotation;
            }
        } else { // Disable the camera when there's no train
            if (fpvCamera && fpvCamera.enabled) {
                fpvCamera.enabled = false;

                // Clears only the colour of the camera's target texture to black, then restores
                // the active target so later rendering is not redirected.
                RenderTexture.active = fpvCamera.targetTexture;
                GL.Clear(false, true, Color.black);
                RenderTexture.active = null;
            }
        }
    }

    public void SendMPUpdate() {
        if (train) MultiplayerManager.UpdateOnce(train);
    }
}
