using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sound library stored on scene, to retrieve all SFXes
/// </summary>
public class SFXLibrary : MonoBehaviour
{

	/// <summary>
	/// Set in Start, so lookups before that return null; the last library to start wins.
	/// </summary>
	static SFXLibrary instance = null;

	public List<AudioClip> sfx = new List<AudioClip>();

	// Use this for initialization
	void Start()
	{
		instance = this;
	}

	public static SFXLibrary Get(){
		return instance;
	}

	public static AudioClip GetSFX(string name)
	{
		if (instance != null)
		{
			// Linear search by clip name; the first match is returned, null if none.
			return instance.sfx.Find(o => o.name == name);
		}
		return null;
	}
}
