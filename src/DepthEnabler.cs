/*
 * Keeps a single instance that runs before each camera culls, in edit mode too. For that camera it
 * turns on the depth texture and publishes the inverse view-projection matrix to shaders as
 * _ViewProjectInverse. In stereo it publishes one matrix per eye, otherwise one matrix. Later
 * copies destroy their own component in Start.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class DepthEnabler : MonoBehaviour {
	public static DepthEnabler instance;

	void Start() {
		if (!instance) {
			instance = this;
		}
		else {
			DestroyImmediate(this);
		}
	}

	public void OnEnable() {
		Camera.onPreCull += PreCull;
	}

	public void OnDisable() {
		Camera.onPreCull -= PreCull;
	}

	void PreCull(Camera camera) {
		if (camera) {
			camera.depthTextureMode = DepthTextureMode.Depth;

			List<Matrix4x4> matrices = new List<Matrix4x4>();

			if (camera.stereoEnabled) {
				matrices.Add((camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Left) * camera.GetStereoViewMatrix(Camera.StereoscopicEye.Left)).inverse);
				matrices.Add((camera.GetStereoProjectionMatrix(Camera.StereoscopicEye.Right) * camera.GetStereoViewMatrix(Camera.StereoscopicEye.Right)).inverse);
			}
			else {
				matrices.Add((camera.projectionMatrix * camera.worldToCameraMatrix).inverse);
			}

			Shader.SetGlobalMatrixArray("_ViewProjectInverse", matrices);
		}
	}
}
