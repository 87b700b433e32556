/*
 * Holds up to two card plays with a score and a battlefield. AddCardPlay fills firstPlay while it
 * is invalid, then overwrites secondPlay on each later call; GetTopCardPlay prefers secondPlay
 * when it is valid.
 */
using System.Collections.Generic;
using Thea2.Common;
namespace Thea2.Server
{
	public struct CardAIPlanData
	{
		public CardPlay firstPlay;
		public CardPlay secondPlay;
		public bool valid;
		public float value;
		public NetBattlefield bf;

		public void AddCardPlay (int card, int skill, NetQueueItem q)
		{
			CardPlay cp = new CardPlay ();

			cp.card = card;
			cp.skill = skill;
			cp.valid = true;
			cp.q = q;
			AddCardPlay (cp);

		}

		public void AddCardPlay (CardPlay cp)
		{
			if (!firstPlay.valid)
			{
				firstPlay = cp;
			}
			else
			{
				secondPlay = cp;
			}
		}
        
		public CardPlay GetTopCardPlay ()
		{
			if (secondPlay.valid)
			{
				return secondPlay;
			}
			return firstPlay;
		}

		/// <summary>
		/// firstPlay always gets the enumerator; since this is a struct, only this copy changes.
		/// </summary>
		public void SetEnumerator (IEnumerator<List<int>> enu)
		{
			if (secondPlay.valid)
			{
				secondPlay.targetEnumerator = enu;
			}
			firstPlay.targetEnumerator = enu;
		}

	}
}
