/*
 * A wheel with no drive, using Wheel's behaviour unchanged.
 */
using UnityEngine;

public class WheelPassive : Wheel
{

}
