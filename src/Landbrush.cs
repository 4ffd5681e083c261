/*
 * Lets a held tool raise or lower deformable ground, and the items on it, inside a sphere whose
 * radius and falloff come from two physical inputs. While a FixedJoint holds the tool, FixedUpdate
 * gathers the deformables, spawnables and track nodes in the sphere with their start positions,
 * and LateUpdate shows the affected vertices as shaded particles. The first UsePrimaryContinuous
 * call starts a stroke, and later calls deform by the offset from its start. A physics step
 * without a call ends the stroke, and the lists are cleared only between strokes.
 */
using System.Collections.Generic;
using UnityEngine;

public class Landbrush : MonoBehaviour {
	public Transform radiusVis;
	public PhysicalInput inputRadius;
	public PhysicalInput inputFalloff;
	public float minRadius = 1f;
	public float maxRadius = 100f;
	public PhysicalInputValue valueRadius = new PhysicalInputValue(0f, 0);
	public PhysicalInputValue valueFalloff = new PhysicalInputValue(0f, 0);
	public Color highlightColor = Color.green;
	public Material highlightMat;
	private float infinity = 10000f;
	private RaycastHit hitInfo = new RaycastHit();
	private bool used = false;

	private List<DeformableTable> deformables = new List<DeformableTable>();
	private List<Vector4> verts = new List<Vector4>();
	private List<Transform> spawns = new List<Transform>();
	private List<Vector3> spawnPoses = new List<Vector3>();

	float radius => minRadius + (valueRadius * (maxRadius - minRadius));
	/// <summary>
	/// Falloff is the square of five times the value, floored at 0.1; e.g. value 0.2 gives 1, a
	/// linear blend.
	/// </summary>
	float falloff => Mathf.Max(0.1f, Mathf.Pow(valueFalloff * 5f, 2f));

	private bool deforming;
	private Vector3 deformOrigin;

	ParticleSystem particles;

	private void Start() {
		if (inputRadius) {
			inputRadius.Watch(valueRadius);
		}
		if (inputFalloff) {
			inputFalloff.Watch(valueFalloff);
		}
		particles = GetComponent<ParticleSystem>();
	}

	private void FixedUpdate() {
		// used is reset at the end of each step, so a stroke ends on the first physics step
		// without a use call.
		if (deforming && !used) {
			StopDeforming();
		}
		if (!deforming) {
			deformables.Clear();
			spawns.Clear();
			spawnPoses.Clear();
		}
		FixedJoint joint = GetComponent<FixedJoint>();
		if (joint) {
			radiusVis.gameObject.SetActive(true);
			radiusVis.localScale = Vector3.one * radius * 2f;

			Collider[] cols = Physics.OverlapSphere(radiusVis.position, radius);
			foreach (Collider col in cols) {
				DeformableTable deformable = col.GetComponentInParent<DeformableTable>();
				// Only the deformable's own deform collider adds it; its other colliders do not.
				if (deformable && deformable.deformCollider == col && !deformables.Contains(deformable)) {
					deformables.Add(deformable);
				}
				Spawnable spawn = col.GetComponentInParent<Spawnable>();
				if (spawn && !spawns.Contains(spawn.transform)) {
					spawns.Add(spawn.transform);
					spawnPoses.Add(spawn.transform.localPosition);
				}
				else {
					// The node lookup runs when the collider has no spawnable or when its
					// spawnable is already listed.
					FlexiTrackNode node = col.GetComponentInParent<FlexiTrackNode>();
					if (node && !spawns.Contains(node.transform)) {
						spawns.Add(node.transform);
						spawnPoses.Add(node.transform.localPosition);
					}
				}
			}
            // Objects destroyed since they were gathered are dropped, and spawns and spawnPoses
            // stay aligned index for index.
            deformables.RemoveAll((DeformableTable d) => !d || !d.gameObject);
            for (int i = spawns.Count - 1; i >= 0; i--) {
                if (!spawns[i] || !spawns[i].gameObject) {
                    spawns.RemoveAt(i);
                    spawnPoses.RemoveAt(i);
                }
            }
        }
		else {
			radiusVis.gameObject.SetActive(false);
		}

		used = false;
	}

	private void LateUpdate() {
		Vector3 pos = (deforming ? deformOrigin : radiusVis.position);
		List<Vector4> verts = new List<Vector4>();
		foreach (DeformableTable deformable in deformables) {
			verts.AddRange(deformable.GetEditableVerts(pos, radius));
		}
		ParticleSystem.Particle[] particlesArray = new ParticleSystem.Particle[verts.Count];
		// Emitting that many particles and then overwriting them gives one particle per vertex;
		// the shade is full where w is 0 and fades to none where w reaches the radius.
		particles.Emit(particlesArray.Length);
		particles.GetParticles(particlesArray);
		for (int i = 0; i < particlesArray.Length; i++) {
			particlesArray[i].position = verts[i];
			particlesArray[i].remainingLifetime = 1;
			float blend = 1f - Mathf.Pow(verts[i].w / radius, falloff);
			particlesArray[i].startColor = highlightColor * new Color(blend, blend, blend, 1f);
		}
		particles.SetParticles(particlesArray, particlesArray.Length);
	}

	private void StartDeforming() {
		deforming = true;
		deformOrigin = radiusVis.position;
	}
	private void Deform() {
		// deformVector is the total movement since the stroke began, and items are set from their
		// recorded start positions rather than moved step by step.
		Vector3 deformVector = radiusVis.position - deformOrigin;
		foreach (DeformableTable deformable in deformables) {
			deformable.Deform(deformOrigin, deformVector, radius, falloff);
		}
		for (int i = 0; i < spawns.Count; i++) {
			Transform spawn = spawns[i];
			Spawnable spawnable = spawn.GetComponent<Spawnable>();
			FlexiTrackNode node = spawn.GetComponent<FlexiTrackNode>();
			if ((spawnable && spawnable.snapped) || node) {
				if (spawn.parent) {
					Vector3 startPos = spawnPoses[i];
					Vector3 localOffset = startPos - spawn.parent.InverseTransformPoint(deformOrigin);
					float dist = localOffset.magnitude;
					if (dist <= radius) {
						float blend = 1f - Mathf.Pow(dist / radius, falloff);
						// The height change is the local vertical part of the movement, scaled by
						// blend and snapped to steps of 5; e.g. 12 up at blend 0.5 gives 6,
						// rounded to 5.
						float nudge = Mathf.Round(spawn.parent.InverseTransformDirection(deformVector).y * blend / 5f) * 5f;
						Vector3 newPos = new Vector3(startPos.x,
													 startPos.y + nudge,
													 startPos.z);
						spawn.localPosition = newPos;
					}
				}
			}
		}
	}
	private void StopDeforming() {
		deforming = false;
		foreach (DeformableTable deformable in deformables) {
			deformable.StopDeforming();
		}
	}

	public void UsePrimaryContinuous(Hand hand) {
		used = true;
		if (!deforming) {
			StartDeforming();
		}
		else {
			Deform();
		}
	}
	public void UseSecondary(Hand hand) {

	}
}
