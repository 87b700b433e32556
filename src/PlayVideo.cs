/*
 * On every enable, hides the canvas group, waits frame by frame for the video to prepare, then
 * shows its texture on the raw image and plays it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;

public class PlayVideo : MonoBehaviour
{
	public RawImage playbackCanvas;
	public VideoPlayer videoPlayer;
	public CanvasGroup canvas;

	void OnEnable()
	{
		canvas.alpha = 0;
		StartCoroutine(PlayVid());
	}

	IEnumerator PlayVid()
	{
		videoPlayer.Prepare();
		while (!videoPlayer.isPrepared)
			yield return null;
		playbackCanvas.texture = videoPlayer.texture;
		videoPlayer.Play();
		canvas.alpha = 1;
	}
}
