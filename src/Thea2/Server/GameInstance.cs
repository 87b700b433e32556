/*
 * Holds the server-side state of one running game as a process-wide singleton: connected players
 * and their ID array, registries of player, enemy and abstract groups, lost characters and items,
 * used adventure events, the server fog-of-war data and recorded resource changes. Get creates the
 * instance lazily, and Clear unregisters its event listeners and drops it. Groups enter and leave
 * the registries through RegisterGroup and UnregisterGroup, sorted by abstractGroup and ownerID.
 * Those calls also maintain a cached set of enemy groups near players, which
 * EnemyGroupsNearPlayers rebuilds when it has been set to null. Player joins and leaves rebuild
 * pIDArray and broadcast the player list, resource edits are recorded and sent to all players, and
 * static helpers test spawn and settlement positions against the group registries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Thea2.Server.Save;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using UnityEngine;

namespace Thea2.Server
{
	public class GameInstance
	{
		public enum Owner
		{
			Players,
			Neutral,
			Factions
		}

		/// <summary>
		/// Assigned by the constructor, so constructing any GameInstance replaces the current
		/// singleton.
		/// </summary>
		public static GameInstance instance;

		/// <summary>
		/// Hex distance within which a non-quest enemy group counts as near a player group; the
		/// test uses &lt;=, so a group exactly 20 hexes away is included.
		/// </summary>
		private static int NEAR_PLAYERS_AREA = 20;

		public List<SPlayer> players = new List<SPlayer>();

		/// <summary>
		/// Created with no owner and switched to base-only mode in the constructor.
		/// </summary>
		public Attributes sharedAttributes;

		public AdventureHistory adventreHistory = new AdventureHistory();

		private List<Group> abstractGroups = new List<Group>();

		private List<Group> playerGroups = new List<Group>();

		private List<Group> enemyGroups = new List<Group>();

		/// <summary>
		/// Each entry pairs a list key with a lost character; several entries may share a key, and
		/// MakeCharacterFound returns the first match.
		/// </summary>
		public List<Multitype<string, EntityReference<Character>>> lostCharacters = new List<Multitype<string, EntityReference<Character>>>();

		/// <summary>
		/// Each entry pairs a list key with a stack; MakeEntityLost merges stackable-equal items
		/// under the same key into one entry.
		/// </summary>
		public List<Multitype<string, CountEntityBase>> lostItems = new List<Multitype<string, CountEntityBase>>();

		/// <summary>
		/// Buckets of used events keyed by the turn index plus 10 at registration time; an event in
		/// any bucket is filtered out until ClearFilteredEvents removes that bucket.
		/// </summary>
		public Dictionary<int, List<AdvEvent>> usedEvents = new Dictionary<int, List<AdvEvent>>();

		private List<TradeCoopMaster> playerTrades = new List<TradeCoopMaster>();

		/// <summary>
		/// Player IDs in the same order as players, rebuilt on every add and remove; set to null
		/// when a removal leaves no players.
		/// </summary>
		public int[] pIDArray;

		/// <summary>
		/// Cache for EnemyGroupsNearPlayers; null marks it as stale, so the next call rebuilds it.
		/// </summary>
		private HashSet<Group> enemyGroupsNearPlayers;

		/// <summary>
		/// Created lazily by GetCurentClientFoW or supplied by SetCurentClientFoW.
		/// </summary>
		private ClientFoW serverVisibilityData;

		public int gameUniqueID;

		public int gameVersionID;

		public GameData gameData;

		public int turnsTillNextEvent;

		/// <summary>
		/// Entries of (position, +1 for an added resource or -1 for a removed one, resource),
		/// appended in call order by AddResource and RemoveResource.
		/// </summary>
		public List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>> resourceChangeMap = new List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>>();
		public ResearchArtifactsManager researchArtifactsManager = new ResearchArtifactsManager();

		public GameInstance()
		{
			GameInstance.instance = this;
			this.sharedAttributes = new Attributes(null);
			this.sharedAttributes.baseOnlyMode = true;
		}

		/// <summary>
		/// Unregisters listeners linked to the current instance before dropping it, so the event
		/// system keeps no callbacks into a discarded game.
		/// </summary>
		public static void Clear()
		{
			if (GameInstance.instance != null)
			{
				MHEventSystem.UnRegisterListenersLinkedToObject(GameInstance.instance);
			}
			GameInstance.instance = null;
		}

		/// <summary>
		/// On first creation, stamps gameUniqueID from the current time in seconds and
		/// gameVersionID from the database version. gameData is ensured on every call, which also
		/// covers an instance built directly through the constructor.
		/// </summary>
		public static GameInstance Get()
		{
			if (GameInstance.instance == null)
			{
				GameInstance.instance = new GameInstance();
				GameInstance.instance.gameUniqueID = GameplayUtils.TimeToSeconds(DateTime.Now);
				GameInstance.instance.gameVersionID = DBVersionControl.GetGameVersionID();
			}
			if (GameInstance.instance.gameData == null)
			{
				GameInstance.instance.gameData = new GameData();
			}
			return GameInstance.instance;
		}

		/// <summary>
		/// Recreates the manager if the field has been set to null, so callers always receive an
		/// instance.
		/// </summary>
		public ResearchArtifactsManager GetResearchArtifacts()
		{
			if (researchArtifactsManager == null)
				researchArtifactsManager = new ResearchArtifactsManager();
			return researchArtifactsManager;
		}

		/// <summary>
		/// Returns the localized base name followed by the lowest number not already used by this
		/// owner's groups. For example, if the owner's groups are named "&lt;base&gt; 1" and
		/// "&lt;base&gt; 3", the result is "&lt;base&gt; 2". A negative owner gets the bare base
		/// name with no number.
		/// </summary>
		public string GetNextPlayerGroupName(int player)
		{
			if (player < 0)
			{
				return Localization.Get("DES_GROUP", true, null);
			}
			List<Group> all = this.GetPlayerGroups().FindAll((Group o) => o.ownerID == player);
			int num = 1;
			string str = Localization.Get("DES_GROUP", true, null);
			string s;
			while (true)
			{
				s = str + " " + num;
				if (all.Find((Group o) => o.groupName == s) == null)
				{
					break;
				}
				num++;
			}
			return s;
		}

		/// <summary>
		/// Scans only registered player groups, skipping groups whose character list is null; the
		/// match is an exact string comparison.
		/// </summary>
		public bool IsCharacterNameInUse(string s)
		{
			foreach (Group current in this.GetPlayerGroups())
			{
				if (current.characters != null)
				{
					foreach (EntityReference<Character> current2 in current.characters)
					{
						Character character = current2.Get();
						if (character.name == s)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same scan as IsCharacterNameInUse, but compares each character's graphic instead of its
		/// name.
		/// </summary>
		public bool IsCharacterLookInUse(string s)
		{
			foreach (Group current in this.GetPlayerGroups())
			{
				if (current.characters != null)
				{
					foreach (EntityReference<Character> current2 in current.characters)
					{
						Character character = current2.Get();
						if (character.graphic == s)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Moves a character or an item count out of its group and files it under the list key, so
		/// MakeCharacterFound or MakeItemFound can later return it. A null entity does nothing.
		/// </summary>
		public void MakeEntityLost(string list, EntityInstance e, int count = 1)
		{
			if (e == null)
			{
				return;
			}
			if (e is Character)
			{
				this.lostCharacters.Add(new Multitype<string, EntityReference<Character>>(list, e as Character));
				if (e.GetGroup() != null)
				{
					// If TakeCharacter returns nothing, the group link and super connection are
					// cleared on the entity directly, so in both cases the character ends up
					// detached.
					Character character = e.GetGroup().TakeCharacter(e, true, false);
					if (character != null)
					{
						character.group = null;
						character.ClearSuperConnection();
					}
					else
					{
						e.group = null;
						e.ClearSuperConnection();
					}
				}
			}
			else
			{
				ItemBase itemBase = e as ItemBase;
				// Crafted equipment is unequipped before it is taken from the group.
				if (itemBase is ItemCraftedEquipment)
				{
					(itemBase as ItemCraftedEquipment).UnEquip(false, false);
				}
				if (itemBase.GetGroup() != null)
				{
					// TakeItem may return a separate stack holding the taken count; e is switched
					// to that item so the lost entry holds what actually left the group.
					CountEntityBase countEntityBase = itemBase.GetGroup().TakeItem(itemBase, count);
					if (countEntityBase != null)
					{
						countEntityBase.GetItem().group = null;
						e = countEntityBase.GetItem();
					}
					else
					{
						e.group = null;
					}
					e.ClearSuperConnection();
				}
				// Merges with an existing entry under the same key that holds a stackable-equal
				// item. For example, losing 3 and then 2 of the same item under one key leaves a
				// single entry with count 5.
				Multitype<string, CountEntityBase> multitype = this.lostItems.Find((Multitype<string, CountEntityBase> o) => o.t0 == list && o.t1.GetItem().IsStackableEqual(e));
				if (multitype != null)
				{
					multitype.t1.count += count;
				}
				else
				{
					CountEntityBase countEntityBase2 = new CountEntityBase();
					// A new entry registers the item if needed and stores it with the given count.
					e.RegisterIfNeeded();
					countEntityBase2.item = e;
					countEntityBase2.count = count;
					this.lostItems.Add(new Multitype<string, CountEntityBase>(list, countEntityBase2));
				}
			}
		}

		/// <summary>
		/// Removes and returns the first lost character filed under the key, or returns null when
		/// there is none.
		/// </summary>
		public Character MakeCharacterFound(string list)
		{
			Multitype<string, EntityReference<Character>> multitype = this.lostCharacters.Find((Multitype<string, EntityReference<Character>> o) => o.t0 == list);
			if (multitype != null)
			{
				this.lostCharacters.Remove(multitype);
				return multitype.t1;
			}
			return null;
		}

		/// <summary>
		/// Removes and returns the whole first stack filed under the key, or returns null when
		/// there is none.
		/// </summary>
		public CountEntityBase MakeItemFound(string list)
		{
			Multitype<string, CountEntityBase> multitype = this.lostItems.Find((Multitype<string, CountEntityBase> o) => o.t0 == list);
			if (multitype != null)
			{
				this.lostItems.Remove(multitype);
				return multitype.t1;
			}
			return null;
		}

		public List<TradeCoopMaster> GetPlayerTrades()
		{
			return this.playerTrades;
		}

		/// <summary>
		/// Drops the near-players cache and rebuilds it at once, so the set reflects group
		/// positions at turn start; then yields once.
		/// </summary>
		public IEnumerator TurnStartCleanup()
		{
			this.enemyGroupsNearPlayers = null;
			this.EnemyGroupsNearPlayers();
			yield return null;
		}

		public SPlayer GetPlayer(PhotonPlayer player)
		{
			foreach (SPlayer current in this.players) {
				if (current.IsItPhotonPlayer (player)) {
					return current;
				}
			}
			return null;
		}

		/// <summary>
		/// An ID of -1 returns null without searching; otherwise the first player with a matching
		/// ID is returned.
		/// </summary>
		public SPlayer GetPlayer(int id)
		{
			if (id == -1)
			{
				return null;
			}
			foreach (SPlayer current in this.players)
			{
				if (current.ID == id)
				{
					return current;
				}
			}
			return null;
		}

		public List<SPlayer> GetPlayers()
		{
			return this.players;
		}

		public int[] GetPlayersIDArray()
		{
			return this.pIDArray;
		}

		/// <summary>
		/// When a save is being loaded (mode is not None), the current players take their IDs from
		/// the saved players by index. The loop runs over the saved player count: players beyond
		/// that count keep their IDs, and saved entries beyond the current player count are
		/// skipped.
		/// </summary>
		public void AddPlayer(PhotonPlayer player)
		{
			SPlayer sPlayer = new SPlayer(player);
			this.players.Add(sPlayer);
			if (SaveManager.Get().mode != SaveManager.Mode.None)
			{
				SaveBlockMeta dynamicData = Globals.GetDynamicData<SaveBlockMeta>("SaveBlockMeta");
				SaveBlock dynamicData2 = Globals.GetDynamicData<SaveBlock>("SaveBlock");
				List<SPlayer> players = GameInstance.Get().GetPlayers();
				for (int i = 0; i < dynamicData.players.Count; i ++ )
				{
					string text = dynamicData.players[i];
					SPlayer sPlayer2 = dynamicData2.players[i];
					SPlayer sPlayer3 = (players.Count > i) ? players[i] : null;
					if (sPlayer3 != null)
					{
						sPlayer3.ID = sPlayer2.ID;
					}
				}
			}
			// Keyed by the new player's ID after any save remapping, so its sent-message store
			// matches the final ID.
			ServerManager.Get().sentMessages[sPlayer.ID] = new Dictionary<string, NetworkBase>();
			// pIDArray is rebuilt from scratch so its order and length match players after the
			// add.
			this.pIDArray = new int[this.players.Count];
			int num;
			for (int i = 0; i < this.players.Count; i = num + 1)
			{
				this.pIDArray[i] = this.players[i].ID;
				num = i;
			}
			// Broadcasts the player list and the current difficulty settings to everyone,
			// including the new player.
			RootNetworkManager.ServerSelfPlayerList();
			RootNetworkManager.BroadcastPlayers();
			NOPLayerList nO = NOPLayerList.Create();
			PhotonManager.SendToAllPlayers(nO);
			PhotonManager.SendToAllPlayers(NOGameDifficultySettings.current);
		}

		/// <summary>
		/// An unknown player changes nothing in players, but pIDArray is still rebuilt; the player
		/// list is sent only when this side is master and connected.
		/// </summary>
		public void RemovePlayer(PhotonPlayer player)
		{
			SPlayer player2 = this.GetPlayer(player);
			if (player2 != null)
			{
				this.players.Remove(player2);
				if (ServerManager.Get() != null && ServerManager.Get().sentMessages != null && ServerManager.Get().sentMessages.ContainsKey(player2.ID))
				{
					ServerManager.Get().sentMessages.Remove(player2.ID);
				}
			}
			if (this.players.Count == 0)
			{
				this.pIDArray = null;
			}
			else
			{
				this.pIDArray = new int[this.players.Count];
				int num;
				for (int i = 0; i < this.players.Count; i = num + 1)
				{
					this.pIDArray[i] = this.players[i].ID;
					num = i;
				}
			}
			if (PhotonManager.IsMaster() && PhotonNetwork.connected)
			{
				NOPLayerList nO = NOPLayerList.Create();
				PhotonManager.SendToAllPlayers(nO);
			}
		}

		/// <summary>
		/// Picks a start cell for each player from the sea-border cells of the first biome's main
		/// island. The shared list is sorted in place by a different axis and direction for each
		/// player index, so starts fall on different coasts. A player named "Slave" uses the
		/// index-0 order. Indices above 4 have no case of their own and reuse whatever order the
		/// previous iteration left.
		/// </summary>
		public void InitializePlayerGroups()
		{
			Biome biome = World.worldBiomes[0];
			if (biome == null)
			{
				// These checks only log; execution continues to the next dereference.
				Debug.LogError("[ERROR]biome null");
			}
			if (biome.mainIsland == null)
			{
				Debug.LogError("[ERROR]biome mainland null");
			}
			if (biome.mainIsland.hexList == null)
			{
				Debug.LogError("[ERROR]biome mainland hex list null");
			}
			List<DataCell> list = biome.mainIsland.hexList.FindAll((DataCell o) => o.seaBorder);
			for (int i = 0; i < this.players.Count; i++)
			{
				if (this.players[i].Name == "Slave")
				{
					list.Sort((DataCell a, DataCell b) => -a.position.z.CompareTo(b.position.z));
				}
				else
				{
					switch (i)
					{
					case 0:
						list.Sort((DataCell a, DataCell b) => -a.position.z.CompareTo(b.position.z));
						break;
					case 1:
						list.Sort((DataCell a, DataCell b) => -a.position.x.CompareTo(b.position.x));
						break;
					case 2:
						list.Sort((DataCell a, DataCell b) => -a.position.y.CompareTo(b.position.y));
						break;
					case 3:
						list.Sort((DataCell a, DataCell b) => a.position.z.CompareTo(b.position.z));
						break;
					case 4:
						list.Sort((DataCell a, DataCell b) => a.position.x.CompareTo(b.position.x));
						break;
					}
				}
				// Takes the first non-mountain cell in the current order; if every candidate is a
				// mountain, the first cell is used instead.
				DataCell dataCell = list.Find((DataCell o) => !o.dataCellTerrainInfo.mountain);
				if (dataCell == null)
				{
					dataCell = list[0];
				}
				this.InitializePlayerAt(dataCell, this.players[i]);
			}
		}

		/// <summary>
		/// Builds and registers the starting group at the cell. Perks add subraces and item cargo
		/// first, then the chosen character is customised, perk start scripts run, start flags are
		/// set and the group's strength ranks are computed.
		/// </summary>
		private void InitializePlayerAt(DataCell dc, SPlayer player)
		{
			Group group = null;
			group = new Group();
			group.ownerID = player.ID;
			group.position = dc.position;
			group.Register();
			if (player.playerGodSettings.selectedPerks != null)
			{
				foreach (DBReference<DBDef.Trait> current in player.playerGodSettings.selectedPerks)
				{
					if (current != null && current.Get() != null)
					{
						if (current.Get().addSubrace != null)
						{
							foreach (DBDef.Subrace current2 in current.Get().addSubrace)
							{
								Character.Instantiate(group, current2, 1, true);
							}
						}
						if (current.Get().addItemCargo != null)
						{
							foreach (DBDef.ItemCargo current3 in current.Get().addItemCargo)
							{
								List<CountEntityBase> list = ItemBase.InstantaiteFrom(current3, group, 1f);
							}
						}
					}
				}
			}
			// The chosen character is the first group member whose subrace name equals
			// chosenSubrace; it must exist, because the next line dereferences the result.
			EntityReference<Character> entityReference = group.characters.Find((EntityReference<Character> o) => o.Get().subrace.dbName == player.playerGodSettings.chosenSubrace);
			Character character = entityReference.Get();
			global::DBDef.Tag tag = DBDef.TAG.GENDER_MALE;
			global::DBDef.Tag tag2 = DBDef.TAG.GENDER_FEMALE;
			global::DBDef.Tag tag3 = DBDef.TAG.GENDER_OTHER;
			// The "other" choice leaves the gender tags unchanged. Male or female sets the chosen
			// tag to 1 and the other tag to 0, but only when the character does not already carry
			// the chosen tag. Any value other than "other" or male is treated as female.
			if (player.playerGodSettings.chosenSex == tag3.dbName)
			{
			}
			else if (player.playerGodSettings.chosenSex == tag.dbName)
			{
				if (!character.attributes.Contains(tag, FInt.ONE))
				{
					character.attributes.SetBaseTo(tag2, FInt.ZERO, true, false);
					character.attributes.SetBaseTo(tag, FInt.ONE, true, false);
				}
			}
			else if (!character.attributes.Contains(tag2, FInt.ONE))
			{
				character.attributes.SetBaseTo(tag, FInt.ZERO, true, false);
				character.attributes.SetBaseTo(tag2, FInt.ONE, true, false);
			}
			if (!string.IsNullOrEmpty(player.playerGodSettings.chosenName))
			{
				character.name = player.playerGodSettings.chosenName;
			}
			character.graphic = player.playerGodSettings.chosenImage;
			character.UpdateModel();
			// Marks this character with the CHOSEN tag.
			character.attributes.SetBaseTo(DBDef.TAG.CHOSEN, FInt.ONE, true, false);
			if (character.subrace.Get() == (DBDef.Subrace)DBDef.SUBRACE.RAT)
			{
				player.ratStart = true;
			}
			group.position = dc.position;
			group.EnsureAttributes();
			// The position is applied through SetPosition after EnsureAttributes, following the
			// direct field assignment.
			group.SetPosition(dc.position);
			// Each perk's game-start script is called with the player as its argument, after the
			// group is fully built.
			if (player.playerGodSettings.selectedPerks != null)
			{
				foreach (DBReference<DBDef.Trait> current4 in player.playerGodSettings.selectedPerks)
				{
					if (current4 != null && current4.Get() != null)
					{
						global::DBDef.Script traitGameStartScript = current4.Get().traitGameStartScript;
						if (traitGameStartScript != null)
						{
							Globals.CallFunction(traitGameStartScript, new object[]
							{
								player
							});
						}
					}
				}
			}
			// Remains true only if every starting character is human and has HUM_CHILD_GROW_UP; a
			// single other member clears it.
			player.kinderGardenStart = true;
			if (group.characters != null)
			{
				foreach (EntityReference<Character> current5 in group.characters)
				{
					current5.Get().startingItem = true;
					if (current5.Get().subrace.Get().race != (DBDef.Race)DBDef.RACE.HUMAN || !current5.Get().HaveSkill(DBDef.SKILL.HUM_CHILD_GROW_UP))
					{
						player.kinderGardenStart = false;
					}
				}
			}
			if (group.items != null)
			{
				foreach (CountEntityBase current6 in group.items)
				{
					current6.GetItem().startingItem = true;
				}
			}
			// Physical, mental and spirit ranks are computed from the final character list and
			// logged.
			group.pRank = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypePhysical, group.characters);
			group.mRank = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeMental, group.characters);
			group.sRank = GameplayUtils.GetGroupStrength(DBDef.EChallengeType.TypeSpirit, group.characters);
			Debug.Log(string.Concat(new object[]
			{
				"PlayerStarting group Power: ",
				group.groupName,
				" P:",
				group.pRank.ToInt(),
				", M:",
				group.mRank.ToInt(),
				", S:",
				group.sRank.ToInt()
			}));
			// Counted after the start scripts have run.
			player.initialCharacterCount = group.characters.Count;
		}

		public List<Group> GetPlayerGroups()
		{
			return this.playerGroups;
		}

		public List<Group> GetValidPlayerGroups()
		{
			// Keeps non-abstract groups that have at least one character.
			return this.playerGroups.FindAll((Group o) => !o.abstractGroup && o.characters != null && o.characters.Count > 0);
		}

		public List<Group> GetEnemyGroups()
		{
			return this.enemyGroups;
		}

		/// <summary>
		/// This getter and the three that follow return new lists filtered by the settlement flag,
		/// so changes to the returned list do not affect the registries.
		/// </summary>
		public List<Group> GetPlayerExpeditions()
		{
			return this.playerGroups.FindAll((Group o) => !o.settlement);
		}

		public List<Group> GetPlayerSettlements()
		{
			return this.playerGroups.FindAll((Group o) => o.settlement);
		}

		public List<Group> GetEnemyExpeditions()
		{
			return this.enemyGroups.FindAll((Group o) => !o.settlement);
		}

		public List<Group> GetEnemySettlements()
		{
			return this.enemyGroups.FindAll((Group o) => o.settlement);
		}

		/// <summary>
		/// Abstract groups go to their own list and leave the near-players cache untouched. Others
		/// go to the player list when ownerID is above 0 and to the enemy list otherwise (0 or
		/// negative), and the cache is invalidated.
		/// </summary>
		public void RegisterGroup(Group gb)
		{
			if (gb.abstractGroup)
			{
				this.abstractGroups.Add(gb);
			}
			else
			{
				if (gb.ownerID > 0)
				{
					this.playerGroups.Add(gb);
				}
				else
				{
					this.enemyGroups.Add(gb);
				}
				this.enemyGroupsNearPlayers = null;
			}
		}

		/// <summary>
		/// Removes the group from the cache directly rather than invalidating it. The list searched
		/// depends on abstractGroup and ownerID at call time, so a group whose owner changed after
		/// registration is looked for in the other list and the miss is logged.
		/// </summary>
		public void UnregisterGroup(Group gb)
		{
			if (this.enemyGroupsNearPlayers != null && this.enemyGroupsNearPlayers.Contains(gb))
			{
				this.enemyGroupsNearPlayers.Remove(gb);
			}
			if (gb.abstractGroup)
			{
				if (this.abstractGroups.Contains(gb))
				{
					this.abstractGroups.Remove(gb);
				}
				else
				{
					Debug.LogError("[ERROR]Removal of not registered abstract group! " + gb.ID);
				}
			}
			else if (gb.ownerID > 0)
			{
				if (this.playerGroups.Contains(gb))
				{
					this.playerGroups.Remove(gb);
				}
				else
				{
					Debug.LogError("[ERROR]Removal of not registered player group! " + gb.ID);
				}
			}
			else if (this.enemyGroups.Contains(gb))
			{
				this.enemyGroups.Remove(gb);
			}
			else
			{
				Debug.LogWarning("[WARNING]Removal of not registered enemy group! " + gb.ID);
			}
		}

		/// <summary>
		/// Adjusts the cache for one group; each EnemyGroupsNearPlayers call here first rebuilds
		/// the cache if it is stale. Unlike the full rebuild, the distance test uses only valid
		/// player groups, and repeated adds are harmless because the cache is a set.
		/// </summary>
		private void UpdateGroupNearPlayersStatus(Group gb)
		{
			if (gb.abstractGroup)
			{
				if (this.EnemyGroupsNearPlayers().Contains(gb))
				{
					this.EnemyGroupsNearPlayers().Remove(gb);
					Debug.LogError("[ERROR]Abstract group was marked as enemy near player!");
				}
			}
			else if (gb.ownerID > 0)
			{
				if (this.EnemyGroupsNearPlayers().Contains(gb))
				{
					this.EnemyGroupsNearPlayers().Remove(gb);
					Debug.LogError("[ERROR]Player group was marked as enemy near player!");
				}
			}
			else if (gb.quest)
			{
				this.EnemyGroupsNearPlayers().Add(gb);
			}
			else
			{
				List<Group> validPlayerGroups = this.GetValidPlayerGroups();
				foreach (Group current in validPlayerGroups)
				{
					if (HexCoordinates.HexDistance(gb.position, current.position) <= GameInstance.NEAR_PLAYERS_AREA)
					{
						this.EnemyGroupsNearPlayers().Add(gb);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilt only when null. It includes every non-abstract quest group from the enemy list,
		/// plus any other non-abstract enemy group within NEAR_PLAYERS_AREA hexes of any player
		/// group. For example, an enemy at distance 20 is included and one at distance 21 is not.
		/// </summary>
		public HashSet<Group> EnemyGroupsNearPlayers()
		{
			if (this.enemyGroupsNearPlayers == null)
			{
				this.enemyGroupsNearPlayers = new HashSet<Group>();
				foreach (Group current in this.GetEnemyGroups())
				{
					if (!current.abstractGroup)
					{
						if (current.quest)
						{
							this.enemyGroupsNearPlayers.Add(current);
						}
						else
						{
							List<Group> playerGroups = this.GetPlayerGroups();
							foreach (Group current2 in playerGroups)
							{
								if (HexCoordinates.HexDistance(current.position, current2.position) <= GameInstance.NEAR_PLAYERS_AREA)
								{
									this.enemyGroupsNearPlayers.Add(current);
								}
							}
						}
					}
				}
			}
			return this.enemyGroupsNearPlayers;
		}

		/// <summary>
		/// All player groups are listed first, then every cached near-player enemy group, each
		/// reduced to its minimum map data.
		/// </summary>
		public List<ClientGroup> GetVisibleGroups()
		{
			List<ClientGroup> list = new List<ClientGroup>();
			foreach (Group gb in this.GetPlayerGroups())
			{
				list.Add(ClientGroup.MinimumForMap(gb));
			}
			HashSet<Group> hashSet = this.EnemyGroupsNearPlayers();
			foreach (Group gb2 in hashSet)
			{
				list.Add(ClientGroup.MinimumForMap(gb2));
			}
			return list;
		}

		/// <summary>
		/// With checkVisibility, a position within max(1, viewRadius) hexes of any player group is
		/// rejected, so a view radius of 0 still blocks adjacent hexes. An enemy settlement on the
		/// same hex then rejects the position when f is null, or when f has a settlement list that
		/// does not contain that settlement.
		/// </summary>
		public static bool ValidForGroupSpawn(Faction f, Vector3i pos, bool checkVisibility = true)
		{
			if (checkVisibility)
			{
				Group group = GameInstance.Get().GetPlayerGroups().Find((Group o) => o.position == pos || HexCoordinates.HexDistance(pos, o.position) <= Mathf.Max(1, o.viewRadius.ToInt()));
				if (group != null)
				{
					return false;
				}
			}
			List<Group> enemyGroups = GameInstance.Get().GetEnemyGroups();
			foreach (Group current in enemyGroups)
			{
				if (current.settlement)
				{
					if (current.position == pos)
					{
						if (f == null)
						{
							return false;
						}
						if (f.settlements != null && !f.settlements.Contains(current))
						{
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Applies the same player-visibility test unconditionally, and any enemy settlement on the
		/// hex rejects the position.
		/// </summary>
		public static bool ValidForSettlementSpawn(Vector3i pos)
		{
			Group group = GameInstance.Get().GetPlayerGroups().Find((Group o) => o.position == pos || HexCoordinates.HexDistance(pos, o.position) <= Mathf.Max(1, o.viewRadius.ToInt()));
			if (group != null)
			{
				return false;
			}
			List<Group> enemyGroups = GameInstance.Get().GetEnemyGroups();
			foreach (Group current in enemyGroups)
			{
				if (current.settlement)
				{
					if (current.position == pos)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Requires a non-mountain land hex with no settlement of either side. A player owner
		/// (above 0) is also blocked by an enemy expedition on the hex; an owner of 0 or below is
		/// blocked by a player expedition.
		/// </summary>
		public static bool ValidForSettlement(Vector3i pos, int owner)
		{
			DataCell dataCell = World.GetIfLand(pos);
			if (dataCell == null || dataCell.dataCellTerrainInfo.mountain)
			{
				return false;
			}
			GameInstance gameInstance = GameInstance.Get();
			return gameInstance.GetPlayerSettlements().Find((Group o) => o.position == pos) == null && gameInstance.GetEnemySettlements().Find((Group o) => o.position == pos) == null && (owner <= 0 || gameInstance.GetEnemyExpeditions().Find((Group o) => o.position == pos) == null) && (owner > 0 || gameInstance.GetPlayerExpeditions().Find((Group o) => o.position == pos) == null);
		}

		/// <summary>
		/// Tries pos first, then each ring from minRadius to maxRadius. Each ring is scanned from a
		/// random start, wrapping around: with 6 cells and start 4, the order is 4, 5, 0, 1, 2, 3.
		/// If nothing is valid, the error is logged and pos is returned.
		/// </summary>
		public static Vector3i FindValidForSettlementNear(Vector3i pos, int owner, int minRadius = 0, int maxRadius = 20)
		{
			if (GameInstance.ValidForSettlement(pos, owner))
			{
				return pos;
			}
			for (int i = minRadius; i <= maxRadius; i++)
			{
				List<Vector3i> range = HexNeighbors.GetRange(pos, i, i);
				int start = UnityEngine.Random.Range(0, range.Count);
				for (int j = 0; j < range.Count; j++)
				{
					int index = (j + start) % range.Count;
					if (GameInstance.ValidForSettlement(range[index], owner))
					{
						return range[index];
					}
				}
			}
			Debug.LogError("[ERROR]Invalid settlement position! at pos " + pos + " " + World.IsLand(pos));
			return pos;
		}

		/// <summary>
		/// Sends the result of Clone2 on the server fog data to all players; serverVisibilityData
		/// must already be set, since it is dereferenced here.
		/// </summary>
		public void SendFakeFoW()
		{
			PhotonManager.SendToAllPlayers(new NOVisibilityArea
			{
				ClientFoW = this.serverVisibilityData.Clone2<ClientFoW>()
			});
		}

		public ClientFoW GetCurentClientFoW()
		{
			if (this.serverVisibilityData == null)
			{
				this.serverVisibilityData = new ClientFoW();
				this.serverVisibilityData.InitializeOnServer();
			}
			return this.serverVisibilityData;
		}

		/// <summary>
		/// An existing value is logged as an error but still replaced; the new data is marked
		/// dirty.
		/// </summary>
		public void SetCurentClientFoW(ClientFoW fow)
		{
			if (this.serverVisibilityData != null)
			{
				Debug.LogError("serverVisibilityData already defined!");
			}
			this.serverVisibilityData = fow;
			this.serverVisibilityData.dirty = true;
		}

		/// <summary>
		/// Counts the cells in the worldDataX by worldDataY grid for which GetValueAt returns true.
		/// </summary>
		public int GetCurentDiscoveredArea()
		{
			ClientFoW curentClientFoW = this.GetCurentClientFoW();
			int num = 0;
			for (int i = 0; i < curentClientFoW.worldDataX; i++)
			{
				for (int j = 0; j < curentClientFoW.worldDataY; j++)
				{
					if (curentClientFoW.GetValueAt(i, j))
					{
						num++;
					}
				}
			}
			return num;
		}

		public static IEnumerable<AdvEvent> GetFilteredEvents(AdventureLibrary.EventType type)
		{
			List<AdvEvent> sources = AdventureLibrary.listOfEvents[type];
			return GameInstance.FilterEvents(sources, type);
		}

		/// <summary>
		/// Chains one Except per bucket. Except yields distinct elements, so duplicate events in
		/// sources appear only once, and the sequence is evaluated only when enumerated.
		/// </summary>
		public static IEnumerable<AdvEvent> FilterEvents(List<AdvEvent> sources, AdventureLibrary.EventType type)
		{
			IEnumerable<AdvEvent> enumerable = sources;
			if (GameInstance.Get().usedEvents != null)
			{
				foreach (KeyValuePair<int, List<AdvEvent>> current in GameInstance.Get().usedEvents)
				{
					enumerable = enumerable.Except(current.Value);
				}
			}
			return enumerable;
		}

		/// <summary>
		/// True when the event appears in any bucket of usedEvents.
		/// </summary>
		public static bool IsFilteredEvent(AdvEvent ev, AdventureLibrary.EventType type)
		{
			if (GameInstance.Get().usedEvents != null)
			{
				foreach (KeyValuePair<int, List<AdvEvent>> current in GameInstance.Get().usedEvents)
				{
					if (current.Value.Contains(ev))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Removes a whole bucket. Because RegisterFilteredEvent keys by turn index plus 10, an
		/// event registered on turn 5 sits under key 15 and is released by clearing index 15.
		/// </summary>
		public static void ClearFilteredEvents(int index)
		{
			if (GameInstance.Get().usedEvents != null && GameInstance.Get().usedEvents.ContainsKey(index))
			{
				GameInstance.Get().usedEvents.Remove(index);
			}
		}

		public static void RegisterFilteredEvent(AdvEvent e)
		{
			int index = ServerManager.GetTurnManager().tunrIndex + 10;
			if (GameInstance.Get().usedEvents == null)
			{
				GameInstance.Get().usedEvents = new Dictionary<int, List<AdvEvent>>();
			}
			if (!GameInstance.Get().usedEvents.ContainsKey(index))
			{
				GameInstance.Get().usedEvents[index] = new List<AdvEvent>();
			}
			GameInstance.Get().usedEvents[index].Add(e);
		}

		/// <summary>
		/// Replaces the stored change map with the given list and broadcasts the whole list with
		/// sanitize set; a null argument is ignored.
		/// </summary>
		public void RegenerateResourceChanges(List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>> resourceChangeMap)
		{
			if (resourceChangeMap != null)
			{
				this.resourceChangeMap = resourceChangeMap;
				PhotonManager.SendToAllPlayers(new NOResourceMapUpdate
				{
					resourceChangeList = resourceChangeMap,
					sanitize = true
				});
			}
		}

		/// <summary>
		/// On an occupied hex without overrideIfNeeded, the same resource is silently ignored and a
		/// different one is logged and ignored. Otherwise a +1 entry is recorded when recordChange
		/// is set, and a single-entry update is sent to all players. Null resources and hexes
		/// outside the world are logged and ignored.
		/// </summary>
		public void AddResource(Vector3i pos, DBDef.Resource r, bool recordChange = true, bool overrideIfNeeded = false, bool sanitize = true)
		{
			if (r == null)
			{
				Debug.LogError("Adding NULL resource to the world at position " + pos);
				return;
			}
			DataCell hex = World.GetHex(pos);
			if (hex != null)
			{
				if (!overrideIfNeeded && hex.resource != null)
				{
					if (hex.resource != r)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Overwriting resource! Position: ",
							pos,
							" from: ",
							hex.resource,
							" to ",
							r,
							", change ignored! Try to remove resource first"
						}));
					}
				}
				else
				{
					if (recordChange)
					{
						this.resourceChangeMap.Add(new Multitype<Vector3i, int, DBReference<DBDef.Resource>>
						{
							t0 = pos,
							t1 = 1,
							t2 = r
						});
					}
					NOResourceMapUpdate nOResourceMapUpdate = new NOResourceMapUpdate();
					nOResourceMapUpdate.resourceChangeList = new List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>>();
					nOResourceMapUpdate.resourceChangeList.Add(new Multitype<Vector3i, int, DBReference<DBDef.Resource>>
					{
						t0 = pos,
						t1 = 1,
						t2 = r
					});
					nOResourceMapUpdate.sanitize = sanitize;
					PhotonManager.SendToAllPlayers(nOResourceMapUpdate);
				}
			}
			else
			{
				Debug.LogError(string.Concat(new object[]
				{
					"Adding resource outside of managed world block! Position: ",
					pos,
					" for ",
					r,
					", change ignored!"
				}));
			}
		}

		/// <summary>
		/// r must be the resource currently on the hex. Leaving it at its default of null logs a
		/// failure whenever the hex holds a resource. On a match, a -1 entry is recorded when
		/// recordChange is set and a single-entry update is broadcast; empty or unmanaged hexes are
		/// logged and ignored.
		/// </summary>
		public void RemoveResource(Vector3i pos, DBDef.Resource r = null, bool recordChange = true, bool sanitize = true)
		{
			DataCell hex = World.GetHex(pos);
			if (hex != null)
			{
				if (hex.resource != null)
				{
					if (r != hex.resource)
					{
						Debug.LogError(string.Concat(new object[]
						{
							"Resource removal failed! Position: ",
							pos,
							" found: ",
							hex.resource,
							" expected ",
							r,
							", change ignored!"
						}));
					}
					else
					{
						if (recordChange)
						{
							this.resourceChangeMap.Add(new Multitype<Vector3i, int, DBReference<DBDef.Resource>>
							{
								t0 = pos,
								t1 = -1,
								t2 = r
							});
						}
						NOResourceMapUpdate nOResourceMapUpdate = new NOResourceMapUpdate();
						nOResourceMapUpdate.resourceChangeList = new List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>>();
						nOResourceMapUpdate.resourceChangeList.Add(new Multitype<Vector3i, int, DBReference<DBDef.Resource>>
						{
							t0 = pos,
							t1 = -1,
							t2 = r
						});
						nOResourceMapUpdate.sanitize = sanitize;
						PhotonManager.SendToAllPlayers(nOResourceMapUpdate);
					}
				}
				else
				{
					Debug.LogError(string.Concat(new object[]
					{
						"Resource removal failed! Position: ",
						pos,
						" found: NONE expected ",
						r,
						", change ignored!"
					}));
				}
			}
			else
			{
				Debug.LogError(string.Concat(new object[]
				{
					"Resource removal outside of managed world block! Position: ",
					pos,
					" for ",
					r,
					", change ignored!"
				}));
			}
		}
	}
}
