/*
 * Runs one turn state at a time, moving each state through fixed opening and closing hooks.
 * OpenState closes any active state, links the new one to this machine, and runs its three start
 * hooks in order before marking it Open and activating it. Update and ReciveEvent forward only to
 * the active state, and Update skips it unless it is Open and not frozen.
 */
using PrinoVio;
using Thea2.Common;
using DBDef;

namespace Thea2.Server
{
	/// <summary>
	/// A state machine which handles turns during a game.
	/// </summary>
	public class TSStateMachine
	{
		public CardGameInstance localEventReciver;
		public int friendlySideSize;
		public int turnNumber;

		public AICardPlanner cardPlanner = new AICardPlanner(1);

		public MHRandom randomizer
		{
			get
			{
				return localEventReciver.random;
			}
		}

		TSState activeState;
		public void OpenState(TSState state){

			if (activeState != null) {
				CloseState (activeState);
			}
			activeState = state;
			activeState.parentMachine = this;

			// The state reads Opening while its start hooks run, so Update does not tick it until
			// it becomes Open.
			activeState.state = TSState.State.Opening;

			activeState.PreStart ();
			activeState.Starting ();
			activeState.PostStart ();

			activeState.state = TSState.State.Open;
			activeState.Activate ();
		}

		public void Update()
		{
			if (activeState != null && activeState.state == TSState.State.Open && !activeState.freezeUpdates) {
				activeState.Update ();
			}
		}

		/// <summary>
		/// Closes whatever state is active, not the one passed in, and then empties the slot.
		/// </summary>
		public void CloseState(TSState state){

			activeState.state = TSState.State.Closing;

			activeState.PreClose ();
			activeState.Closing ();
			activeState.PostClose ();

			activeState.state = TSState.State.Closed;
			activeState = null;
		}

		/// <summary>
		/// Recives the event.
		/// </summary>
		/// <returns><c>true</c>, if the state has handled the event, <c>false</c> otherwise.</returns>
		/// <param name="o">The event.</param>
		public virtual bool ReciveEvent(TSEvent o){

			if(activeState != null && activeState.ReciveEvent (o)){
				return true;
			}
			return false;
		}
			

	}

}
