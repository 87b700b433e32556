/*
 * Fires an Animator trigger on the scene object whose name is typed into the CharacterName input
 * field. Each call looks the object up again.
 */
using UnityEngine;
using UnityEngine.UI;

public class CheckCharacterAnimation : MonoBehaviour
{

	private Animator anim;

	// Use this for initialization
	public void Start()
	{
	}

	public void SetIdleAnimation()
	{
		InputField text = GameObject.Find ("CharacterName").GetComponent<InputField> ();
		GameObject chatacter = GameObject.Find (text.text);
		// Takes the first Animator found on the object or its children.
		anim = chatacter.GetComponentInChildren<Animator>();
		anim.SetTrigger ("StartIdle");
	}

	public void SetMoveAnimation()
	{
		InputField text = GameObject.Find ("CharacterName").GetComponent<InputField> ();
		GameObject chatacter = GameObject.Find (text.text);
		anim = chatacter.GetComponentInChildren<Animator>();
		anim.SetTrigger ("StartMove");
	}
}
