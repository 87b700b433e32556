/*
 * Tints an Image with the on or off colour matching a Toggle's state, once in Start and again on
 * every change.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChangeToggleColour : MonoBehaviour {

	public Toggle controller;
	public Image target;
	public Color off;
	public Color on;

	// Use this for initialization
	void Start () {
		if(target != null && controller != null){
			UpdateColor(controller.isOn);
			controller.onValueChanged.AddListener((bool x)=>{UpdateColor(x);});
		}
	}

	void UpdateColor(bool mode){
		if(mode){
			target.color = on;
		} else {
			target.color = off;
		}
	}
}
