/*
 * Before each render, passes this camera's camera-to-world and projection matrices and the
 * intensity value to the material of the object named "Water", and turns on the camera's depth
 * texture for that material to sample.
 */
using UnityEngine;

namespace PrinoVio

{
	[ExecuteInEditMode]
	[RequireComponent(typeof(Camera))]
	class GlobalWater : MonoBehaviour
	{
		private Material material;
		Camera _camera;
		[Range(0,1)]
		public float intensity = 0.5f;
		void Start()
		{
			GameObject water_GameObject = GameObject.Find("Water");
			MeshRenderer water_MeshRenderer = water_GameObject.GetComponent<MeshRenderer>();
			// sharedMaterial means the values set in OnPreRender apply to every renderer using
			// this material, not only Water.
			material = water_MeshRenderer.sharedMaterial;
			
			_camera = GetComponent<Camera>();
			_camera.depthTextureMode = DepthTextureMode.Depth;

		}
		void OnPreRender()
		{
			if (_camera != null)
			{
				Matrix4x4 invertView = _camera.cameraToWorldMatrix;
				material.SetMatrix("_InverseView",  invertView);
				
				Matrix4x4 projectionMatrix = _camera.projectionMatrix;
				material.SetMatrix("_Projection", projectionMatrix);

				material.SetFloat("_Intensity", intensity);
			}	
		}
	
	}
}
