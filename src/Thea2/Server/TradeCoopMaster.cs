/*
 * Tracks one trade between two players' groups and is serialized with protobuf for sending.
 * InitializeNew handles the answer to a trade request. It cancels the trade when a group is
 * missing, the groups are at different positions, or the answer is a refusal. Otherwise it
 * registers a new trade in GameInstance and broadcasts it. Update edits offers or confirmations
 * for the trade found by its player pair. When both players have confirmed, ConfirmTransfers moves
 * items and then characters between the groups, and Remove tells both players the trade has ended.
 */
using UnityEngine;
using System.Collections.Generic;
using ProtoBuf;
using Thea2.Common;

namespace Thea2.Server
{
	[ProtoContract]
	public class TradeCoopMaster
	{
		public enum Status{
			Trading,
			Confirmed,
			Canceled
		}
		[ProtoMember(1)]
		public int player1;
		[ProtoMember(2)]
		public int player2;
		[ProtoMember(3)]
		public int groupPlayer1;
		[ProtoMember(4)]
		public int groupPlayer2;
		[ProtoMember(5)]
		public Status playerStatus1;
		[ProtoMember(6)]
		public Status playerStatus2;
		/// <summary>
		/// offeredItems and offeredItemsCount on the same side are parallel lists: index i pairs an
		/// entity id with its count, so they must be added to and removed from together.
		/// </summary>
		[ProtoMember(7)]
		public List<int> offeredItems1;
		[ProtoMember(8)]
		public List<int> offeredItems2;
		[ProtoMember(9)]
		public List<int> offeredItemsCount1;
		[ProtoMember(10)]
		public List<int> offeredItemsCount2;

        public TradeCoopMaster () {}

		public static void InitializeNew(NOCSTradeAnswer source)
		{
			Group group = EntityManager.Get<Group>(source.tradeGroup);
			Group targetGroup = EntityManager.Get<Group>(source.tradeTargetGroup);
			if (group == null || targetGroup == null || group.position != targetGroup.position ||
				source.answer == NOCSTradeAnswer.Answer.Refuse) {
				NOTradeRequest answ = new NOTradeRequest ();
				answ.tradePosition = source.tradePosition;
				answ.tradeGroup = source.tradeGroup;
				answ.tradeTargetGroup = source.tradeTargetGroup;
				answ.status = NOTradeRequest.Status.Cancelled;
				// A missing group or mismatched positions sends the cancel only to owners of
				// groups that exist. A plain refusal goes to both owners.
				if (group == null || targetGroup == null || group.position != targetGroup.position) {
					List<int> answerTargets = new List<int> ();
					if (group != null)
						answerTargets.Add (group.ownerID);
					if (targetGroup != null)
						answerTargets.Add (targetGroup.ownerID);
					PhotonManager.SendToPlayers (answ, answerTargets, PhotonManager.EPhotonMessageID.ServerAnswer);
				} else {
					PhotonManager.SendToPlayers (answ, new List<int> { group.ownerID, targetGroup.ownerID }, PhotonManager.EPhotonMessageID.ServerAnswer);
				}
			} else {
				int gid = group.ID;
				// Both owners receive the details of both groups before the trade state is sent.
				NOCSRequestGroupDetails.ServerSelfRequestOneGroup (gid, new List<int> { group.ownerID, targetGroup.ownerID });
				int tgid = targetGroup.ID;
				NOCSRequestGroupDetails.ServerSelfRequestOneGroup (tgid, new List<int> { group.ownerID, targetGroup.ownerID });

				TradeCoopMaster master = new TradeCoopMaster ();
				master.player1 = group.ownerID;
				master.player2 = targetGroup.ownerID;
				master.groupPlayer1 = group.ID;
				master.groupPlayer2 = targetGroup.ID;
				master.playerStatus1 = Status.Trading;
				master.playerStatus2 = Status.Trading;
				master.offeredItems1 = new List<int> ();
				master.offeredItems2 = new List<int> ();
				master.offeredItemsCount1 = new List<int> ();
				master.offeredItemsCount2 = new List<int> ();
				GameInstance.Get ().GetPlayerTrades ().Add (master);
				master.SendUpdate ();
			}
		}

