using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets an animator boolean on Start after a random delay.
/// </summary>
public class OpenWithRandomDelay : MonoBehaviour
{

	public Animator animator;
	public string booleanName;
	public float min, max;
	// Use this for initialization
	public void Start()
	{
		StartCoroutine(Opening());
	}

	IEnumerator Opening()
	{
		// The delay is drawn once, uniformly between min and max seconds.
		yield return new WaitForSeconds(UnityEngine.Random.Range(min, max));
		animator.SetBool(booleanName, true);
	}
}
