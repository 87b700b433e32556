/*
 * On state entry, sets the named bool to moving on every other Animator on this object and its
 * children.
 */
using UnityEngine;

public class StartAnimation : StateMachineBehaviour {
	public bool moving;
 	public string parameterName = "Moving";

 	public override void OnStateEnter( Animator animator, AnimatorStateInfo stateInfo, int layerIndex ) {
		Animator[] animators = animator.gameObject.GetComponentsInChildren<Animator>();
		if (animators != null) {
 			foreach (var animator2 in animators) {
				if (animator2 != animator) {
 					animator2.SetBool( parameterName, moving );
				}
 			}
 		}
 	}
}
