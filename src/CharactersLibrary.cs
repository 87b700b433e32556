/*
 * Static lookup of character prefabs by object name from the list on the instance registered in
 * Start. It returns null before Start or when nothing matches.
 */
using System.Collections.Generic;
using UnityEngine;



public class CharactersLibrary : MonoBehaviour {
	public List<GameObject> characters = new List<GameObject>();
	
	void Start()
	{
        instance = this;
	}
	
	private static CharactersLibrary instance;
	public static CharactersLibrary Get()
	{
		return instance;
	}

    public static GameObject GetObject(string name)
    {
        if(instance != null)
            return instance.characters.Find(o => o.name == name);
        return null;
    }
}
