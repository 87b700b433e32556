/*
 * Turns card collections into lists of card IDs. It also sorts target slot IDs by grid distance
 * from an attacker, and can break ties randomly with a supplied generator.
 */
using UnityEngine;
using Thea2.Common;

using System;
using System.Collections.Generic;
using PrinoVio;

public class BattleFieldUtils {
	public static List<int> CardListToIDs(List<NetCard> cards)
	{
		List<int> ids = new List<int>(cards.Count);
		cards.ForEach(o=>ids.Add(o.CardID));
		return ids;
	}

	public static List<int> CardListToIDs(HashSet<NetCard> cards)
	{
		List<int> ids = new List<int>(cards.Count);
		foreach(var card in cards){
			ids.Add(card.CardID);
		}
		return ids;
	}

	public static void SortTargetsByDistanceFromAttacker(List<int> mainTargets, NetBattlefield bf, Vector2i attacker, MHRandom r = null)
	{
		// Each distinct target draws one random key before sorting, so a tie between the same two
		// targets always compares the same way. Duplicate IDs share a key.
		Dictionary<int, int> tieKeys = null;
		if(r != null){
			tieKeys = new Dictionary<int, int>();
			foreach(int t in mainTargets){
				if(!tieKeys.ContainsKey(t)){
					tieKeys[t] = r.GetInt(0, int.MaxValue);
				}
			}
		}
		mainTargets.Sort(delegate(int v1, int v2) {
			// IDs that are not battle slots sort after every slot. Two non-slots compare equal.
			if(!bf.IsBattleSlot(v1)){
				return bf.IsBattleSlot(v2) ? 1 : 0;
			}
			if(!bf.IsBattleSlot(v2)){
				return -1;
			}
			Vector2i indices1 = bf.Get2DBfPosition(v1);
			Vector2i indices2 = bf.Get2DBfPosition(v2);
			// This is Manhattan distance: a target at (3,1) with the attacker at (1,2) scores
			// 2+1=3.
			int diff1 = Mathf.Abs(indices1.x - attacker.x) + Mathf.Abs(indices1.y - attacker.y);
			int diff2 = Mathf.Abs(indices2.x - attacker.x) + Mathf.Abs(indices2.y - attacker.y);
			int result = diff1.CompareTo(diff2);
			if(result != 0){
				return result;
			}
			if(r==null){
				return 0;
			}
			return tieKeys[v1].CompareTo(tieKeys[v2]);
		});
	}
}
