using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using Thea2.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
	/// <summary>
	/// Base of every interface screen. UIManager instantiates the screen's prefab, sets ScreenType
	/// and opens it as a State of the UIManager; closing it through UIManager.Close runs the
	/// closing steps, unregisters it and destroys its GameObject.
	///
	/// Every Button and Toggle under the screen (not under a screen nested in it) is collected by
	/// its GameObject name and reports to ButtonClick: a Button when clicked, a Toggle whenever its
	/// value changes once the screen has begun opening, but for a value its own OnStart gives it.
	/// The screen's CanvasGroup (cGroup) fades it in while it opens and out while it closes, unless
	/// instantOpen; with delayedAnimateIn it stays hidden until SetVisible shows it.
	/// OnStart runs when the screen has started (stateStatus Started), at least one frame after it
	/// was opened, so the opener can hand it its data first.
	/// </summary>
	public class ScreenBase : State
	{
		private const float FadeTime = 0.2f;
		// No fade takes more than four frames, whatever the frame time.
		private const float MinFadeStep = 0.25f;

		/// <summary>Shown at once instead of faded in; set it before base.Awake runs.</summary>
		public bool instantOpen;

		/// <summary>Set during PreStart to keep the screen hidden after it opens, until SetVisible(true, ...).</summary>
		public bool delayedAnimateIn;

		/// <summary>The screen's CanvasGroup, added if the prefab has none.</summary>
		public CanvasGroup cGroup;

		public UIManager.Screen ScreenType { get; set; }

		private Dictionary<string, Selectable> selectables;
		private readonly HashSet<Selectable> wired = new HashSet<Selectable>();
		private readonly HashSet<string> missingWarned = new HashSet<string>();
		private Coroutine fadeRoutine;
		private bool inOnStart;

		protected virtual void Awake()
		{
			EnsureCanvasGroup();
			cGroup.alpha = instantOpen ? 1f : 0f;
			CollectSelectables();
		}

		protected virtual void Start()
		{
		}

		public override IEnumerator PreStart()
		{
			yield return base.PreStart();

			EnsureCanvasGroup();
			if (selectables == null)
			{
				CollectSelectables();
			}
		}

		public override IEnumerator Starting()
		{
			yield return base.Starting();

			if (instantOpen)
			{
				cGroup.alpha = 1f;
			}
			else if (!delayedAnimateIn)
			{
				yield return Fade(1f);
			}
		}

		public override IEnumerator PostStart()
		{
			yield return base.PostStart();

			inOnStart = true;
			OnStart();
			inOnStart = false;
		}

		/// <summary>The screen's own setup, run once it has started (stateStatus Started).</summary>
		public virtual void OnStart()
		{
		}

		public override IEnumerator Closing()
		{
			yield return base.Closing();

			StopFade();
			cGroup.interactable = false;
			cGroup.blocksRaycasts = false;
			if (!instantOpen)
			{
				yield return Fade(0f);
			}
		}

		/// <summary>
		/// Called for every click of a collected Button and every value change of a collected
		/// Toggle (s is the control, matched by overrides on s.name or by reference). The base
		/// takes (returns true for) the clicks that reach a screen that is already closing, so that
		/// overrides written as <c>if (base.ButtonClick(s)) return true;</c> ignore them.
		/// </summary>
		protected virtual bool ButtonClick(Selectable s)
		{
			return stateStatus > StateStatus.Running;
		}

		/// <summary>
		/// The collected Button or Toggle with this GameObject name. A control added to the screen
		/// after it was collected is looked up in the hierarchy and collected then.
		/// </summary>
		public T GetSelectable<T>(string name) where T : Selectable
		{
			EnsureSelectables();

			Selectable s;
			if (!selectables.TryGetValue(name, out s) || s == null)
			{
				GameObject go = GameObjectUtils.FindByName(gameObject, name, false);
				s = go != null ? go.GetComponent<Selectable>() : null;
				if (s != null)
				{
					selectables[name] = s;
					Wire(s);
				}
			}

			T result = s as T;
			if (result == null && missingWarned.Add(name))
			{
				Debug.LogWarning("Screen " + GetType().Name + " has no " + typeof(T).Name + " named " + name);
			}
			return result;
		}

		/// <summary>Every collected control, keyed by its GameObject name.</summary>
		public Dictionary<string, Selectable> GetSelectables()
		{
			EnsureSelectables();
			return selectables;
		}

		/// <summary>The parent state as T, or null when there is none or it is of another type.</summary>
		public T GetParentAs<T>() where T : class
		{
			return parent as T;
		}

		/// <summary>The child states that are screens and are not closing.</summary>
		public List<ScreenBase> GetChildScreens()
		{
			List<ScreenBase> list = new List<ScreenBase>();
			foreach (State child in children)
			{
				ScreenBase sb = child as ScreenBase;
				if (sb != null && sb.IsNotClosing())
				{
					list.Add(sb);
				}
			}
			return list;
		}

		/// <summary>Shows or hides the screen, fading when animate is true; showing it ends a delayed animate-in.</summary>
		public void SetVisible(bool visible, bool animate)
		{
			EnsureCanvasGroup();
			StopFade();
			if (visible)
			{
				delayedAnimateIn = false;
			}

			float target = visible ? 1f : 0f;
			if (animate && isActiveAndEnabled)
			{
				fadeRoutine = StartCoroutine(Fade(target));
			}
			else
			{
				cGroup.alpha = target;
			}
		}

		/// <summary>
		/// Whether this screen stops the player from interacting with what lies below it (the world
		/// map, lower layers): by default while its CanvasGroup blocks raycasts.
		/// </summary>
		public virtual bool BlockInteractionBelow()
		{
			return cGroup == null || cGroup.blocksRaycasts;
		}

		/// <summary>Leaves UIManager's lists (raising UIScreenClose), then drops listeners and is destroyed.</summary>
		protected internal override void OnStateClosed()
		{
			MHEventSystem.UnRegisterListenersLinkedToObject(this);
			if (UIManager.Get() != null)
			{
				UIManager.Get().Unregister(this);
			}
			base.OnStateClosed();
		}

		private void EnsureCanvasGroup()
		{
			if (cGroup == null)
			{
				cGroup = GetComponent<CanvasGroup>();
				if (cGroup == null)
				{
					cGroup = gameObject.AddComponent<CanvasGroup>();
				}
			}
		}

		private void EnsureSelectables()
		{
			if (selectables == null)
			{
				CollectSelectables();
			}
		}

		/// <summary>
		/// Indexes the controls by GameObject name, inactive ones included; of two with the same
		/// name the later one in the hierarchy wins. Controls of a screen nested inside this one
		/// belong to that screen.
		/// </summary>
		private void CollectSelectables()
		{
			selectables = new Dictionary<string, Selectable>();
			foreach (Selectable s in GetComponentsInChildren<Selectable>(true))
			{
				if (OwnerScreen(s) != this)
				{
					continue;
				}
				selectables[s.name] = s;
				Wire(s);
			}
		}

		private static ScreenBase OwnerScreen(Component c)
		{
			Transform t = c.transform;
			while (t != null)
			{
				ScreenBase sb = t.GetComponent<ScreenBase>();
				if (sb != null)
				{
					return sb;
				}
				t = t.parent;
			}
			return null;
		}

		private void Wire(Selectable s)
		{
			if (!wired.Add(s))
			{
				return;
			}

			Button button = s as Button;
			if (button != null)
			{
				button.onClick.AddListener(() => { ButtonClick(button); });
				return;
			}

			Toggle toggle = s as Toggle;
			if (toggle != null)
			{
				// a toggle set by code before the screen has begun opening (its opener syncing it,
				// as NavBar.SwitchToggle does) or by the screen's own OnStart (TaskScreen restoring
				// ToggleShowBusy before Gathering has its sort pack) is not a click
				toggle.onValueChanged.AddListener((bool on) => { if (stateStatus != StateStatus.None && !inOnStart) ButtonClick(toggle); });
			}
		}

		private void StopFade()
		{
			if (fadeRoutine != null)
			{
				StopCoroutine(fadeRoutine);
				fadeRoutine = null;
			}
		}

		private IEnumerator Fade(float target)
		{
			float from = cGroup.alpha;
			float t = 0f;
			while (t < 1f)
			{
				t += Mathf.Max(Time.deltaTime / FadeTime, MinFadeStep);
				cGroup.alpha = Mathf.Lerp(from, target, t);
				yield return null;
			}
			cGroup.alpha = target;
			fadeRoutine = null;
		}
	}
}
