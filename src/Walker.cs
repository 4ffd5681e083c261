/*
 * Advances the gait phase each physics step before the Locomotive base runs. With switchDir at
 * 0.5, both legs share one phase. Otherwise the step turns rot, and the left phase mirrors the
 * right one as 1 - cycleRight.
 */
using UnityEngine;

public class Walker : Locomotive {

    [Header("Walker Properties")]
    public float cycleSpeed = 0.1f;

    public float turnSpeed;

    public float rot;

    public float cycle;
    public float cycleRight;
    public float cycleLeft;

    public override void FixedUpdate() {
        float cycleDir = adjustedSpeed * Time.fixedDeltaTime;
        // Maps switchDir from the range 0..1 to -1..1.
        float strafeDir = (switchDir.value - 0.5f) * 2;
        if (strafeDir == 0) {
            cycle = (cycle + cycleDir) % 1;
            cycleRight = (cycleRight + cycleDir) % 1;
            cycleLeft = cycleRight;
        } else {
            float strafe = cycleDir * -strafeDir;
            rot += strafe;
            cycleRight = (cycleRight + strafe) % 1;
            cycleLeft = 1 - cycleRight;
        }
        base.FixedUpdate();
    }
}
