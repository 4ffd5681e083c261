/*
 * Declares an empty subclass of Grabbable with no members of its own.
 */
using UnityEngine;
using Valve.VR.InteractionSystem;

public class PhysicalInputLeverGrip : Grabbable
{

}
