/*
 * Holds one card battle and runs it: a grid of BattlefieldSize*4 slots, the card pool, each
 * player's hand, deck, graveyard and AP, and the queues of played skills. AddCards builds the
 * cards from characters and spell items. ReshuffleAndDraw deals hands and sets the turn to -1.
 * AdvanceBFToNextTurn steps the turn and grants AP, and PlayCard puts a cast on the main queue or
 * the local stack. SimulateWholeQueue drains the main queue in delay order through
 * ResolveLocalStack and CleanupPostAction, while card and skill lookups, slot lists and
 * living-card lists are rebuilt lazily and cached until CleanupCacheBuffers clears them. Only
 * ProtoMember members are serialized, and CloneAndRemember copies the battle through that
 * serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DBDef;
using ProtoBuf;
using Thea2.General;
using Thea2.Server;
using PrinoVio;
using UnityEngine;
using Group = Thea2.Server.Group;

namespace Thea2.Common
{
	[ProtoContract]
	public class NetBattlefield : NetTypeAdvanced
	{
		public const int RESOLVE_STAGE_INDEX = 9;

		/// <summary>
		/// Seed for ProduceID, which pre-increments it, so the first produced ID is 101 unless a
		/// deserialized PrevID replaces it.
		/// </summary>
		private int prevID = 100;
		[ProtoMember(1)]
		public int BattlefieldSize { get { return battlefieldSize; } set { this.battlefieldSize = value; } }
		/// <summary>
		/// Number of columns; each of the four rows (enemy ranged, enemy melee, friendly melee,
		/// friendly ranged) holds this many slots.
		/// </summary>
		private int battlefieldSize;
		[ProtoMember(2)]
		public bool FriendlyFirst { get { return friendlyFirst; } set { friendlyFirst = value; } }
		private bool friendlyFirst;
		[ProtoMember(3)]
		public int CurentTurn { get { return curentTurn; } set { curentTurn = value; } }
		/// <summary>
		/// Runs from -1 after ReshuffleAndDraw up to 7, which IsResolveTurn treats as the resolve
		/// turn; CurentTurn / 2 indexes each player's ApOrder, so turns 0 and 1 use entry 0 and
		/// turns 6 and 7 use entry 3.
		/// </summary>
		private int curentTurn;

		[ProtoMember(4)]
		public bool PlayerAutoplay { get { return playerAutoplay; } set { playerAutoplay = value; } }
		private bool playerAutoplay;
		[ProtoMember(5)]
		public int PrevID { get { return prevID; } set { prevID = value; } }
		[ProtoMember(6)]
		public bool SecondFight { get { return secondFight; } set { this.secondFight = value; } }
		private bool secondFight;
		[ProtoMember(7)]
		public bool Debug { get { return debug; } set { debug = value; } }
		private bool debug;

		[ProtoMember(8)]
		[DebugProtoField(false)]
		public int DebugInfo { get { return debugInfo; } set { this.debugInfo = value; } }
		private int debugInfo;

		[ProtoMember(9)]
		public DBDef.EChallengeType ChallengeType { get { return challengeType; } set { this.challengeType = value; } }

		/// <summary>
		/// Each reference-type setter below calls MarkLivingObjectsDirty only when the new
		/// reference differs from the stored one, so changing the contents of a list in place does
		/// not trigger it.
		/// </summary>
		[ProtoMember(20)]
		public NetCollection Cards { get { return cards; } set { if(cards!=value) this.MarkLivingObjectsDirty(); cards=value; } }
		[ProtoMember(21)]
		public NetList Players { get { return players; } set {  if(players!=value) this.MarkLivingObjectsDirty(); players=value; } }
		[ProtoMember(22)]
		public NetCollection CardsBasesForSummon { get { return cardsBasesForSummon; } set { if(cardsBasesForSummon!=value) this.MarkLivingObjectsDirty(); cardsBasesForSummon=value; } }
		[ProtoMember(23)]
		public NetListInt DuplicatesOnBattelfield { get { return duplicatesOnBattelfield; } set { if(duplicatesOnBattelfield!=value) this.MarkLivingObjectsDirty(); duplicatesOnBattelfield = value; } }
		[ProtoMember(24)]
		public NetCollection TemporaryLocalQueue { get { return temporaryLocalQueue; } set { if(temporaryLocalQueue!=value) this.MarkLivingObjectsDirty();temporaryLocalQueue = value; } }
		[ProtoMember(25)]
		public NetCollection Queue { get { return queue; } set { if(queue!=value) this.MarkLivingObjectsDirty();queue = value; } }
		[ProtoMember(26)]
		public NetListInt BattlefieldPositions { get { return battlefieldPositions; } set { if(battlefieldPositions!=value) this.MarkLivingObjectsDirty(); battlefieldPositions = value;} }
		[ProtoMember(27)]
		public NetDictionary<int,NetList> SkillEventRegister { get { return skillEventRegister; } set { if(skillEventRegister!=value) this.MarkLivingObjectsDirty(); skillEventRegister = value; } }


		private NetCollection cards;
		private DBDef.EChallengeType challengeType;
		private NetList players;
		private NetCollection cardsBasesForSummon;
		private NetListInt duplicatesOnBattelfield;
		private NetCollection temporaryLocalQueue;
		private NetCollection queue;
		/// <summary>
		/// One entry per slot holding the CardID placed there; 0 marks an empty slot and any value
		/// of 0 or less is read as no card.
		/// </summary>
		private NetListInt battlefieldPositions;
		// This is used during calculation time only(not sent)
		public Dictionary<int, NetSkill> skillRegister = new Dictionary<int, NetSkill>();
		/// <summary>
		/// Lazy CardID lookup filled by RegisterCard and RegisterSummonSource, and rebuilt from
		/// Cards alone when it is empty, so a rebuild does not restore the summon sources.
		/// </summary>
		public Dictionary<int, NetCard> cardRegister = new Dictionary<int, NetCard>();

		/// <summary>
		/// Keyed by the int value of a trigger group (17 and above); each list holds NetWrappers
		/// whose contentID is a SkillInBattleID, resolved later through GetSkillByID.
		/// </summary>
		private NetDictionary<int, NetList> skillEventRegister;


		/// <summary>
		/// The fields from here to knowHowManyAPUsed are caches derived from positions, health and
		/// AP; they are filled on first read and stay stale until CleanupCacheBuffers nulls them.
		/// </summary>
		private List<NetCard> livingEnemyCharacterCards;
		private List<NetCard> livingFriendlyCharacterCards;
		private List<int> freeEnemyRangedSlots;
		private List<int> freeEnemyMeleeSlots;
		private List<int> freeFriendlyMeleeSlots;
		private List<int> freeFriendlyRangedSlots;

		private List<bool> freeStatusForColumns;

		private List<int> enemyOccupiedSlots;
		private List<int> friendlyOccupiedSlots;
		private HashSet<NetCard> enemyCardsOnBattelfield;
		private HashSet<NetCard> friendlyCardsOnBattelfield;

		private Thea2.Server.CardGameInstance cgi;
		/// <summary>
		/// Serialized snapshot reused by CloneAndRemember until CleanupCacheBuffers drops it.
		/// </summary>
		private MemoryStream copySource;

		public string testString;
		/// <summary>
		/// While set, TryToTrigger returns at once and CanTryToTrigger reports false, so queue
		/// resolution runs without event skills.
		/// </summary>
		public bool eventlessQueueResolve;
		private bool knowHowManyAPUsed;
		private int friendlyAPUsed;
		private int enemyAPUsed;

		[ProtoMember(31)]
		public bool p1SkipToResolve;
		[ProtoMember(32)]
		public bool p2SkipToResolve;
		[ProtoMember(33)]
		public bool p3SkipToResolve;

		public NetBattlefield()
		{
		}

		public NetBattlefield(DBDef.EChallengeType cType, int size, int[] activePlayers, Thea2.Server.CardGameInstance cgi)
		{
			this.cgi = cgi;
			this.ChallengeType = cType;
			this.BattlefieldSize = size;
			// Four rows of size slots each: enemy ranged 0..size-1, enemy melee, friendly melee,
			// then friendly ranged up to size*4-1.
			BattlefieldPositions = new NetListInt(null, size * 4);
			// The played cards' queue and the local stack exist from the start (empty), so the
			// turn states and the client read them before anything is played.
			Queue = new NetCollection(new List<NetType>());
			TemporaryLocalQueue = new NetCollection(new List<NetType>());

			Players = new NetList(new List<NetType>());
			// Order 0 is always the enemy side with Id -1; the callers that pick a side by index
			// or by an ID of -1 rely on this entry staying first.
			Players.value.Add(new NetCardPlayerData(-1));
			
			for (int i=0; i<activePlayers.Length; i++) {
				Players.value.Add(new NetCardPlayerData((int)activePlayers[i]));
			}
		}

		public void AddCards(List<Character> friendly, List<Character> enemy, bool vsConcept, Tag superTag)
		{
			// Items carrying this tag with a value of one are the ones turned into spell cards.
			Tag spell = Globals.GetInstanceFromDB<Tag>(TAG.SPELL_CARD);
			
			if (friendly != null) {
				if (Cards == null) {
					Cards = new NetCollection();
					Cards.value = new List<NetType>();
				}
				
				var grp = new HashSet<Group>();
				foreach (var ch in friendly) {
					NetCard nc = new NetCard(ch, this, false, vsConcept, superTag);

					// Characters without any skill get no card, and on the friendly side their
					// groups are not scanned for spells either, because the group is added only
					// after this check.
					if (!nc.HaveAnySkill()) continue;

					grp.Add(ch.group);
					// Ownership is set only when the group's ownerID matches one of the players at
					// order 1 or later; otherwise PlayerOwnerID keeps whatever the NetCard
					// constructor gave it.
					if (ch.group != null && Players.value.Count > 1) {
						bool found = false;
						for(int i=1; i<Players.value.Count; i++){
							NetCardPlayerData ncc=GetPlayerByOrder(i);
							if(ncc.Id==ch.GetGroup().ownerID){
								found=true;
								nc.PlayerOwnerID=ncc.Id;
							}
						}
						if(found==false){
							NetCardPlayerData ncc=GetPlayerByOrder(1);
							if(ncc.Id==ch.GetGroup().ownerID){
								nc.PlayerOwnerID=ncc.Id;
								}
						}
					}


					RegisterCard(nc);
				}

				// Every distinct group of the registered friendly characters also contributes its
				// spell items as cards, so a group shared by several characters yields its spells
				// once.
				foreach (var g in grp) {
					if (g.items != null) {
                        var ss = g.items.FindAll(o => o.item.Get().attributes.Contains(spell, FInt.ONE));
						foreach (var s in ss) {
							NetCard nc = new NetCard(s, this);

							if (!nc.HaveAnySkill()) continue;

							if(s.item.Get().group != null && Players.value.Count > 1){
								bool found = false;
								for(int i=1; i<Players.value.Count; i++){
									NetCardPlayerData ncc=GetPlayerByOrder(i);
									if(ncc.Id==s.item.Get().GetGroup().ownerID){
										found=true;
										nc.PlayerOwnerID=ncc.Id;
									}
								}
								if(found==false){
									NetCardPlayerData ncc=GetPlayerByOrder(1);
									if(ncc.Id==s.item.Get().GetGroup().ownerID){
										nc.PlayerOwnerID=ncc.Id;
									}
								}
							}

							RegisterCard(nc);
						}
					}
				}
			}
			
			if (enemy != null) {
				var grp = new HashSet<Group>();
				// Every enemy character is owned by order 0 (Id -1), whatever its group says.
				var ncc = GetPlayerByOrder(0);
				
				if (Cards == null) {
					Cards = new NetCollection();
					Cards.value = new List<NetType>();
				}

				foreach (var ch in enemy) {
					// Unlike the friendly pass, the group is collected before the skill check, so
					// spells of groups whose characters have no skill are still added.
					grp.Add(ch.GetGroup());
					var nc = new NetCard(ch, this, false, vsConcept, superTag);
					nc.PlayerOwnerID = ncc.Id;

					if (!nc.HaveAnySkill()) continue;

					RegisterCard(nc);
					
				}
				foreach (var g in grp) {
					
					if (g.items != null) {
						var ss = g.items.FindAll(o => o.item.Get().attributes.Contains(spell, FInt.ONE));
						foreach (var s in ss) {
							var nc = new NetCard(s, this);

							if (!nc.HaveAnySkill()) continue;

							if(s.item.Get().group != null && Players.value.Count > 1){
								// An enemy spell is assigned to order 0 only when its item's group
								// owner has the same Id as that player.
								if(ncc.Id==s.item.Get().GetGroup().ownerID){
									nc.PlayerOwnerID=ncc.Id;
								}
							}

							RegisterCard(nc);
						}
					}
				}

			}

			RegisterSkillsForEvents();
		}

		/// <summary>
		/// Returns null instead of throwing for an out-of-range index or missing Players.
		/// </summary>
		public NetCardPlayerData GetPlayerByOrder(int index)
		{
			if (this.Players != null && this.Players.value != null && this.Players.value.Count > index) {
				return this.Players.value[index] as NetCardPlayerData;
			}
			return null;
		}

		/// <summary>
		/// An Id of -1 maps straight to order 0; any other Id is searched from order 1 onward, and
		/// null comes back if no player has it.
		/// </summary>
		public NetCardPlayerData GetPlayerByPlayerID(int id)
		{
			if (id == -1) {
				return GetPlayerByOrder(0);
			}
			for (int i = 1; i < Players.value.Count; i++) {
				var ncp = Players.value[i] as NetCardPlayerData;
				if (ncp.Id == id) {
					return ncp;
				}
			}
			return null;
		}

		public NetCardPlayerData GetPlayerByCard(NetCard nc)
		{
			if (nc == null)  return null;

			return GetPlayerByPlayerID(nc.PlayerOwnerID);
		}

		public NetCardPlayerData GetPlayerBySkill(NetSkill ns)
		{
			if (ns == null) return null;

			// The player is found through the skill's owner card, so the skill must have an owner
			// card on this battlefield.
			return GetPlayerByPlayerID(ns.GetOwner(this).PlayerOwnerID);
		}
		
		/// <summary>
		/// Clears the board and summons, then deals each player a new hand of up to seven cards
		/// from their non-summon cards that are not in the graveyard, and resets the turn to -1 so
		/// that the first AdvanceBFToNextTurn starts turn 0.
		/// </summary>
		public void ReshuffleAndDraw(MHRandom randomizer)
		{
			// A new list of the same length replaces the positions, and the caches are cleared
			// because every slot-derived value is now stale.
			this.BattlefieldPositions = new NetListInt(null, this.BattlefieldPositions.value.Count);
			this.DuplicatesOnBattelfield = null;
			this.CleanupCacheBuffers();
			if (NetType.IsNullOrEmpty(this.Cards)) {
				return;
			}
			
			foreach (NetCard nc in this.Cards.value) {
				nc.UseCount = 0;
				if (nc.Summon) {
					// Summons are not removed from Cards; setting their health to zero keeps them
					// out of the living-card lists and the hands.
					nc.SetCA_HEALTH(FInt.ZERO);
				}
			}
			
			for (int player=0; player<Players.value.Count;player++) {
				
				var ncp = GetPlayerByOrder(player);
				ncp.ApLeft = 0;
				var pcards = Cards.value.FindAll(o => !(o as NetCard).Summon && (o as NetCard).PlayerOwnerID == ncp.Id && !ncp.GraveCards.value.Contains((o as NetCard).CardID));
				var cards = new List<NetCard>();
				var spells = new List<NetCard>();
				
				foreach (var nci in pcards) {
					NetCard nc = nci as NetCard;
					if (nc.CharacterType) {
						cards.Add(nc);
						nc.CalculateExpectedPower();
					} else {
						spells.Add(nc);
					}
				}

				// The negated comparison sorts by ExpectedPower from high to low, so the strongest
				// characters are dealt first.
				cards.Sort((NetCard ncA, NetCard ncB)=>{ return - ncA.ExpectedPower.CompareTo(ncB.ExpectedPower); });

				// Up to two hand places are kept for spells. With 10 characters and 4 spells the
				// cap is min(7-2, 10) = 5, so the hand gets the top five characters and two random
				// spells; with 3 characters and 1 spell the cap is 3, one spell follows and the
				// loop stops at four cards.
				int cardsCap = Mathf.Min(7 - Mathf.Min(2, spells.Count), cards.Count);
				ncp.HandCards.value.Clear();
				for (int i = 0; i < 7; i++) {
					if (i < cardsCap) {
						// Characters are always taken from the front of the sorted list, so the
						// ones left over are the weakest.
						int cID = cards[0].CardID;
						ncp.HandCards.value.Add(cID);
						cards.RemoveAt(0);
					}else if(spells.Count>0) {
						int index = randomizer.GetInt(0,spells.Count);
						int cID = spells[index].CardID;
						spells.RemoveAt(index);
						ncp.HandCards.value.Add(cID);
					}else{
						break;
					}
				}
				
				// set the deck 	
				
				ncp.DeckCards.value.Clear();
				foreach (var nc in cards) {
					if (!ncp.HandCards.value.Contains(nc.CardID)) {
						ncp.DeckCards.value.Add(nc.CardID);
					}
				}
				
				foreach (var nc in spells) {
					if (!ncp.HandCards.value.Contains(nc.CardID)) {
						ncp.DeckCards.value.Add(nc.CardID);
					}
				}
			}
			this.CurentTurn = -1;
			
		}
		
		/// <summary>
		/// An ID of -1 means no card and skips the cache; any other unknown ID returns null.
		/// </summary>
		public NetCard GetCardByID(int id)
		{
			if (id == -1)
				return null;
			EnsureCardsAreCached();
			
			if (cardRegister.ContainsKey(id)) {
				return cardRegister[id];
			} else {
				return null;
			}
		}
		
		public void EnsureCardsAreCached()
		{
			// The rebuild runs only on an empty register, so cards added to Cards without
			// RegisterCard are found only after something clears the register.
			if (cardRegister.Count == 0) {
				foreach (var nci in Cards.value) {
					var nc = nci as NetCard;
					cardRegister[nc.CardID] = nc;
				}
			}
		}
		
		public int ProduceID()
		{
			return ++PrevID;
		}

		
		private void RegisterCard(NetCard nc)
		{
			// The list and the lookup are both updated so that GetCardByID works without waiting
			// for a rebuild.
			this.Cards.value.Add(nc);
			cardRegister[nc.CardID] = nc;
		}
		
		public void RegisterSummonSource(NetCard nc)
		{
			// Summon sources live in their own collection, apart from Cards, and become real cards
			// only through InstantiateSummonBySkill.
			NetTypeAtomic.Ensure(ref cardsBasesForSummon);
			this.CardsBasesForSummon.value.Add(nc);
			cardRegister[nc.CardID] = nc;
		}

		public SkillInstance GetSkillSource(int id)
		{
			// Both source lookups go through the CardGameInstance given to the constructor; that
			// reference is not serialized, so a deserialized battlefield starts without it.
			if (cgi.skillSources.ContainsKey(id)) {
				return cgi.skillSources[id];
			}
			return null;
		}
		
		public Character GetCharacterSource(int id)
		{
			if (cgi.characterSources.ContainsKey(id)) {
				return cgi.characterSources[id];
			}
			return null;
		}

		//Should be called every time when AP has changed
		public void CleanupCacheBuffers()
		{
			// Any change to positions, health, hand or AP leaves these values outdated, and
			// readers keep getting the old ones until this runs.
			this.freeStatusForColumns = null;
			this.freeEnemyRangedSlots = null;
			this.freeEnemyMeleeSlots = null;
			this.freeFriendlyMeleeSlots = null;
			this.freeFriendlyRangedSlots = null;
			this.enemyOccupiedSlots = null;
			this.friendlyOccupiedSlots = null;
			this.enemyCardsOnBattelfield = null;
			this.friendlyCardsOnBattelfield = null;
			this.livingEnemyCharacterCards = null;
			this.livingFriendlyCharacterCards = null;
			this.knowHowManyAPUsed = false;
			// Dropping the snapshot makes the next CloneAndRemember serialize the current state
			// again.
			copySource = null;
		}

		/// <summary>
		/// Does not handle stack!
		/// </summary>
		/// <returns><c>true</c>, if battlefield to next turn was advanced<c>false</c> otherwise.</returns>
		public bool AdvanceBFToNextTurn(){
			// At turn 7 nothing advances and false is returned, so this can be called repeatedly
			// once resolve is reached.
			if (CurentTurn >= 7){
				return false;
			}
			CurentTurn++;
			// Only the side whose turn starts gains AP, from ApOrder[CurentTurn / 2]. For example,
			// with FriendlyFirst false, moving from turn 1 to 2 is an enemy turn and adds
			// ApOrder[1] to order 0's ApLeft.
			if (IsEnemyTurn()){
				int apOrder = CurentTurn / 2;
				NetCardPlayerData ncp = GetPlayerByOrder(0);
				if (ncp != null && ncp.ApOrder.value.Count > apOrder)  {
					GetPlayerByOrder(0).ApLeft += ncp.ApOrder.value[apOrder];
				}
			}else {
				// Every friendly player gains their own ApOrder entry for the round; a player with
				// too short an ApOrder list gets nothing.
				for(int i=1; i < Players.value.Count; i++){
					int apOrder = CurentTurn / 2;
					NetCardPlayerData ncp = GetPlayerByOrder(i);
					if (ncp != null && ncp.ApOrder.value.Count > apOrder)  {
						GetPlayerByOrder(i).ApLeft += ncp.ApOrder.value[apOrder];
					}
				}
			}
			// Data for agentds is no longer valid, cleanup
			CleanupCacheBuffers();	
			return true;
		}

		/// <returns>The total AP used. Is not recalculated if nothing changes - but recalulated first time who calls it.</returns>
		/// <param name="friendly">If set to <c>true</c> friendly.</param>
		public int GetTotalAPUsed(bool friendly)
		{
			// Cached after the first call until CleanupCacheBuffers resets knowHowManyAPUsed. Per side, the
			// total is ApLeft plus ApOrder for completed rounds. On turn 5, tMax = 2, so
			// ApOrder[0] and ApOrder[1] are summed.
			if (!knowHowManyAPUsed) {

                knowHowManyAPUsed = true;
				int enemyAP = 0;
				int friendlyAP = 0;
				// Integer division truncates toward zero, so at turn -1, 0 or 1 no full rounds are
				// counted and only ApLeft is summed.
				int tMax = CurentTurn / 2;
				for (int i = 0; i < Players.value.Count; i++) {
					var ncp = GetPlayerByOrder(i);
					if (i == 0) {
						enemyAP += ncp.ApLeft;
					} else {
						friendlyAP += ncp.ApLeft;
					}
					for (int t = 0; t < tMax; t++) {
						if (i == 0) {
							enemyAP += ncp.ApOrder.value[t];
						} else {
							friendlyAP += ncp.ApOrder.value[t];
						}
					}
				}
				friendlyAPUsed = friendlyAP;
				enemyAPUsed = enemyAP;
			}
			return friendly ? friendlyAPUsed : enemyAPUsed;
		}
		
		public bool IsEnemyTurn()
		{
			// With FriendlyFirst false the enemy acts on even turns (0, 2, 4, 6) and the friendly
			// side on odd ones; true swaps them. At turn -1, -1 % 2 is -1, so neither check holds.
			return FriendlyFirst ? CurentTurn % 2 == 1 : CurentTurn % 2 == 0;
		}
		
		public bool IsFriendlyTurn()
		{
			return FriendlyFirst ? CurentTurn % 2 == 0 : CurentTurn % 2 == 1;
		}

		public bool IsResolveTurn()
		{
			// Resolve is reached at turn 7 and AdvanceBFToNextTurn never goes past it.
			return CurentTurn >= 7;
		}
		
		/// <summary>
		/// Returns the count of uses that a player may theoretically do before he retradches Ap
		/// </summary>
		/// <returns>The AP thiis round.</returns>
		/// <param name="playerOrder">0 for enemies, other for own.</param>
		public int LeftAPThisRound(int playerOrder)
		{
			var ncp = GetPlayerByOrder(playerOrder);
			int ap = ncp.ApLeft;
			
			// Adds ApOrder entries from the current round onward and stops at index 4. At turn 3
			// the indices are 1, 2, 3 and then 4, so the result is ApLeft + ApOrder[1] +
			// ApOrder[2] + ApOrder[3].
			for (int i = 0; i < 4; i++) {
				int apIndex = (CurentTurn + i * 2) / 2;
				if (apIndex >= 4) {
					//NOTE: This case should never occur!
					break;
				}
				ap += ncp.ApOrder.value[apIndex];
			}
			return ap;
		}
		
		public int LeftAPThisTurn (int playerID)
		{
			NetCardPlayerData ncp = GetPlayerByPlayerID (playerID);
			return ncp.ApLeft;
		}
		
		public int APNextTurn (int playerID)
		{
			NetCardPlayerData ncp = GetPlayerByPlayerID (playerID);
			// Returns whatever the player's GetAPForOffsetTurn yields for an offset of one turn.
			int apIndex = ncp.GetAPForOffsetTurn (1, this);
			
			
			return apIndex;
		}
		
		public void RegisterSkill (NetSkill skill)
		{
			// Every skill goes into the lookup; only trigger groups at 17 or above are also filed
			// for event dispatch.
			skillRegister [skill.SkillInBattleID] = skill;
			
			if ((int)skill.TriggerGroup >= 17) {
				int triggerEventCount = System.Enum.GetNames (typeof(DBDef.ETriggerGroupType)).Length;
				
				if(this.SkillEventRegister == null)
					this.SkillEventRegister = new NetDictionary<int, NetList> ();
				int index=(int)skill.TriggerGroup;
				// A missing or empty list for that group is replaced by a new one before the
				// wrapper is added, so the first skill of a group creates its list.
				if (NetType.IsNullOrEmpty (this.SkillEventRegister [index, true])) {
					var list = new NetList ();
					list.value = new List<NetType> ();
					this.SkillEventRegister [index, true] = list;
				}
				var wn = new NetWrapper ();
				wn.contentID = skill.SkillInBattleID;
				var regs = this.SkillEventRegister [index, true];
				regs.value.Add (wn);
			}
		}

		public List<NetType> GetRegisteredSkills (DBDef.ETriggerGroupType group)
		{
			if (NetTypeAtomic.IsValid(SkillEventRegister)) {
				var col = SkillEventRegister [(int)group, true];
				if (!NetType.IsNullOrEmpty (col)) {
					// The live list from the register is returned, not a copy, so changes made by
					// the caller change the register.
					return col.value;
				}
			}
			return null;
		}
		
		public void TryToTrigger (DBDef.ETriggerGroupType type, NetCard reciver, int reciverTosition, NetQueueItem q, FInt extraData)
		{
			// filter out events like this here and not in the cludge code (i.e. GIVE_EVASION dies inside queue resolution)
			if (eventlessQueueResolve) {
				return;
			}
			
			// Queue items whose own skill is an event skill (group 17 or above) raise no events,
			// so one event skill cannot set off others through this path; a null item also raises
			// nothing.
			if (q == null || (int)q.GetNetSkill (this).TriggerGroup >= 17) {
				return;
			}

			var ns_regs = GetRegisteredSkills (type);
			if (ns_regs == null) {
				return;
			}
			
			// Every handler of this event gets the same four-part argument: receiving card, its
			// position, the triggering queue item and extraData.
			var tmultitype = new Multitype<object,object,object,object> (reciver, reciverTosition, q, extraData);
			foreach (var reg in ns_regs) {
				NetWrapper nw = reg as NetWrapper;
				// Wrappers whose skill no longer resolves, or resolves without a subskill, are
				// skipped silently.
				var levelSkill = nw.Get<NetSkill> (GetSkillByID);
				if (levelSkill == null || levelSkill.GetSubSkill () == null) {
					continue;
				}
				
				//Try to acquire trigger's script - a function or method that can be fired
				string method = null;
				if (levelSkill.GetSubSkill ().trigger != null && levelSkill.GetSubSkill ().trigger.script != null) {
					method = levelSkill.GetSubSkill ().trigger.script.scriptName;
				}
				
				if (!string.IsNullOrEmpty (method)) {
					// The handler is looked up by the trigger script's name and called with this
					// battlefield, the registered skill and the packed arguments.
					Globals.CallFunction (method, new object[] {
						this,
						levelSkill,
						tmultitype
					});
				}
			}
		}
		
		public bool CanTryToTrigger (DBDef.ETriggerGroupType type)
		{
			if (eventlessQueueResolve) {
				return false;
			}
			
			// Matches the early exits of TryToTrigger except the queue-item check, so true does
			// not mean a given item will fire anything.
			return GetRegisteredSkills (type) != null;
		}
		
		public NetSkill GetSkillByID (int id)
		{
			// The rebuild runs only while the register is empty; once RegisterSkill has added any
			// entry, skills of other cards are found only if they were registered too.
			if (skillRegister.Count == 0) {
				// Calling GetCardByID fills cardRegister as a side effect; the result for ID 0 is
				// ignored.
				GetCardByID (0);	// Ensure that cards are cached 1st
				
				foreach (var nci in cardRegister.Values) {
					var nc = nci as NetCard;
					if (NetTypeAtomic.IsValid(nc.CastingSkills)) {
						foreach (var ns in nc.CastingSkills.value) {
							var nsn = ns as NetSkill;
							skillRegister [nsn.SkillInBattleID] = nsn;
						}
					}
					
					if (NetTypeAtomic.IsValid(nc.ActiveEffects)) {
						foreach (var ns in nc.ActiveEffects.value) {
							var nsn = ns as NetSkill;
							skillRegister [nsn.SkillInBattleID] = nsn;
						}
					}
					
					if (NetTypeAtomic.IsValid(nc.OtherSkills)) {
						foreach (var ns in nc.OtherSkills.value) {
							var nsn = ns as NetSkill;
							skillRegister [nsn.SkillInBattleID] = nsn;
						}
					}
				}
			}
			
			if (skillRegister.ContainsKey (id)) {
				return skillRegister [id];
			}
		
			return null;
		}
		
		public void PutSkillOnLocalQueue(NetQueueItem nq)
		{
			NetTypeAtomic.Ensure(ref temporaryLocalQueue);
			TemporaryLocalQueue.value.Add (nq);
		}
		
		public void PutSkillOnMainQueue(NetQueueItem nq)
		{
			if (Queue == null) {
				// Missing storage is created here, so casts can be queued on a battlefield built
				// without a queue, such as a deserialized one.
				Queue = new NetCollection (new List<NetType>());
			}

            if (Queue.value == null)
            {
                Queue.value = new List<NetType>();
            }
            Queue.value.Add(nq);
		}
		
		/// <summary>
		/// Returns a new list, so removing or reordering items in it does not touch Queue.
		/// </summary>
		public List<NetQueueItem> GetSortedQueueItems()
		{
			if (Queue == null || Queue.value == null) {
				return null;
			}
			
			List<NetQueueItem> sorted = new List<NetQueueItem> (Queue.value.Count);
			
			Queue.value.ForEach (delegate (NetType o) {
				sorted.Add(o as NetQueueItem);
			});
			
			// Sorts by Delay, earliest first, with UniqueInstanceID breaking ties, so equal delays
			// resolve in creation order. Comparisons with a null item count as equal, so null
			// entries do not stop the sort.
			sorted.Sort ((NetQueueItem q1, NetQueueItem q2) => {
				if (q1 == null || q2 == null) {
					return 0;
				}
				
				int comresult = q1.Delay.storage.CompareTo (q2.Delay.storage);
				if (comresult != 0) {
					return comresult;
				}
				
				return q1.UniqueInstanceID.CompareTo (q2.UniqueInstanceID);
			});
			return sorted;
		}
		
		/// <summary>
		/// Has an empty body; AddCards ends by calling it.
		/// </summary>
		public void RegisterSkillsForEvents ()
		{
		}
		
		public bool IsBattleSlot (int i)
		{
			return i >= 0 && i < BattlefieldSize * 4;
		}
		
		public bool IsMeleeSlot (int i)
		{
			// Melee rows are the two middle rows. With BattlefieldSize 4, slots 4 to 11 are melee
			// and slots 0-3 and 12-15 are ranged.
			if (i >= BattlefieldSize && i < BattlefieldSize * 3) {
				return true;
			}
			return false;
		}
		
		public bool IsFriendlySlot (int i)
		{
			// The lower two rows (from BattlefieldSize * 2 up) belong to the friendly side; no
			// upper bound is checked here.
			if (i >= BattlefieldSize * 2) {
				return true;
			}
			return false;
		}

		public bool IsSameSideSlot (int playerID, int i)
		{
			// Id -1 is the enemy side, so its own slots are the upper half; every other Id counts
			// as friendly.
			if (playerID == -1) {
				return !IsFriendlySlot (i);
			}
			return IsFriendlySlot (i);
		}
		
		public bool IsSlotFree (int i)
		{
			if (!IsBattleSlot (i)) {
				UnityEngine.Debug.LogError ("[ERROR]Trying to test slot, if is free, outside battlefield! ");
				// A slot outside the grid logs an error and reports free rather than throwing.
				return true;
			}
			return battlefieldPositions.value [i] == 0;
		}
		
		public NetCard GetCardFromBattleSlot (int i)
		{
			if (IsBattleSlot (i)) {
				int id = BattlefieldPositions.value [i];
				if (id <= 0) {
					return null;
				}
				return GetCardByID (id);
			}
			return null;
		}
		
		public NetSkill GetSkillUsedFromBattleSlot (int battlefieldSlot)
		{
			if (IsBattleSlot (battlefieldSlot) && NetTypeAtomic.IsValid(Queue)) {
				// Returns the skill of the first queue item cast from that slot; the local stack
				// is not searched.
				var net = Queue.value.Find (o => (o as NetQueueItem).CastingPosition == battlefieldSlot) as NetQueueItem;
				if (net != null) {
					return GetSkillByID (net.SkillID);
				}
			}
			return null;
		}
		
		public NetQueueItem GetQueueItemFromBattleSlot (int battlefieldSlot)
		{
			if (IsBattleSlot (battlefieldSlot) && NetTypeAtomic.IsValid (Queue)) {
				var net = Queue.value.Find (o => (o as NetQueueItem).CastingPosition == battlefieldSlot) as NetQueueItem;
				return net;
			}
			return null;
		}
		
		public int GetMeleeSlot (int index, NetSkill ns)
		{
			// The index is a column. With BattlefieldSize 4 and column 2, an enemy-owned skill
			// gets melee slot 6 and a friendly one gets slot 10.
			if (GetCardByID (ns.OwnerCardID).PlayerOwnerID == -1) {
				return index + BattlefieldSize;
			} else {
				return index + 2 * BattlefieldSize;
			}
		}
		
		public int GetRangedSlot (int index, NetSkill ns)
		{
			// With BattlefieldSize 4 and column 2, an enemy-owned skill gets ranged slot 2 and a
			// friendly one gets slot 14.
			if (GetCardByID (ns.OwnerCardID).PlayerOwnerID == -1) {
				return index;
			} else {
				return index + 3 * BattlefieldSize;
			}
		}
		
		public Vector2i Get2DBfPosition (int pos)
		{
			// Gives x as the column and y as the row. With BattlefieldSize 5, slot 13 becomes (3,
			// 2), a friendly melee slot.
			return new Vector2i (pos % BattlefieldSize, pos / BattlefieldSize);
		}
		
		public int GetOwnSlotMeleeForRanged (int i)
		{
			// Maps a ranged slot to the melee slot of the same side in front of it; a melee slot
			// returns -1.
			if (i < BattlefieldSize) {// for the enemy top row
				return i + BattlefieldSize;
			}
			if (i >= BattlefieldSize * 3) {// for friendlies bottom row
				return i - BattlefieldSize;
			}
			return -1;
		}
		/// <summary>
		/// Returns the own ranged slot behind the melee slot if exists. Otherwise, returns -1.
		/// </summary>
		/// <returns>The own slot ranged for melee.</returns>
		/// <param name="i">Slot index.</param>
		public int GetOwnSlotRangedForMelee (int i)
		{
			if (i >= BattlefieldSize && i < BattlefieldSize * 2) {
				return i - BattlefieldSize;
			}
			if (i < BattlefieldSize * 3 && i >= BattlefieldSize * 2) {
				return i + BattlefieldSize;
			}
			return -1;
		}
		
		public int GetOpposingMeleeSlotInFront (int i)
		{
			// Always lands in the other side's melee row, same column. With BattlefieldSize 4,
			// slots 1 and 5 both map to 9, and slots 9 and 13 both map to 5.
			if (i < BattlefieldSize) {// opposite of the enemy bottom row
				return i + 2 * BattlefieldSize;
			}
			if (i < BattlefieldSize * 2) {// opposite to the enemy top row
				return i + BattlefieldSize;
			}
			if (i < BattlefieldSize * 3) {// opposite to the friendlie's top row
				return i - BattlefieldSize;
			}
			return i - 2 * BattlefieldSize; // return when i >= BattlefieldSize * 3 -> opposite of the friendlie's bottom row	
		}
		
		public int GetOpposingRangedSlotInFront (int i)
		{
			// Always lands in the other side's ranged row, same column. With BattlefieldSize 4,
			// slot 1 maps to 13 and slot 13 maps to 1.
			if (i < BattlefieldSize) {
				return i + 3 * BattlefieldSize;
			}
			if (i < BattlefieldSize * 2) {
				return i + 2 * BattlefieldSize;
			}
			if (i < BattlefieldSize * 3) {
				return i - 2 * BattlefieldSize;
			}
			return i - 3 * BattlefieldSize;
		}

		public IList<int> GetFreeEnemyRangedSlots (bool force)
		{
			GetFreeSlots (force, ref freeEnemyRangedSlots, 0, BattlefieldSize);
			// The read-only view wraps the cached list, so a later forced rebuild replaces the
			// list without changing views handed out before.
			return freeEnemyRangedSlots.AsReadOnly();
		}
		
		public IList<int> GetFreeEnemyMeleeSlots (bool force)
		{
			GetFreeSlots (force, ref freeEnemyMeleeSlots, BattlefieldSize, 2 * BattlefieldSize);
			return freeEnemyMeleeSlots.AsReadOnly();
		}
		
		public IList<int> GetFreeFriendlyMeleeSlots (bool force)
		{
			GetFreeSlots (force, ref freeFriendlyMeleeSlots, 2 * BattlefieldSize, 3 * BattlefieldSize);
			return freeFriendlyMeleeSlots.AsReadOnly();
		}
		
		public IList<int> GetFreeFriendlyRangedSlots (bool force)
		{
			GetFreeSlots (force, ref freeFriendlyRangedSlots, 3 * BattlefieldSize, 4 * BattlefieldSize);
			return freeFriendlyRangedSlots.AsReadOnly();
		}
		
		private List<int> GetFreeSlots (bool force, ref List<int> list, int rangeMin, int rangeMax)
		{
			// Pass force to rebuild after the board changed without a CleanupCacheBuffers call;
			// otherwise the first result stays cached.
			if (list == null || force) {
				list = new List<int> (BattlefieldSize);
				for (int i = rangeMin; i < rangeMax; i++) {
					if (BattlefieldPositions.value [i] == 0) {
						list.Add (i);
					}
				}
			}
			return list;
		}
		
		public List<bool> GetFreeColumnIndexes(){
			if (this.freeStatusForColumns == null) {
				this.freeStatusForColumns= new List<bool>();
				// A column counts as free only when all four of its slots are empty. With
				// BattlefieldSize 4, column 1 checks slots 1, 5, 9 and 13.
				for (int slotPos=0; slotPos<this.BattlefieldSize; slotPos++) {
					if (this.BattlefieldPositions.value[slotPos]==0 
					    && this.BattlefieldPositions.value[this.GetOwnSlotMeleeForRanged(slotPos)]==0
					    && this.BattlefieldPositions.value[this.GetOpposingMeleeSlotInFront(slotPos)]==0
					    && this.BattlefieldPositions.value[this.GetOpposingRangedSlotInFront(slotPos)]==0
					    ) {
						this.freeStatusForColumns.Add(true);
					}else{
						this.freeStatusForColumns.Add(false);
					}
				}
			}
			return this.freeStatusForColumns;
		}
		
		public int GetSlotOnRightHandSide(int slotID)
		{
			int res = slotID+1;
			// Returns -1 past the right edge of a row. With BattlefieldSize 5, slot 4 gives 5,
			// which is a multiple of 5, so -1 comes back.
			if (res % this.BattlefieldSize == 0) {
				return -1;
			}else {
				return res;
			}
		}
		
		public int GetSlotOnLeftHandSide(int slotID)
		{
			// Returns -1 at the left edge of a row, the first slot of each row.
			if (slotID % this.BattlefieldSize == 0) {
				return -1;
			}else {
				int res = slotID-1;
				return res;
			}
		}
		
		private List<NetCard> GetLivingCards (bool enemy)
		{
			var result = new List<NetCard> ();
			if (Cards != null && Cards.value != null) {
				foreach (NetType nct in Cards.value) {
					NetCard nc = nct as NetCard;
					if (nc != null) {
						// Side is decided by owner alone, so spells and summons with health above
						// zero are counted as well as characters, whether or not they are on the
						// board.
						if (enemy ? nc.PlayerOwnerID == -1 : nc.PlayerOwnerID != -1) {
							if (nc.GetCA_HEALTH () > 0) {
								result.Add (nc);
							}
						}
					}
				}
			}
			return result;
		}
		
		public bool IsChallengeResolved ()
		{
			var cpe = GetPlayerByOrder (0);
			var cpf = GetPlayerByOrder (1);
			bool enemyDefeated = false;
			bool friendltyDefeated = false;
			
			
			// Each flag becomes true once a living character card of that side is seen, so the
			// result is true when at least one side has no living character.
			if (!NetType.IsNullOrEmpty (Cards)) {
				foreach (NetCard nc in Cards.value) {
					if (!enemyDefeated && nc.PlayerOwnerID == -1) {
						if (nc.CharacterType && nc.GetCA_HEALTH () > 0) {
							enemyDefeated = true ;
						}
					}else if(!friendltyDefeated && nc.PlayerOwnerID > -1){
						if(nc.CharacterType && nc.GetCA_HEALTH () > 0 ) {
							friendltyDefeated = true ;
						}
					}
				}
			}
			
			return !enemyDefeated || !friendltyDefeated;
		}
		
		/// <summary>
		/// Returns -1 if lost, 0 if draw and 1 if won game.
		/// </summary>
		/// <returns>The end result.</returns>
		public int GetEndResult()
		{
			var cpe = GetPlayerByOrder(0);
			var cpf = GetPlayerByOrder(1);
			bool enemyDefeated = false;
			bool friendltyDefeated = false;

			if (!NetType.IsNullOrEmpty(Cards)) {
				foreach (NetCard nc in Cards.value) {
					if (!enemyDefeated && nc.PlayerOwnerID == -1) {
						if (nc.CharacterType && nc.GetCA_HEALTH() > 0) {
							enemyDefeated = true;
						}
					} else if (!friendltyDefeated && nc.PlayerOwnerID > -1) {
						if (nc.CharacterType && nc.GetCA_HEALTH() > 0) {
							friendltyDefeated = true;
						}
					}
				}
			}

			// With the flags set as in IsChallengeResolved, the result is -1 when only the enemy
			// has living characters, 1 when only the friendly side does, and 0 when both or
			// neither do.
			return (enemyDefeated ? -1 : 0) + (friendltyDefeated ? 1 : 0);
		}



		/// <summary>
		/// Cached until CleanupCacheBuffers, so health changes after the first call are not seen.
		/// </summary>
		public List<NetCard> GetLivingEnemyCards ()
		{
			if (livingEnemyCharacterCards == null) {
				livingEnemyCharacterCards = GetLivingCards (true);
			}
			return livingEnemyCharacterCards;
		}
		
		public List<NetCard> GetLivingFriendlyCards ()
		{
			if (livingFriendlyCharacterCards == null) {
				livingFriendlyCharacterCards = GetLivingCards (false);
			}
			return livingFriendlyCharacterCards;
		}
		
		public List<NetCard> GetOwnSideLivingCards (int playerID)
		{
			if (playerID == -1) {
				return GetLivingEnemyCards ();
			} else {
				return GetLivingFriendlyCards ();
			}
		}
		
		
		public List<NetCard> GetOpposingSideLivingCards (int playerID)
		{
			if (playerID != -1) {
				return GetLivingEnemyCards ();
			} else {
				return GetLivingFriendlyCards ();
			}
		}
		
		public List<int> GetOwnLivingCardsBFPositions (int playerID)
		{
			var res = new List<int> ();
			int rStart = 0;
			// Scans the side's two rows for occupied slots; health is not checked, since
			// CleanupPostAction clears the slots of dead characters.
			if (playerID > -1) {
				rStart = BattlefieldSize * 2;
			}
			for (int i = 0; i < BattlefieldSize * 2; i++) {
				int cardID = BattlefieldPositions.value [i + rStart];
				if (cardID > 0) {
					res.Add (i + rStart);
				}
			}
			return res;
		}

		public List<int> GetOwnLivingCardsBFPositions (int playerID, int excludeCard)
		{
			var res = new List<int> ();
			int rStart = 0;
			if (playerID > -1) {
				rStart = BattlefieldSize * 2;
			}
			for (int i = 0; i < BattlefieldSize * 2; i++) {
				int cardID = BattlefieldPositions.value [i + rStart];
				if (cardID > 0) {
					// Only slots holding exactly this card ID are skipped; the same card in other
					// slots stays in the result.
					if (cardID == excludeCard) {
						continue;
					}
					res.Add (i + rStart);
				}
			}
			return res;
		}
		
		public List<int> GetOwnLivingCardsBFPositions (int playerID, List<int> excludeCards)
		{
			var res = new List<int> ();
			int rStart = 0;
			if (playerID > -1) {
				rStart = BattlefieldSize * 2;
			}
			for (int i = 0; i < BattlefieldSize * 2; i++) {
				int cardID = BattlefieldPositions.value [i + rStart];
				if (cardID > 0) {
					if (excludeCards != null && excludeCards.Contains (cardID)) {
						continue;
					}
					res.Add (i + rStart);
				}
			}
			return res;
		}
		
		public List<int> GetOpposingLivingCardsBFPositions (int playerID)
		{
			var res = new List<int> ();
			int rStart = 0;
			// Mirrors the own-side scan: Id -1 reads the friendly half and any other Id reads the
			// enemy half.
			if (playerID == -1) {
				rStart = BattlefieldSize * 2;
			}
			for (int i = 0; i < BattlefieldSize * 2; i++) {
				int cardID = BattlefieldPositions.value [i + rStart];
				if (cardID > 0) {
					res.Add (i + rStart);
				}
			}
			return res;
		}
		
		public HashSet<NetCard> GetCardsOpposingCardsOnBattelfield (int playerID)
		{
			if (playerID == -1) {
				// For an enemy Id the friendly set is read; any other Id reads the enemy set.
				return GetCardsOnBattelfield (1);
			}
			return GetCardsOnBattelfield (-1);
		}
		
		public HashSet<NetCard> GetCardsOnBattelfield (bool friendly)
		{
			if (friendly) {
				return GetCardsOnBattelfield (1);
			}
			return GetCardsOnBattelfield (-1);
		}
		
		public HashSet<NetCard> GetCardsOnBattelfield (int playerID)
		{
			if (playerID == -1) {// requested enemies
				if (enemyCardsOnBattelfield == null) {
					// The card set is filled only as a side effect of GetPositionsInUse, which
					// builds positions and cards together.
					GetPositionsInUse (playerID);
				}
				return enemyCardsOnBattelfield;
			} else {
				if (this.friendlyCardsOnBattelfield == null) {
					GetPositionsInUse (playerID);
				}
				return friendlyCardsOnBattelfield;
			}
		}
		
		public List<int> GetPositionsInUse (bool friendly)
		{
			if (friendly) {
				return GetPositionsInUse (1);
			}
			return GetPositionsInUse (-1);
		}
		
		public List<int> GetPositionsInUse (int playerID)
		{
			// Builds and caches the occupied slots and the set of cards in them for one side; a
			// card that sits in several slots appears once in the set.
			if (playerID == -1) {// requested enemies
				if (this.enemyOccupiedSlots == null) {
					var pos = new List<int> ();
					var cs = new HashSet<NetCard> ();
					for (int i = 0; i < BattlefieldSize * 2; i++) {
						int cardID = BattlefieldPositions.value [i];
						if (cardID > 0) {
							pos.Add (i);
							cs.Add (GetCardByID (cardID));
						}
					}
					this.enemyOccupiedSlots = pos;
					this.enemyCardsOnBattelfield = cs;
				}
				return enemyOccupiedSlots;
			} else {// Friendlies
				if (friendlyOccupiedSlots == null) {
					var pos = new List<int> ();
					var cs = new HashSet<NetCard> ();
					for (int i = BattlefieldSize * 2; i < BattlefieldSize * 4; i++) {
						int cardID = BattlefieldPositions.value [i];
						if (cardID > 0) {
							pos.Add (i);
							cs.Add (GetCardByID (cardID));
						}
					}
					this.friendlyOccupiedSlots = pos;
					this.friendlyCardsOnBattelfield = cs;
				}
				return friendlyOccupiedSlots;
			}
		}
		
		public int GetFirstBfPositionOf (int cardID)
		{
			for (int i = 0; i < battlefieldSize * 4; i++) {
				if (BattlefieldPositions.value [i] == cardID) {
					return i;
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Simulates the current queue on fresh copies and returns the midpoint of the worst and
		/// the average value. Values 4, 2 and 6 give min 2 and mean 4, so 3. With zero iterations
		/// 0/0 makes the mean NaN.
		/// </summary>
		public float GetValueByCloneSimulation (int iterations, MHRandom random)
		{
			Vector2 v;
			v = new Vector2 ();
			
			for (int i = 0; i < iterations; i++) {
				// Every copy comes from the same snapshot, so iterations differ only through the
				// random draws.
				NetBattlefield clone = CloneAndRemember ();
				clone.SimulateWholeQueue (random);
				
				
				float value = clone.CalculateBattlefieldValue ();
				if (i == 0) {
					v.x = value;
				} else if (v.x > value) {
					v.x = value;
				}
					
				
				v.y += value;
			}
			v.y /= iterations;
			
			return Mathf.Lerp (v.x, v.y, 0.5f);
		}
		/// <summary>
		/// Calculates the battlefield value. Higher value means enemy lead, lower means friendly one.
		/// </summary>
		/// <returns>The battlefield value.</returns>
		public float CalculateBattlefieldValue ()
		{		
			var friendlies = GetLivingFriendlyCards ();
			float friendly = 0;
			foreach (NetCard f in friendlies) {
				friendly += f.GetExpectedPower ().ToFloat ();
			}
			
			for (int i = BattlefieldSize * 2; i < BattlefieldSize * 4; i++) {
				var nc = GetCardFromBattleSlot (i);
				if (nc != null) {
					// Each card standing in a friendly slot adds another 20% of its expected
					// power, counted once per slot it occupies.
					friendly += nc.GetExpectedPower ().ToFloat () * 0.2f;
				}
			}
			
			var enemies = GetLivingEnemyCards ();
			float enemy = 0;
			foreach (NetCard f in enemies) {
				enemy += f.GetExpectedPower ().ToFloat ();
			}
			
			for (int i = 0; i < BattlefieldSize * 2; i++) {
				var nc = GetCardFromBattleSlot (i);
				if (nc != null) {
					enemy += nc.GetExpectedPower ().ToFloat () * 0.2f;
				}
			}
			
			// The sign follows the side whose turn it is. Friendly powers 10 plus one boarded
			// friendly card of power 10 give 12; against an enemy total of 8 that is 4 on a
			// friendly turn and -4 on an enemy turn.
			if (IsEnemyTurn ()) {
				return enemy - friendly;
			}
			return friendly - enemy;
		}
		
		public NetCard ConvertPositionIDToCard (int id)
		{
			// Numbers from 0 to BattlefieldSize*4-1 are read as slots, so card IDs can be told
			// apart here only while they lie outside that range.
			if (IsBattleSlot (id)) {
				return GetCardFromBattleSlot (id);
			}
			
			return GetCardByID (id);
		}
		
		public int GetCardCastingCostFast (int id)
		{
			var nc = GetCardByID (id);
			
			if (nc != null) {
				return nc.GetCastingCost ();
			} else {
				UnityEngine.Debug.LogError ("[ERROR]Card cannot be found!");
				// A missing card logs an error and returns int.MaxValue instead of throwing.
				return int.MaxValue;
			}
		}
		
		public NetQueueItem PlayCard (int skillID, int turnDelay, int position, MHRandom random)
		{
			var skill = GetSkillByID (skillID);
			return PlayCard (skill, turnDelay, position, random);
		}
		
		public NetQueueItem PlayCard (NetSkill skill, int turnDelay, int position, MHRandom random)
		{
			// The total delay is the skill's own delay plus the turn offset given.
			var n = new NetQueueItem (this, skill, null, null, skill.GetSkillDelay (this) + turnDelay, position);
			
			n.CastingAPCost = GetCardByID (skill.OwnerCardID).GetCastingCost ();
			
			
			return PlayCard (n, random);
		}
		
		public NetQueueItem PlayCard (NetSkill skill, FInt finalCastingDelay, int position, MHRandom random)
		{
			var n = new NetQueueItem (this, skill, null, null, finalCastingDelay, position);
			
			n.CastingAPCost = GetCardByID (skill.OwnerCardID).GetCastingCost ();
			
			
			return PlayCard (n, random);
		}

		public NetQueueItem PlayCard(NetSkill skill, List<int> forcedTargets, FInt finalCastingDelay, int position, MHRandom random)
		{
			var n = new NetQueueItem (this, skill, null, null, finalCastingDelay, position);
			
			n.CastingAPCost = GetCardByID (skill.OwnerCardID).GetCastingCost ();
			n.TargetsSelected = true;
			// Preset targets mark the item as targeted, so ResolveLocalStack does not pick random
			// ones for it.
			n.Targets = new NetListInt (new List<int> (forcedTargets),0);
			
			return PlayCard (n, random);
		}
		
		public NetQueueItem PlayCard (NetQueueItem q, MHRandom random, bool forceInstant=false)
		{
			// Positions outside the grid are not written, so a cast can be queued without taking a
			// slot; AP is not deducted here.
			if (IsBattleSlot (q.CastingPosition) ) {
				BattlefieldPositions.value [q.CastingPosition] = q.CardID;
			}
			
			q.GetNetSkill(this).GetOwner(this).UseCount++;
			
			// Instant spells and forced casts go on the local stack, resolved by
			// ResolveLocalStack; the rest wait on the main queue. OnCardPlay fires in both cases.
			if (forceInstant || q.GetNetSkill (this).IsInstantSpell ()) {
				PutSkillOnLocalQueue (q);
				TryToTrigger (DBDef.ETriggerGroupType.OnCardPlay, GetCardByID (q.CardID), q.CastingPosition, q, FInt.ZERO);
			}else {
				PutSkillOnMainQueue (q);
				TryToTrigger (DBDef.ETriggerGroupType.OnCardPlay, GetCardByID (q.CardID), q.CastingPosition, q, FInt.ZERO);
			}
			
			return q;
		}
		
		public NetQueueItem PlaceCardNoSkill(int bfPosition, NetCard card, MHRandom random, bool forceInstant = false)
		{
		    if (IsBattleSlot(bfPosition))
		    {
		        BattlefieldPositions.value[bfPosition] = card.CardID;
		    }
		
		    // The queue item is null, so TryToTrigger returns at once and no OnCardPlay handler
		    // runs for this placement.
		    TryToTrigger(DBDef.ETriggerGroupType.OnCardPlay, card, bfPosition, null, FInt.ZERO);
		    return null;
		}

        public void CheckForDuplicates ()
		{
			NetTypeAtomic.Ensure (ref duplicatesOnBattelfield);
			DuplicatesOnBattelfield.value.Clear ();
			if (NetTypeAtomic.IsValid(Queue)) {
				for (int i = 1; i < Queue.value.Count; i++) {
					var itemi = Queue.value [i] as NetQueueItem;
					
					// Each ID is added at the first index that has an earlier copy, so a card
					// queued three times is listed once. For cards A, B, A, A, index 2 adds A and
					// index 3 is skipped.
					if (DuplicatesOnBattelfield.value.Count == 0 || DuplicatesOnBattelfield.value.IndexOf (itemi.CardID) < 0) {
						for (int j = 0; j < i; j++) {
							var itemj = Queue.value [j] as NetQueueItem;
							if (itemi.CardID == itemj.CardID) {
								DuplicatesOnBattelfield.value.Add (itemi.CardID);
							}
						}
					}
				}
			}
		}

		public NetQueueItem GetNetQItemFromBFPosition (int bfPosition)
		{

			if (!NetType.IsNullOrEmpty (Queue)) {
				return Queue.value.Find (o => (o as NetQueueItem).CastingPosition == bfPosition) as NetQueueItem;
			}
			return null;
		}

		public void SimulateWholeQueue (MHRandom random)
		{
			if(Queue == null || Queue.value == null){
				return;
			}
			// Each pass takes the item with the lowest delay, moves it to the local stack and
			// resolves it with anything it adds, then removes the dead, until the queue empties or
			// a side has no living character.
			while (Queue.value.Count > 0 && !IsChallengeResolved ()) {
				var nq = GetSortedQueueItems () [0];
				
				Queue.value.Remove (nq);
				PutSkillOnLocalQueue (nq);
				
				NetSkill nskill = nq.GetNetSkill (this);
				DBDef.SubskillReference next = nskill.GetSubSkill ().childEffect;
				
				if (Debug && next != null) {
					UnityEngine.Debug.LogWarning ("No subskill chain implemented! TODO");
				}
				
				ResolveLocalStack (random);
				CleanupPostAction();
			}

			if (!NetType.IsNullOrEmpty (Cards)) {
				foreach (NetCard nc in Cards.value) {
					// Expected power is reset on every card once the simulation ends.
					nc.ExpectedPower=FInt.ZERO;
				}
			}
		}
		
		public void ResolveLocalStack (MHRandom random)
		{
			while (NetTypeAtomic.IsValid(TemporaryLocalQueue) && TemporaryLocalQueue.value.Count > 0) {
				// The copy keeps insertion order, so the oldest entry resolves first; items added
				// during Activate are picked up by later passes.
				var localStack = GetSortedLocalStackEffects (false);
				var nq = localStack [0];
				
				if (!nq.TargetsSelected) {
					// Ideally imposible to reach this branch
					nq.InitializeRandomTargets (this, random, true);
				}
				
				// Activate gets the full stack snapshot, and the item is removed only after it
				// finishes.
				nq.Activate (this, localStack, null, random);
				RemoveFromLocalStactEffect (nq);
			}
		}

		public List<NetType> GetCardsNotInGraveyard()
		{
			if (NetTypeAtomic.IsValid(Cards)) {
				return Cards.value.FindAll (o => !(o as NetCard).InGraveyerd);
			}
			return null;
		}
		
		public void CleanupPostAction ()
		{
			var livingCards = GetCardsNotInGraveyard();
			// Loops over a copy from FindAll, so setting InGraveyerd inside does not disturb the
			// iteration; only characters at zero health or below are processed.
			foreach (var nci in livingCards) {
				var nc = nci as NetCard;
				if (nc.CharacterType) {
					if (nc.GetCA_HEALTH () <= 0) {
						//Remove all invalid casts
						nc.InGraveyerd = true;
						if (NetTypeAtomic.IsValid(Queue)) {
							// Removes every queued cast of the dead card; stepping i back keeps
							// the next item from being skipped after RemoveAt.
							for (int i = 0; i < Queue.value.Count; i++) {
								var cpId = (Queue.value[i] as NetQueueItem).CardID;
								if (nc.CardID == cpId){
									Queue.value.RemoveAt (i);
									i--;
								}
							}
						}
						
						//Remove my position
						for (int i = 0; i < BattlefieldSize * 4; i++) {
							if (BattlefieldPositions.value [i] == nc.CardID) {
								BattlefieldPositions.value [i] = 0;
							}
						}
		
						var player = GetPlayerByPlayerID (nc.PlayerOwnerID);
						//Remove from withdeck
						int index = -1;
						if (!NetType.IsNullOrEmpty (player.HandCards)) {
							// The card is taken out of the hand if it is there, and only otherwise
							// out of the deck, before it is appended to the graveyard.
							index = player.HandCards.value.FindIndex (o => (int)o == nc.CardID);
						}
						if (index > -1) {
							player.HandCards.value.RemoveAt (index);
						} else if (player.DeckCards != null && player.DeckCards.value != null) {
							index = player.DeckCards.value.FindIndex (o => (int)o == nc.CardID);
							if (index > -1) {
								player.DeckCards.value.RemoveAt (index);
							}	
						}
						
						if (player.GraveCards == null) {
							player.GraveCards = new NetListInt (new List<int> (), 0);
						}
						if (player.GraveCards.value == null) {
							player.GraveCards.value = new List<int> ();
						}
						player.GraveCards.value.Add (nc.CardID);
						
					}
				}
			} 
		}
		
		public List<NetQueueItem> GetSortedLocalStackEffects (bool guaranteeStack = false)
		{
			if (guaranteeStack) {
				EnsureLocalStackExists ();
			}
			
			if (this.TemporaryLocalQueue != null && this.TemporaryLocalQueue.value != null) {
				var localStack = new List<NetQueueItem> (this.TemporaryLocalQueue.value.Count);
				this.TemporaryLocalQueue.value.ForEach (o => localStack.Add (o as NetQueueItem));
				
				return localStack;
			}
			return null;
		}
		
		public void RemoveFromLocalStactEffect (NetQueueItem q)
		{
			// Removes only the first matching entry.
			if (NetTypeAtomic.IsValid(TemporaryLocalQueue) && TemporaryLocalQueue.value.Contains (q)) {
				TemporaryLocalQueue.value.Remove (q);
			}
		}
		
		public void EnsureLocalStackExists ()
		{
			NetTypeAtomic.Ensure (ref temporaryLocalQueue);
		}
		
		public override string ToString ()
		{
			return base.ToString () + "(" + DebugInfo + ")";
		}
		

		
		public NetBattlefield CloneAndRemember ()
		{
			// The first call serializes the current state; later calls reuse that snapshot until
			// CleanupCacheBuffers drops it, so changes made in between are not in the copies.
			if (copySource == null){
				copySource = new MemoryStream();
				Serializer.Serialize(copySource, this);
			}else{
				DebugMemoryTest();
			}
			copySource.Position = 0;
			// Only ProtoMember members are carried into the copy; cgi, the caches and the plain
			// public fields start at their defaults there.
			return Serializer.Deserialize<NetBattlefield>(copySource);
		}
		
		public NetCard InstantiateSummonBySkill (NetSkill ns)
		{
			if (!NetTypeAtomic.IsValid(CardsBasesForSummon)) {
				return null;
			}
			int hash = ns.ProduceSummonHash ();
			
			// The base is matched by UseCount against the skill's summon hash.
			var nc_b = CardsBasesForSummon.value.Find (o => ((o as NetCard).UseCount) == hash) as NetCard;
			if (nc_b == null) {
				return null;
			}
			
			NetTypeAtomic.Ensure (ref cards);
			var nc = nc_b.Clone2<NetCard> ();
			
			
			// The copy gets a fresh card ID, then every skill of the three lists gets a fresh ID
			// and is pointed at the new card, so copies from the same base never share IDs.
			nc.CardID = ProduceID ();
			nc.Summon = true;
			nc.UseCount = 0;
			
			nc.PlayerOwnerID = ns.GetOwner (this).PlayerOwnerID;
			
			nc.SummonedBySkillID = ns.SkillInBattleID;
			
			Cards.value.Add (nc);
			// Both registers are cleared so that the next lookups rebuild from Cards and include
			// the new card and its skills.
			cardRegister.Clear ();
			
			
			if (NetTypeAtomic.IsValid(nc.CastingSkills)) {
				foreach (var ns1 in nc.CastingSkills.value) {
					NetSkill ns2 = ns1 as NetSkill;
					ns2.SkillInBattleID = ProduceID ();
					ns2.OwnerCardID = nc.CardID;
				}
			}
			
			if (NetTypeAtomic.IsValid(nc.ActiveEffects)) {
				foreach (var ns1 in nc.ActiveEffects.value) {
					NetSkill ns2 = ns1 as NetSkill;
					ns2.SkillInBattleID = ProduceID ();
					ns2.OwnerCardID = nc.CardID;
				}
			}
			
			if (NetTypeAtomic.IsValid(nc.OtherSkills)) {
				foreach (var ns1 in nc.OtherSkills.value) {
					NetSkill ns2 = ns1 as NetSkill;
					ns2.SkillInBattleID = ProduceID ();
					ns2.OwnerCardID = nc.CardID;
				}
			}
			skillRegister.Clear ();
	
			
			return nc;
		}
		
		public void DebugMemoryTest()
		{
		}
		
		// code for debugging purposes suffices as this is used in a debugging-script
		public void DebugCharactersDifference (NetBattlefield previous)
		{
			// Compares the cards in the same slot before and after: each attribute that was lost
			// or changed in value is logged with its change, each that is new is logged as gained,
			// and slots empty in either state are skipped.
			for (int i = 0; i<BattlefieldSize * 4; i++) {
				NetCard before = previous.GetCardFromBattleSlot (i);
				if (before == null) {
					continue;
				}
				NetCard after = GetCardFromBattleSlot (i);
				if (after == null) {
					continue;
				}
				
				if (!NetTypeAtomic.IsValid(before.Attributes) || !NetTypeAtomic.IsValid(after.Attributes)) {
					UnityEngine.Debug.LogError ("[ERROR]attributes on card " + before.Name + " are invalid");
					continue;
				}
				
				
				foreach (var nsfn in before.Attributes.value) {
					NetStringFloat nsf = (NetStringFloat)nsfn;
					
					var nsfn2 = after.Attributes.value.Find (o => (o as NetStringFloat).name == nsf.name);
					if (nsfn2 == null) {
						UnityEngine.Debug.Log ("[D:PLAY]cast CardStatChange; player lost this attribute: " + nsf.name);
					} else {
						NetStringFloat nsf2 = (NetStringFloat)nsfn2;
						if (nsf.value != nsf2.value) {
							UnityEngine.Debug.Log ("[D:PLAY]cast CardStatChange; player lost this attribute: " + nsf.name + " by " + (nsf2.value - nsf.value));
						}
					}
				}
				
				foreach (var nsfn in after.Attributes.value) {
					NetStringFloat nsf = (NetStringFloat)nsfn;
					
					var nsfn2 = before.Attributes.value.Find (o => (o as NetStringFloat).name == nsf.name);
					if (nsfn2 == null) {
						UnityEngine.Debug.Log ("[D:PLAY]cast CardStatChange; player gained this attribute: " + nsf.name);
					}
				}
			}
		}
	}
}
