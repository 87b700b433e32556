/*
 * Base class for states run by a TSStateMachine, with empty lifecycle hooks and an event hook that
 * reports events as unhandled by default. SendCurentBattlefieldIfNeeded sends a clone of the
 * machine's battlefield to the main thread and skips the send when it equals the last copy sent.
 */
using System;
using Thea2.Common;
using UnityEngine;
using Random = System.Random;

namespace Thea2.Server
{
	public class TSState
	{
		public enum State
		{
			New, Opening, Open, Closing, Closed, Max
		}

		public State state;
		public bool freezeUpdates = false;
		public TSStateMachine parentMachine;

		private NetBattlefield lastSend;

		public virtual void PreStart()
		{
		}

		public virtual void Starting()
		{
		}

		public virtual void PostStart()
		{
		}

		public virtual void Activate()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void PreClose()
		{
		}

		public virtual void Closing()
		{
		}

		public virtual void PostClose()
		{
		}

		public virtual bool ReciveEvent(TSEvent o)
		{
			return false;
		}

		public NetBattlefield GetBattlefield()
		{
			return parentMachine.localEventReciver.battlefield;
		}

		public void SendCurentBattlefieldIfNeeded(bool checkIfNeeded = true)
		{
			if (lastSend != null && checkIfNeeded && NetType.ValueEqual(lastSend, GetBattlefield()))
			{
				return;
			}
			GetBattlefield().DebugInfo++;
			// The stored clone, not the live battlefield, is compared next time, so later edits to
			// the live object are detected.
			lastSend = GetBattlefield().Clone2<NetBattlefield>();
			TSEData data = new TSEData(TSEvent.Events.BattlefieldUpdate, lastSend);
			TSEventSystem.Get().SendMessage(parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, data);
		}


	}
}
