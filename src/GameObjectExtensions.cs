/*
 * Adds GetActive to GameObject, returning whether it is active in the scene hierarchy.
 */
using UnityEngine;

public static class GameObjectExtensions 
{
	public static bool GetActive (this GameObject target ) {
		// False when any parent is inactive, even if this object's own active flag is set.
		return target.activeInHierarchy;
	}
}
