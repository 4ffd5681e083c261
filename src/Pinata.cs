/*
 * Makes a breakable mesh that reacts to melee weapon hits. Each hit lowers health, shows a damage
 * number and plays a sound, then either slices the mesh along a plane or jitters its vertices.
 * Slice splits every triangle into an upper and a lower polygon, keeps the upper half on this
 * object and gives the lower half to a clone, and each half keeps only the joints anchored on its
 * side.
 */
using System.Collections.Generic;
using UnityEngine;

public class Pinata : MonoBehaviour
{
	public DamageText damageText;

	public Transform confettiPuff;

	public Transform[] candies;

	public AudioClip[] hitSounds;

	public AudioClip[] sliceSounds;

	public Mesh mesh;

	public MeshCollider meshCollider;

	public Rigidbody body;

	private int[] meshTris;

	private Vector3[] meshNorms;

	private Vector3[] meshVerts;

	private float spawnTime;

	public int maxPieces = 5;

	public float health = 100f;

	public float sliceSpeed = 5f;

	private float damageTextOffset = 0.25f;

	public int candyCount = 20;

	private float warmupTime = 0.5f;

	public float crumpleSize = 0.001f;

	private float cutPercent = 0.25f;

	public int cutSize;

	public bool shelled;

	public void Start()
	{
		spawnTime = Time.time;
		mesh = GetComponent<MeshFilter>().mesh;
		meshTris = mesh.triangles;
		meshVerts = mesh.vertices;
		meshCollider = GetComponent<MeshCollider>();
		body = GetComponent<Rigidbody>();
		body.ResetCenterOfMass();
		body.SetDensity(1f);
		if (cutSize == 0)
		{
			// A 400-vertex mesh gives a cutSize of 100; a slice is refused if either half would
			// have that many vertices or fewer.
			cutSize = Mathf.RoundToInt(meshVerts.Length * cutPercent);
		}
	}

	private void Update()
	{ }

	public void Init()
	{ }

	private Vector3 SegmentIntersectPlaneAt(Vector3 a, Vector3 b, Vector3 position, Vector3 normal)
	{
		// Vector3.down times infinity marks "no hit" with a y of negative infinity, which is what
		// Slice tests for.
		Vector3 hit = Vector3.down;
		hit *= float.PositiveInfinity;
		Vector3 segment = b - a;
		float denominator = Vector3.Dot(normal, segment);
		if (denominator != 0f)
		{
			float numerator = Vector3.Dot(normal, position - a);
			float t = numerator / denominator;
			// Only crossings between the two endpoints count, so this tests the segment, not the
			// whole line.
			if (0f <= t && t <= 1f)
			{
				hit = a + segment * t;
			}
		}
		return hit;
	}

	private bool AbovePlane(Vector3 p, Vector3 position, Vector3 normal)
	{
		return Vector3.Dot(normal, p - position) >= 0f;
	}

