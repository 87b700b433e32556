using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Thea2.Common
{
	/// <summary>
	/// Opens and closes States and runs their lifecycles as coroutines on this component, so its
	/// GameObject must be active. The machine is itself the root State: the states opened without a
	/// parent are its children, and HandleEvent offers an event to them, the most recent first.
	/// Subclasses: the game phases (GameplayManager), the server turns (SMTM) and the interface
	/// screens (UIManager).
	/// </summary>
	public class StateMachine : State
	{
		public StateMachine()
		{
		}

		/// <summary>
		/// Adds a new T to this machine's GameObject and opens it. With closeCurrent the states
		/// already open at the same level (the machine's root, or parent's children) are closed
		/// first, and the new state starts opening once they have finished closing.
		/// </summary>
		public T OpenState<T>(bool closeCurrent = false, State parent = null) where T : State
		{
			T state = gameObject.AddComponent<T>();
			OpenState(state, closeCurrent, parent);
			return state;
		}

		/// <summary>
		/// Opens an existing state (for example a screen instantiated from a prefab) over parent,
		/// or at the machine's root when parent is null or already closing. It returns with the
		/// state in None: PreStart begins on the next frame (with closeCurrent, once the replaced
		/// states have finished closing), so the caller can still give the state its data.
		/// </summary>
		public State OpenState(State state, bool closeCurrent, State parent)
		{
			if (state == null)
			{
				Debug.LogError("[ERROR]StateMachine " + name + " was asked to open a null state");
				return null;
			}

			if (parent != null && !parent.IsNotClosing())
			{
				Debug.LogWarning("State " + state.GetType().Name + " opened over closing state " + parent.GetType().Name + "; it is opened at the root instead");
				parent = null;
			}

			State holder = parent != null ? (State)parent : this;

			List<State> replaced = null;
			if (closeCurrent)
			{
				replaced = new List<State>();
				foreach (State s in new List<State>(holder.children))
				{
					if (s != null && s != state && s.IsNotClosing())
					{
						replaced.Add(s);
						CloseState(s);
					}
				}
			}

			state.stateMachine = this;
			state.parent = parent;
			state.holder = holder;
			state.stateStatus = StateStatus.None;
			holder.children.Add(state);

			state.lifeRoutine = StartCoroutine(RunState(state, replaced));
			return state;
		}

		/// <summary>
		/// Starts closing the state: PreClose, then its children are closed, then Closing and
		/// PostClose, after which it leaves its parent and is destroyed (OnStateClosed). A state
		/// already closing is left alone; one whose opening had not begun skips the three steps.
		/// </summary>
		public void CloseState(State state)
		{
			if (state == null || !state.IsNotClosing())
			{
				return;
			}

			StateMachine owner = state.stateMachine != null ? state.stateMachine : this;
			if (state.lifeRoutine != null)
			{
				owner.StopCoroutine(state.lifeRoutine);
				state.lifeRoutine = null;
			}

			bool started = state.stateStatus != StateStatus.None;
			state.stateStatus = StateStatus.PreClose;
			owner.StartCoroutine(CloseRoutine(state, started));
		}

		/// <summary>
		/// The most recently opened state of type T that is not closing, searched through every
		/// level of this machine; null if there is none.
		/// </summary>
		public T GetState<T>() where T : State
		{
			return FindOpen<T>(this);
		}

		private static T FindOpen<T>(State root) where T : State
		{
			for (int i = root.children.Count - 1; i >= 0; --i)
			{
				State s = root.children[i];
				if (s == null)
				{
					continue;
				}
				if (s is T && s.IsNotClosing())
				{
					return (T)s;
				}
				T found = FindOpen<T>(s);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		private static bool IsGone(State s)
		{
			return s == null || s.stateStatus == StateStatus.Closed;
		}

		private IEnumerator RunState(State state, List<State> replaced)
		{
			// The lifecycle begins a frame later, so the code that opened the state has handed it
			// its data before PreStart runs.
			yield return null;
			if (replaced != null)
			{
				while (replaced.Exists(s => !IsGone(s)))
				{
					yield return null;
				}
			}

			// A state opened over one that is still opening begins once that one runs: the parent's
			// own start comes first (NavBar.OnStart resets the task lists its child screen then
			// fetches in its PreStart).
			while (state != null && state.stateStatus == StateStatus.None && state.parent != null
				&& state.parent.stateStatus < StateStatus.Active && state.parent.IsNotClosing())
			{
				yield return null;
			}

			if (state == null || state.stateStatus != StateStatus.None)
			{
				yield break;
			}

			state.stateStatus = StateStatus.PreStart;
			yield return Guarded(state, "PreStart", state.PreStart);
			if (state == null || state.stateStatus != StateStatus.PreStart)
			{
				yield break;
			}

			state.stateStatus = StateStatus.StartedOpening;
			yield return Guarded(state, "Starting", state.Starting);
			if (state == null || state.stateStatus != StateStatus.StartedOpening)
			{
				yield break;
			}

			state.stateStatus = StateStatus.Started;
			yield return Guarded(state, "PostStart", state.PostStart);
			if (state == null || state.stateStatus != StateStatus.Started)
			{
				yield break;
			}

			state.stateStatus = StateStatus.Active;
			Call(state, "Activated", state.Activated);

			while (state != null && state.stateStatus == StateStatus.Active)
			{
				yield return null;
				if (state == null || state.stateStatus != StateStatus.Active)
				{
					break;
				}
				Call(state, "UpdateState", state.UpdateState);
			}
		}

		private IEnumerator CloseRoutine(State state, bool started)
		{
			// A state closed before it began opening runs none of its steps.
			if (started)
			{
				yield return Guarded(state, "PreClose", state.PreClose);
			}

			// Children go before the parent's own Closing, so PreClose still sees them alive.
			List<State> open = new List<State>();
			foreach (State child in new List<State>(state.children))
			{
				if (child == null)
				{
					continue;
				}
				open.Add(child);
				StateMachine childOwner = child.stateMachine != null ? child.stateMachine : this;
				childOwner.CloseState(child);
			}
			while (open.Exists(s => !IsGone(s)))
			{
				yield return null;
			}

			if (state == null)
			{
				yield break;
			}

			if (started)
			{
				state.stateStatus = StateStatus.Closing;
				yield return Guarded(state, "Closing", state.Closing);

				state.stateStatus = StateStatus.PostClose;
				yield return Guarded(state, "PostClose", state.PostClose);
			}

			state.stateStatus = StateStatus.Closed;
			if (state.holder != null)
			{
				state.holder.children.Remove(state);
			}
			Call(state, "OnStateClosed", state.OnStateClosed);
		}

		private static void Call(State state, string step, System.Action action)
		{
			try
			{
				action();
			}
			catch (System.Exception e)
			{
				Debug.LogError("[ERROR]" + step + " of state " + state.GetType().Name + " failed: " + e);
			}
		}

		/// <summary>
		/// Runs one lifecycle step (nested IEnumerators included) and ends it where it throws,
		/// logging the error, so that the state still goes on to its next step: a failing screen
		/// is not left half open or half closed.
		/// </summary>
		private static IEnumerator Guarded(State state, string step, System.Func<IEnumerator> routine)
		{
			Stack<IEnumerator> stack = new Stack<IEnumerator>();
			try
			{
				IEnumerator first = routine();
				if (first != null)
				{
					stack.Push(first);
				}
			}
			catch (System.Exception e)
			{
				Debug.LogError("[ERROR]" + step + " of state " + state.GetType().Name + " failed: " + e);
			}

			while (stack.Count > 0)
			{
				IEnumerator top = stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (System.Exception e)
				{
					Debug.LogError("[ERROR]" + step + " of state " + state.GetType().Name + " failed: " + e);
					yield break;
				}

				if (!moved)
				{
					stack.Pop();
					continue;
				}

				IEnumerator nested = top.Current as IEnumerator;
				if (nested != null)
				{
					stack.Push(nested);
					continue;
				}
				yield return top.Current;
			}
		}
	}
}
