/*
 * Holds one AI player's settings: random source, player ID, AP total, search tuning counts and
 * preferred strategic places; FriendlyTurn is true for any non-negative playerID.
 */
using System.Collections.Generic;
using Thea2.Common;
using PrinoVio;
using DBDef;

namespace Thea2.Server
{
	public class CardAI
	{
		public MHRandom r;
		public int playerID;
		public int totalAP;

		public int iterations = 2;
		public int refiningSize = 2;
		public int intensity = 3;
		public int supportCasts = 2;

		public List<int> preferredStrategicPlaces;

		public bool FriendlyTurn
		{
			get
			{
				return playerID > -1;
			}
		}

		public CardAI ()
		{

		}
	}
}
