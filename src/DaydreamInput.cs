/*
 * Extends the SteamVR input with a three-by-three grid naming touchpad regions as directional
 * buttons, a middle button, or none.
 */
using System.Collections.Generic;
using UnityEngine;

internal class DaydreamInput : SteamVRInput{

    private enum TouchBtn{up,down,left,right,middle,none};

	private const float third = 0.33333334f;
	private const float twoThirds = 0.66666669f;


    /// <summary>
    /// Row zero holds up and row two down, with left before right; all four corner cells are none.
    /// </summary>
    List<List<TouchBtn>> btns;

    public GvrTrackedController trackedController;

    bool appBtn=false;

    public DaydreamInput()
    {
        btns = new List<List<TouchBtn>> {
            new List<TouchBtn> { TouchBtn.none, TouchBtn.up, TouchBtn.none },
            new List<TouchBtn> { TouchBtn.left, TouchBtn.middle, TouchBtn.right},
            new List<TouchBtn> { TouchBtn.none, TouchBtn.down, TouchBtn.none }};
    }
}
