/*
 * Starts the server state machine. On start it posts IniStart to the main thread, and when IniEnd
 * arrives it opens the TSSDiceRolls state.
 */
using UnityEngine;
using Thea2.Common;

namespace Thea2.Server
{
	public class TSSInitialization:TSState {
		public TSSInitialization()
		{
		}
		public override void PostStart()
		{
			base.PostStart ();
			TSEvent ev = new TSEvent (TSEvent.Events.IniStart);
			TSEventSystem.Get ().SendMessage (this.parentMachine.localEventReciver, TSEventSystem.Direction.ToMainThread, ev);
		}

		public override bool ReciveEvent (TSEvent o)
		{
			// Null events are rejected before the base handler sees them.
			if (o == null)
				return false;
			base.ReciveEvent (o);
			if (o.name == TSEvent.Events.IniEnd) {
				parentMachine.OpenState (new TSSDiceRolls ());
				return true;
			}
			return false;
		}
	}
}