	private void Slice(Vector3 slicePos, Vector3 sliceNorm)
	{
		meshTris = mesh.triangles;
		meshVerts = mesh.vertices;
		Vector2[] uv = mesh.uv;
		List<int> upperTris = new List<int>();
		List<Vector3> upperVerts = new List<Vector3>();
		List<Vector2> upperUvs = new List<Vector2>();
		List<int> lowerTris = new List<int>();
		List<Vector3> lowerVerts = new List<Vector3>();
		List<Vector2> lowerUvs = new List<Vector2>();
		for (int i = 0; i < meshTris.Length; i += 3)
		{
			List<Vector3> polyUpperVerts = new List<Vector3>();
			List<Vector2> polyUpperUvs = new List<Vector2>();
			List<Vector3> polyLowerVerts = new List<Vector3>();
			List<Vector2> polyLowerUvs = new List<Vector2>();
			for (int j = 0; j < 3; j++)
			{
				int index = meshTris[i + j];
				int nextIndex = meshTris[i + (j + 1) % 3];
				Vector3 vertex = meshVerts[index];
				Vector3 worldPoint = transform.TransformPoint(vertex);
				Vector3 nextWorldPoint = transform.TransformPoint(meshVerts[nextIndex]);
				Vector2 vertexUv = uv[index];
				// Side tests and edge crossings are done in world space, but vertices are stored
				// in local space, so crossings are converted back below.
				bool above = AbovePlane(worldPoint, slicePos, sliceNorm);
				if (above)
				{
					polyUpperVerts.Add(vertex);
					polyUpperUvs.Add(vertexUv);
				}
				else
				{
					polyLowerVerts.Add(vertex);
					polyLowerUvs.Add(vertexUv);
				}
				Vector3 intersection = SegmentIntersectPlaneAt(worldPoint, nextWorldPoint, slicePos, sliceNorm);
				if (intersection.y > float.NegativeInfinity)
				{
					// t is the fraction along the edge, used to interpolate the crossing point's
					// UV.
					float t = (intersection - worldPoint).magnitude / (nextWorldPoint - worldPoint).magnitude;
					Vector2 nextUv = uv[nextIndex];
					Vector2 intersectionUv = Vector2.Lerp(vertexUv, nextUv, t);
					intersection = transform.InverseTransformPoint(intersection);
					polyUpperVerts.Add(intersection);
					polyLowerVerts.Add(intersection);
					polyUpperUvs.Add(intersectionUv);
					polyLowerUvs.Add(intersectionUv);
				}
			}
			// Polygons are fanned from their first vertex without sharing vertices: if A is above
			// the plane and B and C are below, the upper side gets A, I1, I2 as one triangle and
			// the lower side gets I1, B, C, I2 as two.
			int upperIndex = 1;
			while (upperIndex < polyUpperVerts.Count - 1)
			{
				upperTris.Add(upperVerts.Count);
				upperTris.Add(upperVerts.Count + 1);
				upperTris.Add(upperVerts.Count + 2);
				upperUvs.Add(polyUpperUvs[0]);
				upperVerts.Add(polyUpperVerts[0]);
				upperUvs.Add(polyUpperUvs[upperIndex]);
				upperVerts.Add(polyUpperVerts[upperIndex++]);
				upperUvs.Add(polyUpperUvs[upperIndex % polyUpperUvs.Count]);
				upperVerts.Add(polyUpperVerts[upperIndex % polyUpperVerts.Count]);
			}
			int lowerIndex = 1;
			while (lowerIndex < polyLowerVerts.Count - 1)
			{
				lowerTris.Add(lowerVerts.Count);
				lowerTris.Add(lowerVerts.Count + 1);
				lowerTris.Add(lowerVerts.Count + 2);
				lowerUvs.Add(polyLowerUvs[0]);
				lowerVerts.Add(polyLowerVerts[0]);
				lowerUvs.Add(polyLowerUvs[lowerIndex]);
				lowerVerts.Add(polyLowerVerts[lowerIndex++]);
				lowerUvs.Add(polyLowerUvs[lowerIndex % polyLowerUvs.Count]);
				lowerVerts.Add(polyLowerVerts[lowerIndex % polyLowerVerts.Count]);
			}
		}
		if (upperVerts.Count <= cutSize || lowerVerts.Count <= cutSize || upperTris.Count >= 65000 || lowerTris.Count >= 65000)
		{
			return;
		}
		Transform puff = Object.Instantiate(confettiPuff);
		puff.position = slicePos;
		// All remaining candies spawn on the first successful slice, cycling through the candies
		// array; candyCount is then 0, so the clone made below spawns none.
		while (candyCount > 0)
		{
			Transform candy = Object.Instantiate(candies[candyCount % candies.Length]);
			candy.position = transform.position;
			candy.rotation = Random.rotation;
			candyCount--;
		}
		mesh.Clear();
		mesh.vertices = upperVerts.ToArray();
		mesh.uv = upperUvs.ToArray();
		mesh.triangles = upperTris.ToArray();
		mesh.RecalculateNormals();
		meshCollider.sharedMesh = mesh;
		spawnTime = Time.time;
		// The clone takes the lower half. Because of --maxPieces, this object's count drops as
		// well, so each slice uses up one piece for both halves.
		Pinata piece = Object.Instantiate(this);
		piece.maxPieces = --maxPieces;
		// Called directly so that the clone's mesh, collider and body fields point at its own
		// components before its mesh is replaced.
		piece.Start();
		piece.mesh.Clear();
		piece.mesh.vertices = lowerVerts.ToArray();
		piece.mesh.uv = lowerUvs.ToArray();
		piece.mesh.triangles = lowerTris.ToArray();
		piece.mesh.RecalculateNormals();
		piece.meshCollider.sharedMesh = piece.mesh;
		// Joint anchors are local, so they are moved to world space first; this half keeps the
		// joints above the plane and the clone keeps those below.
		Joint[] joints = GetComponents<Joint>();
		foreach (Joint joint in joints)
		{
			Vector3 anchorPoint = transform.TransformPoint(joint.anchor);
			if (!AbovePlane(anchorPoint, slicePos, sliceNorm))
			{
				Object.Destroy(joint);
			}
		}
		Joint[] pieceJoints = piece.GetComponents<Joint>();
		foreach (Joint joint in pieceJoints)
		{
			Vector3 anchorPoint = piece.transform.TransformPoint(joint.anchor);
			if (AbovePlane(anchorPoint, slicePos, sliceNorm))
			{
				Object.Destroy(joint);
			}
		}
		PlayRandomClip(sliceSounds);
		PlayRandomClip(sliceSounds);
		PlayRandomClip(sliceSounds);
	}

