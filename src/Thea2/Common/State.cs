using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using UnityEngine;

namespace Thea2.Common
{
	/// <summary>
	/// A step of a StateMachine (a game phase, a server turn, an interface screen). The machine that
	/// opens it runs its lifecycle as coroutines, from the frame after it was opened: PreStart,
	/// Starting and PostStart while it opens, Activated once it is open, UpdateState every frame
	/// while it stays open, and PreClose, Closing and PostClose when it is closed. A step that
	/// throws is logged and the state goes on to its next step. Overrides call the base first
	/// (<c>yield return base.PreStart();</c>). A state may have child states (for example popups
	/// opened over a screen); they are closed before their parent finishes closing.
	/// </summary>
	public class State : MonoBehaviour
	{
		/// <summary>
		/// The steps in the order a state goes through them, so callers compare with &lt; and &gt;:
		/// below Running the state is still opening, above it it is closing or closed. Active and
		/// Running are the same step: fully open, activated and updated every frame.
		/// </summary>
		public enum StateStatus
		{
			/// <summary>Created; its opening has not begun (it may be waiting for the states it replaces to close).</summary>
			None,
			PreStart,
			StartedOpening,
			Started,
			Active,
			Running = Active,
			PreClose,
			Closing,
			PostClose,
			Closed,
		}

		/// <summary>The machine that opened this state and runs its lifecycle.</summary>
		public StateMachine stateMachine;

		/// <summary>The state this one was opened over, or null for a state opened at the machine's root.</summary>
		public State parent;

		/// <summary>States opened over this one, in opening order; a state leaves the list once it has closed.</summary>
		public List<State> children = new List<State>();

		public StateStatus stateStatus = StateStatus.None;

		/// <summary>The state whose children list holds this one: the parent, or the machine for a root state.</summary>
		internal State holder;

		/// <summary>The coroutine that opens and updates this state; stopped when the state is closed early.</summary>
		internal Coroutine lifeRoutine;

		public State()
		{
		}

		public virtual IEnumerator PreStart()
		{
			yield break;
		}

		public virtual IEnumerator Starting()
		{
			yield break;
		}

		public virtual IEnumerator PostStart()
		{
			yield break;
		}

		/// <summary>Called once, when the state has finished opening.</summary>
		public virtual void Activated()
		{
		}

		/// <summary>Called every frame while the state is open.</summary>
		public virtual void UpdateState()
		{
		}

		public virtual IEnumerator PreClose()
		{
			yield break;
		}

		public virtual IEnumerator Closing()
		{
			yield break;
		}

		public virtual IEnumerator PostClose()
		{
			yield break;
		}

		/// <summary>
		/// Offers the event to the open child states, the most recently opened first, and returns
		/// true as soon as one of them handles it. Overrides call the base first and handle the
		/// event themselves only when no child did.
		/// </summary>
		public virtual bool HandleEvent(object o)
		{
			for (int i = children.Count - 1; i >= 0; --i)
			{
				if (i >= children.Count)
				{
					continue;
				}
				State child = children[i];
				if (child != null && child.IsReceivingEvents() && child.HandleEvent(o))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>True from the start of its opening until it begins to close.</summary>
		internal bool IsReceivingEvents()
		{
			return stateStatus >= StateStatus.PreStart && stateStatus <= StateStatus.Running;
		}

		/// <summary>True until the state begins to close (a state still waiting to open counts as open).</summary>
		internal bool IsNotClosing()
		{
			return stateStatus <= StateStatus.Running;
		}

		/// <summary>
		/// Called by the machine once PostClose has finished: drops every event listener this state
		/// registered and destroys it. A state living on the machine's own GameObject (opened with
		/// OpenState&lt;T&gt;) is removed as a component; any other state takes its GameObject with it.
		/// </summary>
		protected internal virtual void OnStateClosed()
		{
			MHEventSystem.UnRegisterListenersLinkedToObject(this);

			if (stateMachine != null && gameObject == stateMachine.gameObject)
			{
				Destroy(this);
			}
			else if (gameObject != null)
			{
				Destroy(gameObject);
			}
		}
	}
}
