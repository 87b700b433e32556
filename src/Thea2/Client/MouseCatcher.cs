/*
 * Drives the ZoomIn animator bool: a custom enter sets it unless the parent screen's canvas group
 * is non-interactable, and pointer exit clears it. While canBeBlocked is set, blocking enter and
 * exit calls disable and re-enable the animator.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Thea2.Client
{
	public class MouseCatcher : MonoBehaviour, IPointerExitHandler
	{
		Animator animator;
		bool canBeBlocked = false;
		int blockingCount = 0;

		// Use this for initialization
		void Start()
		{
			animator = GetComponent<Animator>();
		}

		public void OnCustomEnter()
		{
			ScreenBase screen = gameObject.GetComponentInParent<ScreenBase>();
			if (screen != null)
			{
				CanvasGroup canvasGroup = screen.GetComponent<CanvasGroup>();
				if (canvasGroup != null && canvasGroup.interactable == false)
				{
					return;
				}
			}
			animator.SetBool("ZoomIn", true);
			StartCoroutine(CanBeBlocked());
		}

		/// <summary>
		/// Clears canBeBlocked two frames later. From a pointer exit until then, blocking calls can
		/// act.
		/// </summary>
		IEnumerator CanBeBlocked()
		{
			yield return null;
			yield return null;
			canBeBlocked = false;
		}

		public void OnBlockingEnter()
		{
			blockingCount++;
			if (canBeBlocked && blockingCount > 0)
			{
				// Stopping coroutines also cancels a pending clear, so canBeBlocked stays set
				// until the matching exit.
				StopAllCoroutines();
				animator.enabled = false;
			}
		}
		public void OnBlockingExit()
		{
			blockingCount--;
			if (canBeBlocked && blockingCount == 0)
			{
				StartCoroutine(CanBeBlocked());
				animator.enabled = true;
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (animator.enabled == false)
			{
				animator.enabled = true;
			}
			animator.SetBool("ZoomIn", false);
			canBeBlocked = true;
			blockingCount = 0;
		}
	}
}
