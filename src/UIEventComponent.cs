using PrinoVio;
using UnityEngine;

public class UIEventComponent : MonoBehaviour {

	public GameObject target; 

	//Turns the target off when v is true, on when v is false.
	public void ReverseToggle(bool v){
		if (target != null) {
			// Does nothing when no target is assigned.
			target.SetActive (!v);
		}
	}

}
