/*
 * Holds the turn logic shared by the friendly and enemy turns on top of the stack resolver. On
 * start it moves the battlefield to its next turn and copies that turn number to the machine. It
 * also handles favourite-skill changes and skip-to-resolve requests. AdvanceToNextTurn alternates
 * between TSSEnemyTurn and TSSFriendlyTurn until turn 7, where it opens TSSBattleResolve.
 */
using PrinoVio;
using ProtoBuf;
using Thea2.Common;

namespace Thea2.Server
{
	public class TSSTurn:TSSStackResolver
	{
		public TSSTurn():base()
		{
		}
		public override void PostStart()
		{
			base.PostStart ();
			GetBattlefield().AdvanceBFToNextTurn();
			parentMachine.turnNumber = GetBattlefield().CurentTurn;
		}

		public override bool ReciveEvent(TSEvent o)
		{
			if (base.ReciveEvent (o))
				return true;
			if (o == null)
				return false;
			if (o.name == TSEvent.Events.CardGameUpdateFavSkill) {
				NetSkill favSkill = (o as TSEData).data as NetSkill;
				if (favSkill.OwnerCardID == o.sender) { //you can no longer update it remotely, only your own card
					NetCard card = favSkill.GetOwner (GetBattlefield ());
					if (card.FavSkillID != favSkill.SkillInBattleID) {
						card.FavSkillID = favSkill.SkillInBattleID;
                        // The updated battlefield is sent only while the turn is below 9.
                        if (GetBattlefield().CurentTurn < 9)
							SendCurentBattlefieldIfNeeded(true);
					}
				}
				return true;
			} else if(o.name == TSEvent.Events.SkipToResolveRequest){
				for(int i = 1; i < GetBattlefield().Players.value.Count; i++){
					NetCardPlayerData player = GetBattlefield().GetPlayerByOrder(i);
					if(player == null)
						continue;
					if(player.Id == o.sender){
						// The event is renamed and re-dispatched through the virtual ReciveEvent,
						// so a subclass's end-turn handling counts this player as ended. The skip
						// flag stays set on the battlefield, so TSSFriendlyTurn.PostStart counts
						// the player as ended in later friendly turns.
						o.name = TSEvent.Events.EndTurnRequest;
						switch(i){
						case 1:
							GetBattlefield().p1SkipToResolve = true;
							break;
						case 2:
							GetBattlefield().p2SkipToResolve = true;
							break;
						case 3:
							GetBattlefield().p3SkipToResolve = true;
							break;
						}
						ReciveEvent(o);
					}
				}
				return true;
			}
			return false;
		}

		protected void AdvanceToNextTurn()
		{
			// The turn 7 check comes first, so battle resolution wins over alternating turns. Any
			// other state type opens nothing.
			if (GetBattlefield().CurentTurn == 7) {
				parentMachine.OpenState (new TSSBattleResolve ());
			} else if (this is TSSEnemyTurn)
				parentMachine.OpenState (new TSSFriendlyTurn ());
			else if(this is TSSFriendlyTurn)
				parentMachine.OpenState (new TSSEnemyTurn ());
		}
	}
}