	private void Crumple(float amount)
	{
		// Each vertex moves along its normal by a random amount up to damage times speed times
		// crumpleSize, for example 10 × 2 × 0.001 = 0.02.
		amount *= crumpleSize;
		meshVerts = mesh.vertices;
		meshNorms = mesh.normals;
		for (int i = 0; i < meshVerts.Length; i++)
		{
			Vector3 vertex = meshVerts[i];
			Vector3 normal = meshNorms[i];
			vertex += normal * Random.Range(-amount, amount);
			meshVerts[i] = vertex;
		}
		mesh.vertices = meshVerts;
	}

	private void OnCollisionEnter(Collision collision)
	{
		MeleeWeapon weapon = collision.collider.GetComponentInParent<MeleeWeapon>();
		if (weapon)
		{
			// Damage is negative, so it is added to health and shown as a negative number; health
			// stops at 0.
			float damage = -weapon.damage * weapon.speed;
			health = Mathf.Max(0f, health + damage);
			int roundedDamage = Mathf.RoundToInt(damage);
			if (roundedDamage < 0)
			{
				DamageText text = Object.Instantiate(damageText);
				text.SetText(roundedDamage);
				text.transform.position = transform.position + Vector3.up * damageTextOffset;
			}
			float age = Time.time - spawnTime;
			// With sliceSpeed 5, the threshold is 1.25 plus 3.75 per point of health: 376.25 at
			// 100 health and 1.25 at none. spawnTime resets on each slice, so both halves wait 0.5
			// s before they can be sliced again.
			if (age >= warmupTime && maxPieces > 0 && weapon.speed > sliceSpeed * 0.25f + sliceSpeed * 0.75f * health)
			{
				Vector3 point = collision.contacts[0].point;
				Vector3 direction = weapon.velocity.normalized;
				// The cut plane contains both the weapon's up axis and its direction of travel.
				Vector3 sliceNormal = Vector3.Cross(collision.collider.transform.up, direction);
				Slice(point, sliceNormal);
			}
			else
			{
				Crumple(weapon.damage * weapon.speed);
			}
			PlayRandomClip(hitSounds);
		}
	}

	private void PlayRandomClip(AudioClip[] clips)
	{
		// An empty clip array plays nothing.
		if (clips.Length != 0)
		{
			OneShotAudio.PlayOnTarget(clips[Random.Range(0, clips.Length)], transform);
		}
	}
}
