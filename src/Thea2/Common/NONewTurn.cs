/*
 * Applies the start of a new turn on the client after the base activation: refreshes the visible
 * area, selects the local player's first group when nothing is selected, and switches every world
 * biome and the HUD to the season computed from the turn number.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using System.Collections.Generic;
using Thea2;
using Thea2.Client;
using Thea2.General;
using Thea2.Server.Save;

namespace Thea2.Common
{
	[ProtoContract]
	public class NONewTurn : NOrder
	{		
		[ProtoMember(1)]
		public int turnNumber;

        [ProtoMember(2)]
        public GameData gameData;

		public override void Activate( NONetworkOrder source )
		{
            base.Activate(source);

            FOVShaderParams.GetInstance().UpdateVisibleArea();

			// if no group is selected at the moment sellect the first one we own
			if( GroupSelectionManager.Get().GetSelectedGroup() == null )
			{
				List<ClientGroupData> playerGroups = ClientGroupData.GetPlayerGroups( RootNetworkManager.GetMyPlayerID() );
				if( playerGroups.Count > 0 )
				{
					ClientGroupData g = playerGroups[0];
					GroupSelectionManager.Get().Select(g, true);
				}
			}

            // gameData is not read here; the season depends only on turnNumber.
            var season = GameplayUtils.CalculateSeason(this.turnNumber);

            // update world graphics with new season
		    foreach (var biome in World.worldBiomes)
		    {
		        biome.UpdateBiomeToSeason(season);
		    }

			HUD.Get().SetSeason(season);			
		}
	}	
}
