/*
 * Each LateUpdate turns this object to face target, using upRef's up axis to fix the roll.
 */
using UnityEngine;

public class LookAt : MonoBehaviour {

  public Transform target;
  public Transform upRef;

  void Start () {
    if (!upRef) {
      upRef = transform;
    }
  }

  void LateUpdate () {
    var dir = target.position - transform.position;
    transform.rotation = Quaternion.LookRotation(dir, upRef.up);
  }
}
