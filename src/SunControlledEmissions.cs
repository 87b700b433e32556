/*
 * Tints the emission colors of shared materials toward a sun color. Initialize finds the scene
 * instance and records each material's starting emission. From then on, LateUpdate reapplies the
 * blend whenever colorStorage differs from the last applied color.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Change model emissions based on sun color.
/// </summary>
public class SunControlledEmissions : MonoBehaviour
{

	public Color colorStorage;	
	Color prevColorStorage;
	Dictionary<Material, Color> sunControlledMaterials;

	public void LateUpdate()
	{
		if (sunControlledMaterials != null && prevColorStorage != colorStorage)
			UpdateSunlightControlledEmisions();
	}

	/// <summary>
	/// Needs an instance of this component in the scene.
	/// </summary>
	public static void Initialize(List<GameObject> gos)
	{
		var inst = GameObject.FindObjectOfType<SunControlledEmissions>();
		inst.InitializeSunControlledMaterials(gos);
	}

	private void InitializeSunControlledMaterials(List<GameObject> gos)
	{
		sunControlledMaterials = new Dictionary<Material, Color>();
		foreach (var go in gos)
		{
			var rend = go.GetComponent<Renderer>();
			if(rend != null){
				// sharedMaterial is edited directly, so every renderer using it changes too.
				var mat = rend.sharedMaterial;
				sunControlledMaterials[mat] = mat.GetColor("_EmissionColor");
			}else{
				// Children are searched only when the object itself has no Renderer.
				var rends = go.GetComponentsInChildren<Renderer>();
				foreach (var rend2 in rends)
				{
					var mat = rend2.sharedMaterial;
				sunControlledMaterials[mat] = mat.GetColor("_EmissionColor");
				}
			}
		}
	}

	private void UpdateSunlightControlledEmisions()
	{
		prevColorStorage = colorStorage;
		foreach (var pair in sunControlledMaterials)
		{
			// The result is 75% sun color and 25% original emission.
			Color final = Color.Lerp(pair.Value,colorStorage,0.75f);
			pair.Key.SetColor("_EmissionColor", final);
		}
	}
}
