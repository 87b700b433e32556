/*
 * Defines two lobby orders: one player's game, database and module hashes, and the full player
 * list. NOPLayerList stores players as parallel lists where index i of every list describes the
 * same player; Create fills them on the master, either straight from the lobby or, while a save is
 * loading, by pairing saved players with lobby players by position. The lookups find a player's
 * index by ID, and GetGod caches its results in a dictionary that is not serialized.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOPLayerHashes  : NOrder
	{
		[ProtoMember(1)]
		public int playerID;
		[ProtoMember(2)]
		public string gameHash;
		[ProtoMember(3)]
		public string dbHash;		
		[ProtoMember(4)]
		public string modulesHash;
		[ProtoMember(5)]
		public List<Multitype<string, string>> individualModuleHash;
	}

	[ProtoContract]
	public class NOPLayerList : NOrder
	{
		[ProtoMember(1)]
		public List<string> playerNames;
		[ProtoMember(2)]
		public List<int> playerIDs;
		[ProtoMember(3)]
		public List<int> playerNetworkIDs;		
		[ProtoMember(4)]
		public List<string> playerGods;
		[ProtoMember(5)]
		public List<bool> playersReady;
		[ProtoMember(6)]
		public List<NetColor> playersColors;	
		[ProtoMember(7)]
		public List<string> gameHashes;	
		[ProtoMember(8)]
		public List<string> dbHashes;
		[ProtoMember(10)]
		public int host;
        [ProtoMember(11)]
        public bool loadMode;

        /// <summary>
        /// Built once on the first GetGod call and never refreshed, so later edits to the lists are
        /// not reflected.
        /// </summary>
        Dictionary<int, Multitype<DBDef.God, string>> gods;

		public static NOPLayerList Create()
		{
			// Off the master this only logs; the list is still built.
			if( !PhotonManager.IsMaster() )
			{
                Debug.LogError( "[ERROR]This message is expected to be created only on server" );
			}
			NOPLayerList o = new NOPLayerList();
			o.playerNames = new List<string>();		
			o.playerIDs = new List<int>();
			o.playerGods = new List<string>();
			o.playersReady = new List<bool>();
			o.playersColors = new List<NetColor>();
			o.gameHashes = new List<string>();
			o.dbHashes = new List<string>();
			o.playerNetworkIDs = new List<int>();
			// The host entry is this machine's player ID.
			o.host = RootNetworkManager.GetMyPlayerID();

            // load mode merge save data with current lobby data
            if( SaveManager.Get().mode != SaveManager.Mode.None )
            {
                o.loadMode = true;
                var svData = Globals.GetDynamicData<Server.Save.SaveBlockMeta>("SaveBlockMeta");
                var svBlock = Globals.GetDynamicData<Server.Save.SaveBlock>("SaveBlock");
                var players = GameInstance.Get().GetPlayers();
                
                
                // Saved and lobby players are paired by index; lobby players beyond the saved
                // count are left out, and svBlock.players must hold at least as many entries as
                // svData.players.
                for (int i = 0; i < svData.players.Count; i++)
                {
                    
                    var pName = svData.players[i];
                    var p = svBlock.players[i];
                    var lp = players.Count > i ? players[i] : null;

                    if (lp == null)
                    {
                        // An empty lobby slot gets a placeholder: not ready, no god, black color,
                        // empty hashes and network ID 0.
                        o.playerNames.Add(pName);
                        o.playerIDs.Add(p.ID);
                        o.playersReady.Add(false);
                        o.playerGods.Add(string.Empty);
                        o.playersColors.Add(new NetColor(UnityEngine.Color.black));
                        o.gameHashes.Add(string.Empty);
                        o.dbHashes.Add(string.Empty);
                        o.playerNetworkIDs.Add(0);
                    }
                    else
                    {
                        // The saved record's CopyTo runs on the lobby player before its fields are
                        // read, while the name still comes from the save metadata.
                        p.CopyTo(lp);
                        o.playerNames.Add(pName);
                        o.playerIDs.Add(lp.ID);
                        o.playersReady.Add(lp.lobbyReady);
                        o.playerGods.Add(lp.chosenGod.Get().dbName);
                        o.playersColors.Add(new NetColor(lp.color));
                        o.playerNetworkIDs.Add(lp.NetowrkID);
                        // A player without a content hash adds empty strings so the hash lists
                        // stay aligned with the others.
                        if (lp.contentHash != null)
                        {
                            o.gameHashes.Add(lp.contentHash.gameVersion);
                            o.dbHashes.Add(lp.contentHash.dbHash);
                        }
                        else
                        {
                            o.gameHashes.Add(string.Empty);
                            o.dbHashes.Add(string.Empty);
                        }
                    }
                }
                
            }
            else
            {
                // Outside load mode every lobby player is listed directly, one entry per list.
                foreach( var p in GameInstance.Get().GetPlayers() )
    			{
    				o.playerNames.Add(p.Name );            
    				o.playerIDs.Add(p.ID);	
    				o.playerNetworkIDs.Add(p.NetowrkID);
    				o.playersReady.Add(p.lobbyReady);
    				o.playerGods.Add(p.chosenGod != null ? p.chosenGod.dbName : string.Empty);
    				o.playersColors.Add( new NetColor(p.color) );
    				if( p.contentHash != null )
    				{
    					o.gameHashes.Add(p.contentHash.gameVersion);
    					o.dbHashes.Add(p.contentHash.dbHash);
    				}
    				else
    				{
    					o.gameHashes.Add(string.Empty);
    					o.dbHashes.Add(string.Empty);
    				}
    			}
            }			
			return o;
		}
		
		public string GetName( int player )
		{
			// Unknown IDs give an empty name; GetColor below returns null in the same case.
			int i = this.playerIDs.IndexOf( player );
			if( i > -1 )
				return this.playerNames[i];
			return string.Empty;
		}
		
		public NetColor GetColor( int player )
		{
			int i = this.playerIDs.IndexOf( player );
			if( i > -1 )
				return this.playersColors[i];
			return null;
		}
		
		public Multitype<DBDef.God, string> GetGod( int playerID )
		{
			if( gods == null )
			{
				gods = new Dictionary<int, Multitype<DBDef.God, string>>();
				if( playerIDs != null )	
				{
					// Each entry pairs the god looked up by its database name with the player's
					// name, e.g. the ID at index 1 maps to playerGods[1] and playerNames[1].
					for( int i = 0; i < playerIDs.Count; i++ )
						gods[playerIDs[i]] = new Multitype<DBDef.God, string>(Globals.GetInstanceFromDB<DBDef.God>(playerGods[i]), playerNames[i]);
				}
					
			}
			if( gods.ContainsKey( playerID ) )
				return gods[playerID];
			else
				return null;
		}
	}	
}
