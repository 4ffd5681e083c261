/*
 * Holds a powerSource flag set from outside and a powered property that returns touchedRail and
 * then clears it, so each true is read only once.
 */
using System.Collections.Generic;
using UnityEngine;

public class Powerable : MonoBehaviour
{
    public bool powerSource = false;
    public bool powered
    {
        get
        {
            if (touchedRail)
            {
                touchedRail = false;
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    private bool touchedRail = false;
    private List<Powerable> powerables = new List<Powerable>();
	
    void Start()
    {
        
    }
}
