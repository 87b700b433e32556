/*
 * Static lookup of effect prefabs by object name, served from the list on the instance registered
 * in Start.
 */
using System.Collections.Generic;
using UnityEngine;



public class CardEffectsLibrary : MonoBehaviour {
	public List<GameObject> effects = new List<GameObject>();
	
	void Start(){
		instance = this;
	}
	
	private static CardEffectsLibrary instance;
	public static CardEffectsLibrary Get(){
		return instance;
	}

    public static GameObject GetEffect(string name)
    {
        // Returns null until Start has run.
        if(instance != null)
            return instance.effects.Find(o => o.name == name);
        return null;
    }
}
