/*
 * Holds one player's server-side state: identity, colour, chosen god, attributes and what is
 * unlocked for crafting, research and skills, serialized with protobuf by member number. A player
 * is built from its network connection and given starting unlocks by InitializeNew. CopyTo copies
 * its game progress onto another instance. UpdatePhotonPlayer can swap the connection later while
 * the player ID set at construction stays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Thea2.Common;
using ProtoBuf;
using DBDef;
using UnityEngine;

namespace Thea2.Server
{
	[ProtoContract]
	public class SPlayer 
	{
		public bool lobbyReady = false;

		PhotonPlayer player = null;
		[ProtoMember(1)]
		public int ID { get { return playerID; } set { playerID = value; } }
		[ProtoMember(2)]
		public int SerializedColor { get { return  ColorUtils.ColorToInt(color); } set {color =  ColorUtils.IntToColor(value); } }

		public Color color;

		public bool host = false;

		private int deserializedID;
		private int networkID;
		private int playerID;
		private string name;


		[ProtoMember(3)]
		public int NetowrkID { get { return networkID; } set { networkID = value; } }
		[ProtoMember(4)]
		public string Name { get { return name; } set { name = value; } }


		public NOCSGameContentHash contentHash;

		[ProtoMember(10)]
		public DBReference<God> chosenGod;

		[ProtoMember(11)]
		public Attributes attributes;


		[ProtoMember(12)]
		public List<CraftingRecipe> unlockedRecipes;

		[ProtoMember(20)]
		public List<string> unlockedTechs;

		[ProtoMember(21)]
		public List<string> unlockedResources;


		[ProtoMember(22)]
		public List<int> unlockedSkills;

		[ProtoMember(23)]
		public List<CraftingTask> favoriteRecipes;

		[ProtoMember(30)]
		public int unlockPoints;
		
		[ProtoMember(31)]
		public int totalUnlockedPoints;

		[ProtoMember(32)]
		public FInt researchProgress;

		[ProtoMember(33)]
		public NOCSChosenGodPerks playerGodSettings;


		[ProtoMember(34)]
		public int initialCharacterCount;

		[ProtoMember(35)]
		public bool kinderGardenStart;

		[ProtoMember(36)]
		public bool ratStart;

		[ProtoMember(37)]
		public bool hadVillage;

		[ProtoMember(38)]
		public int seaMovementTotal;

		[ProtoMember(39)]
		public int craftedEquipmentCount;

		public SPlayer() : base()
		{

		}

		public SPlayer(PhotonPlayer player) : base()
		{
			this.player = player;
			this.NetowrkID = player.ID;
			this.ID = player.ID;
			this.Name = player.NickName;
			this.host = player.IsMasterClient;

			// Player colours come from database entries keyed by connection ID; with no entry, a
			// random opaque colour is used.
			DBDef.XmlColor xmlColor = Globals.GetInstanceFromDB<DBDef.XmlColor>("XML_COLOR-PLAYER_COLOR_" + player.ID);
			if (xmlColor != null)
			{
				color = ColorUtils.GetColor(xmlColor);
			}
			else
			{
				color = new Color(UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f), UnityEngine.Random.Range(0.0f, 1.0f), 1.0f);
			}

			this.attributes = new Attributes();
		}

		/// <summary>
		/// Copies game progress only; identity, connection, host flag and members 35 to 39 are left
		/// as they are on the target. Lists and nested objects are deep cloned with protobuf, so
		/// the two players share no mutable collections.
		/// </summary>
		public void CopyTo( SPlayer sp)
		{
			sp.color = this.color;
			sp.chosenGod = this.chosenGod != null ? (DBReference<God>)this.chosenGod.Get() : null;
			sp.attributes = ProtoBuf.Serializer.DeepClone(this.attributes);
			sp.unlockedRecipes = ProtoBuf.Serializer.DeepClone(this.unlockedRecipes);
			sp.unlockedTechs = ProtoBuf.Serializer.DeepClone(this.unlockedTechs);
			sp.unlockedResources = ProtoBuf.Serializer.DeepClone(this.unlockedResources);
			sp.unlockedSkills = ProtoBuf.Serializer.DeepClone(this.unlockedSkills);
			sp.favoriteRecipes = ProtoBuf.Serializer.DeepClone(this.favoriteRecipes);
			sp.playerGodSettings = ProtoBuf.Serializer.DeepClone(this.playerGodSettings);
			sp.unlockPoints = this.unlockPoints;
			sp.totalUnlockedPoints = this.totalUnlockedPoints;
			sp.researchProgress = this.researchProgress;
			sp.initialCharacterCount = this.initialCharacterCount;
		}

		public bool IsItPhotonPlayer(PhotonPlayer p)
		{
			if (player == p) { return true; }

			return false;
		}

		public PhotonPlayer GetPhotonPlayer()
		{
			return player;
		}

		public void UpdatePhotonPlayer(PhotonPlayer p)
		{
			player = p;
			// ID is not changed here, so lookups by player ID still find this player after the
			// connection is replaced.
			this.NetowrkID = p.ID;
		}



		/// <summary>
		/// Both counters grow by the same amount; nothing in this class lowers totalUnlockedPoints.
		/// </summary>
		public void AddAdvancementPoints(int count)
		{
			unlockPoints += count;
			totalUnlockedPoints += count;
		}

		/// <summary>
		/// Replaces the tech, resource and recipe lists with starting unlocks from the database; a
		/// research or upgrade cost of 0 or -1 counts as available from the start. unlockedSkills
		/// and favoriteRecipes are not set here.
		/// </summary>
		public void InitializeNew()
		{
			unlockedTechs = new List<string>();

			unlockedResources = new List<string>();

			unlockedRecipes = new List<CraftingRecipe>();


			var resources = Globals.GetTypeFromDB<DBDef.Resource>();
			foreach (DBDef.Resource res in resources)
			{
				if (res.researchCost == 0 || res.researchCost == -1)
				{
					unlockedResources.Add(res.dbName);
				}
			}

			// Resource recipes check the resource list filled above, so this loop must run after
			// it; a recipe whose resource needs research stays locked.
			var resourceRecipes = Globals.GetTypeFromDB<DBDef.ResourceRecipe>();
			foreach (DBDef.ResourceRecipe resRecipe in resourceRecipes)
			{
				if (resRecipe.resourceName != null)
				{
					if (unlockedResources.Contains(resRecipe.resourceName.dbName) == true)
					{
						var ny = CraftingRecipe.FactoryFullFrom(resRecipe);
						unlockedRecipes.Add(ny);
					}
				}
			}

			var itemRecipes = Globals.GetTypeFromDB<DBDef.ItemRecipe>();
			foreach (DBDef.ItemRecipe recipe in itemRecipes)
			{
				if (recipe.recipeBase.researchCost == 0 || recipe.recipeBase.researchCost == -1)
				{
					var ny = CraftingRecipe.FactoryFullFrom(recipe);
					// Cooking item recipes are flagged as resource recipes even though they come
					// from the item recipe table.
					if (recipe.dbName.StartsWith("ITEM_REC-COOKING") == true)
					{
						ny.isResourceRecipe = true;
					}
					unlockedRecipes.Add(ny);
				}
			}

			var buildingRecipes = Globals.GetTypeFromDB<DBDef.BuildingRecipe>();
			foreach (DBDef.BuildingRecipe recipe in buildingRecipes)
			{
				if (recipe.recipeBase.researchCost == 0 || recipe.recipeBase.researchCost == -1)
				{
					var ny = CraftingRecipe.FactoryFullFrom(recipe);
					unlockedRecipes.Add(ny);

				}
			}

			var ritualRecipes = Globals.GetTypeFromDB<DBDef.RitualRecipe>();
			foreach (DBDef.RitualRecipe recipe in ritualRecipes)
			{
				if (recipe.recipeBase.researchCost == 0 || recipe.recipeBase.researchCost == -1)
				{
					var ny = CraftingRecipe.FactoryFullFrom(recipe);
					unlockedRecipes.Add(ny);
				}
			}

			var itemTechs = Globals.GetTypeFromDB<DBDef.ItemTech>();
			foreach (DBDef.ItemTech tech in itemTechs)
			{
				if (tech.upgradeCost == 0 || tech.upgradeCost == -1)
				{
					unlockedTechs.Add(tech.dbName);
				}
			}

			var buildingTechs = Globals.GetTypeFromDB<DBDef.BuildingTech>();
			foreach (DBDef.BuildingTech tech in buildingTechs)
			{
				if (tech.upgradeCost == 0 || tech.upgradeCost == -1)
				{
					unlockedTechs.Add(tech.dbName);
				}
			}

			// Every new player starts with one advancement point.
			AddAdvancementPoints(1);

		}

		public void SanitizeAllGroups()
		{
			var groups= GameInstance.Get().GetValidPlayerGroups();
			
			foreach (Group g in groups)
			{
				// Ownership is matched on the connection's ID, so a connection must be set before
				// this runs.
				if (g.ownerID == this.player.ID)
				{
					g.Sanitize(true, true, false);
				}
			}
		}
	}
}
