/*
 * Records the starting local position and rotation, then loops forever: it waits 20 to 30 seconds
 * and eases the transform back toward the stored pose over about ten frames.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RootMotionPositioner : MonoBehaviour
{
	Vector3 rememberPosition;
	Quaternion rememberRotation;
	float delay = 20f;

	// Use this for initialization
	void Start()
	{
		rememberPosition = transform.localPosition;
		rememberRotation = transform.localRotation;
		StartCoroutine(RefreshPosition());
	}

	IEnumerator RefreshPosition()
	{
		while (true)
		{
			yield return new WaitForSeconds(delay + Random.Range(0, delay*0.5f));
			// i is both the loop counter and the Lerp factor, stepping 0.1 each frame.
			var i = 0f;
			while (i<1)
			{
				transform.localPosition = Vector3.Lerp(transform.localPosition, rememberPosition, i);
				transform.localRotation = Quaternion.Lerp(transform.localRotation, rememberRotation, i);
				yield return null;
				i += 0.1f;
			}
		}

	}
}