		public static void Update(NOCSTradeUpdate m, NONetworkOrder order)
		{
			// The trade is matched on the ordered pair player1 and player2, so the update must
			// name the players in the order used at creation.
			TradeCoopMaster master = GameInstance.Get ().GetPlayerTrades ().Find (o => o.player1 == m.player1 && o.player2 == m.player2);
			if (master == null) {
				Debug.LogError ("unknown trade status while trading, most likely harmless");
				return;
			}
			if (m.finish == NOCSTradeUpdate.Finish.Cancel) {
				master.Remove ();
			} else if (m.finish == NOCSTradeUpdate.Finish.Confirm) {
				// Any sender other than player1 is treated as player2.
				if (master.player1 == order.sender) {
					master.playerStatus1 = Status.Confirmed;
				} else {
					master.playerStatus2 = Status.Confirmed;
				}
				// One side was just set to Confirmed, so equal statuses mean both players have
				// confirmed.
				if (master.playerStatus1 == master.playerStatus2) {
					master.ConfirmTransfers ();
					master.Remove ();
				} else {
					master.SendUpdate ();
				}
			} else {
				// Any offer change resets both confirmations, so a confirm always applies to the
				// latest offer.
				master.playerStatus1 = Status.Trading;
				master.playerStatus2 = Status.Trading;
				// An update from groupPlayer1 edits side 1, and any other group edits side 2.
				// Example: offering item 42 with count 3 appends it; count 5 later replaces the 3;
				// count 0 removes the entry at the same index from both lists.
				if (m.sourceGroup == master.groupPlayer1) {
					if (master.offeredItems1 != null && master.offeredItems1.Contains (m.tradeItem)) {
						int index = master.offeredItems1.IndexOf (m.tradeItem);
						if (index > -1) {
							if (m.tradeCount <= 0) {
								master.offeredItems1.RemoveAt (index);
								master.offeredItemsCount1.RemoveAt (index);
							} else {
								master.offeredItemsCount1 [index] = m.tradeCount;
							}
						}
					} else if (m.tradeCount > 0) {
						master.offeredItems1.Add (m.tradeItem);
						master.offeredItemsCount1.Add (m.tradeCount);
					}
				} else {
					if (master.offeredItems2 != null && master.offeredItems2.Contains (m.tradeItem)) {
						int index = master.offeredItems2.IndexOf (m.tradeItem);
						if (index > -1) {
							if (m.tradeCount <= 0) {
								master.offeredItems2.RemoveAt (index);
								master.offeredItemsCount2.RemoveAt (index);
							} else {
								master.offeredItemsCount2 [index] = m.tradeCount;
							}
						}
					} else if (m.tradeCount > 0) {
						master.offeredItems2.Add (m.tradeItem);
						master.offeredItemsCount2.Add (m.tradeCount);
					}
				}
				master.SendUpdate ();
			}
		}

		public void SendUpdate()
		{
			NOTradeUpdate upd = new NOTradeUpdate ();
			upd.tradeStatus = this;
			PhotonManager.SendToPlayers (upd, new List<int>{ player1, player2 }, PhotonManager.EPhotonMessageID.ServerAnswer);
		}

		public void ConfirmTransfers()
		{
			Group g1 = EntityManager.Get<Group> (groupPlayer1);
			Group g2 = EntityManager.Get<Group> (groupPlayer2);
			// Lists are walked backwards so RemoveAt does not shift entries still to be visited.
			// Non-character items move first, and crafted equipment is unequipped before it
			// changes group.
			for (int i = offeredItems1.Count - 1; i >= 0; i--) {
				int id = offeredItems1 [i];
				EntityInstance i1 = EntityManager.Get (id) as EntityInstance;
				if (i1 is Character == false) {
					if (i1 is ItemCraftedEquipment) {
						(i1 as ItemCraftedEquipment).UnEquip (false, false);
					}
					g2.AddItem (i1, offeredItemsCount1 [i], true);
					offeredItems1.RemoveAt (i);
					offeredItemsCount1.RemoveAt (i);
				}
			}
			for (int i = offeredItems2.Count - 1; i >= 0; i--) {
				int id = offeredItems2 [i];
				EntityInstance i1 = EntityManager.Get (id) as EntityInstance;
				if (i1 is Character == false) {
					if (i1 is ItemCraftedEquipment) {
						(i1 as ItemCraftedEquipment).UnEquip (false, false);
					}
					g1.AddItem (i1, offeredItemsCount2 [i], true);
					offeredItems2.RemoveAt (i);
					offeredItemsCount2.RemoveAt (i);
				}
			}
			// Characters move after the items. Each is first stripped of all its equipment and
			// then added to the other group.
			for (int i = offeredItems1.Count - 1; i >= 0; i--) {
				int id = offeredItems1 [i];
				EntityInstance i1 = EntityManager.Get (id) as EntityInstance;
				if (i1 is Character) {
                    Character c = i1 as Character;

					for (int i3 = 0; i3 < c.GetEquipment ().Count; i3++) {
						if (c.GetEquipment (i3) == null)
							continue;
						c.UnEquip (c.GetEquipment (i3), true);
					}
					g2.AddCharacter (i1);
					offeredItems1.RemoveAt (i);
					offeredItemsCount1.RemoveAt (i);
				}
			}
			for (int i = offeredItems2.Count - 1; i >= 0; i--) {
				int id = offeredItems2 [i];
				EntityInstance i1 = EntityManager.Get (id) as EntityInstance;
				if (i1 is Character) {
                    Character c = i1 as Character;
					for (int i3 = 0; i3 < c.GetEquipment ().Count; i3++) {
						if (c.GetEquipment (i3) == null)
							continue;
						c.UnEquip (c.GetEquipment (i3), true);
					}
					g1.AddCharacter (i1);
					offeredItems2.RemoveAt (i);
					offeredItemsCount2.RemoveAt (i);
				}
			}
			// Each group is re-sanitized and its details re-sent only when SanitizeExistance
			// returns true.
			if (g1.SanitizeExistance()) {
                g1.SanitizeCharacters();
				g1.Sanitize(true);
				NOCSRequestGroupDetails.ServerSelfRequestOneGroup (g1.ID, true);
			}
			if (g2.SanitizeExistance()) {
                g2.SanitizeCharacters();
				g2.Sanitize(true);
				NOCSRequestGroupDetails.ServerSelfRequestOneGroup (g2.ID, true);
			}
		}

		public void Remove()
		{
			// The Contains check makes repeat calls do nothing. A null tradeStatus tells both
			// players the trade is over.
			if (GameInstance.Get ().GetPlayerTrades ().Contains (this)) {
				NOTradeUpdate upd = new NOTradeUpdate ();
				upd.tradeStatus = null;
				PhotonManager.SendToPlayers (upd, new List<int>{ player1, player2 }, PhotonManager.EPhotonMessageID.ServerAnswer);
				GameInstance.Get ().GetPlayerTrades ().Remove (this);
			}
		}
	}
}
