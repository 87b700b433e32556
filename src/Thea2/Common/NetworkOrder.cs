/*
 * Defines the network order payloads that travel inside the NONetworkOrder wrapper, together with
 * the base class whose ProtoInclude list lets protobuf-net rebuild the right subclass from a
 * single wrapper field. Sending code fills an order, and for some types calls an Initialize method
 * that reads live server state from GameInstance, World and the turn manager. The receiving side
 * calls Activate with the wrapper. The base Activate raises an event through MHEventSystem, and
 * subclasses add local effects before or after that call, such as updating map cells, marking
 * client group data obsolete, unlocking an achievement or opening the end game popup. Score and
 * progress values are computed once at Initialize and carried as plain integers, so the receiver
 * only reads them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using Thea2.Client;
using Thea2.General;

namespace Thea2.Common
{
	// Each ProtoInclude pairs a subtype with a field number that is written on the wire to pick
	// the concrete class. Every number must stay unique and unchanged for a given type, or data
	// from the other side will deserialize as the wrong order or fail.
	[ProtoBuf.ProtoContract, ProtoBuf.ProtoInclude(500, typeof(NOVisibleMapGroups))]
	[ProtoBuf.ProtoInclude(501, typeof(NOMove))]
	[ProtoBuf.ProtoInclude(502, typeof(NOGroupDetails))]
	[ProtoBuf.ProtoInclude(503, typeof(NOPreFightGroupsInfo))]
	[ProtoBuf.ProtoInclude(504, typeof(NOVisibilityArea))]
	[ProtoBuf.ProtoInclude(505, typeof(NOServerMessage))]
	[ProtoBuf.ProtoInclude(506, typeof(NOGameplayPlayersStatus))]
	[ProtoBuf.ProtoInclude(507, typeof(NOAdventureStatus))]
	[ProtoBuf.ProtoInclude(508, typeof(NOAdventureTrade))]
	[ProtoBuf.ProtoInclude(510, typeof(NOUnlocks))]
	[ProtoBuf.ProtoInclude(511, typeof(NOFavouriteRecipes))]
	[ProtoBuf.ProtoInclude(512, typeof(NOPLayerList))]
	[ProtoBuf.ProtoInclude(513, typeof(NOLobbyAdvance))]
	[ProtoBuf.ProtoInclude(514, typeof(NOCreatWorld))]
	[ProtoBuf.ProtoInclude(515, typeof(NONewTurn))]
	[ProtoBuf.ProtoInclude(516, typeof(NOAttributeFinalLog))]
	[ProtoBuf.ProtoInclude(517, typeof(NOAdventureTradeUpdate))]
	[ProtoBuf.ProtoInclude(519, typeof(NOForbiddenUsages))]
	[ProtoBuf.ProtoInclude(520, typeof(NOTurnSummary))]
	[ProtoBuf.ProtoInclude(521, typeof(NOGroupTasks))]
	[ProtoBuf.ProtoInclude(522, typeof(NOPing))]
	[ProtoBuf.ProtoInclude(523, typeof(NOAdventureInvitationMaster))]
	[ProtoBuf.ProtoInclude(524, typeof(NOAdventureInvitation))]
	[ProtoBuf.ProtoInclude(525, typeof(NOTradeRequest))]
	[ProtoBuf.ProtoInclude(526, typeof(NOTradeUpdate))]
	[ProtoBuf.ProtoInclude(527, typeof(NOGameDifficultySettings))]
	[ProtoBuf.ProtoInclude(528, typeof(NOEndGame))]
	[ProtoBuf.ProtoInclude(529, typeof(NOObsoleteEntitiesInGroup))]
	[ProtoBuf.ProtoInclude(530, typeof(NOResourceMapUpdate))]
	[ProtoBuf.ProtoInclude(531, typeof(NOTheopediaContent))]
	[ProtoBuf.ProtoInclude(532, typeof(NOLoyaltyStatus))]
	[ProtoBuf.ProtoInclude(533, typeof(NOTraits))]
	[ProtoBuf.ProtoInclude(534, typeof(NODominationVictory))]
	[ProtoBuf.ProtoInclude(535, typeof(NOLogbookData))]
	[ProtoBuf.ProtoInclude(536, typeof(NOAchievement))]

	[ProtoBuf.ProtoInclude(550, typeof(NOCSRequestMove))]
	[ProtoBuf.ProtoInclude(551, typeof(NOCSRequestGroupDetails))]
	[ProtoBuf.ProtoInclude(552, typeof(NOCSRequestChangeEquipment))]
	[ProtoBuf.ProtoInclude(554, typeof(NOCSRequestTransferItem))]
	[ProtoBuf.ProtoInclude(555, typeof(NOCSRequestCleanupGroupsAt))]
	[ProtoBuf.ProtoInclude(556, typeof(NOCSRequestTransferLarge))]
	[ProtoBuf.ProtoInclude(557, typeof(NOCSClientMessage))]
	[ProtoBuf.ProtoInclude(558, typeof(NOCSGroupAction))]
	[ProtoBuf.ProtoInclude(559, typeof(NOCSAdventureAction))]
	[ProtoBuf.ProtoInclude(560, typeof(NOCSTradeOfferChanges))]
	[ProtoBuf.ProtoInclude(561, typeof(NOCSTasksChanges))]
	[ProtoBuf.ProtoInclude(562, typeof(NOCSGetUnlocks))]
	[ProtoBuf.ProtoInclude(563, typeof(NOCSUnlockThis))]
	[ProtoBuf.ProtoInclude(564, typeof(NOCSUpdateFavoriteRecipes))]
	[ProtoBuf.ProtoInclude(565, typeof(NOCSManageTask))]
	[ProtoBuf.ProtoInclude(566, typeof(NOCSGetFavorites))]
	[ProtoBuf.ProtoInclude(567, typeof(NOCSGetPlayers))]
	[ProtoBuf.ProtoInclude(568, typeof(NOCSLobbyReadyStatus))]
	[ProtoBuf.ProtoInclude(569, typeof(NOCSFightInfoResponse))]
	[ProtoBuf.ProtoInclude(570, typeof(NOCSWorldCreated))]
	[ProtoBuf.ProtoInclude(571, typeof(NOCSStartSingleplayer))]
	[ProtoBuf.ProtoInclude(572, typeof(NOCSChosenGodPerks))]
	[ProtoBuf.ProtoInclude(573, typeof(NOCSForbiddenUsages))]
	[ProtoBuf.ProtoInclude(574, typeof(NOCSLevelUpChars))]
	[ProtoBuf.ProtoInclude(575, typeof(NOCSTransferItemsBulk))]
	[ProtoBuf.ProtoInclude(576, typeof(NOCSPing))]
	[ProtoBuf.ProtoInclude(577, typeof(NOCSEventInvitationMaster))]
	[ProtoBuf.ProtoInclude(578, typeof(NOCSEventInvitationSlave))]
	[ProtoBuf.ProtoInclude(579, typeof(NOCSTradeRequest))]
	[ProtoBuf.ProtoInclude(580, typeof(NOCSTradeAnswer))]
	[ProtoBuf.ProtoInclude(581, typeof(NOCSTradeUpdate))]
	[ProtoBuf.ProtoInclude(582, typeof(NOCSRecycleRequest))]
	[ProtoBuf.ProtoInclude(583, typeof(NOCSEmbarkRequest))]
	[ProtoBuf.ProtoInclude(584, typeof(NOCSJoinGroups))]
	[ProtoBuf.ProtoInclude(585, typeof(NOCSUpdateEntityInfo))]
	[ProtoBuf.ProtoInclude(586, typeof(NOCSGameContentHash))]
	[ProtoBuf.ProtoInclude(587, typeof(NOCSRequestSummary))]
	[ProtoBuf.ProtoInclude(588, typeof(NOCSRequestTheopediaContent))]
	[ProtoBuf.ProtoInclude(589, typeof(NOCSRequestLoyalty))]
	[ProtoBuf.ProtoInclude(590, typeof(NOCSGetTraits))]
	[ProtoBuf.ProtoInclude(591, typeof(NOCSGetDominationResult))]
	[ProtoBuf.ProtoInclude(592, typeof(NOCSRequestLogbookData))]

	[ProtoBuf.ProtoInclude(600, typeof(NODemo))]
	[ProtoBuf.ProtoInclude(601, typeof(NOCSDemoRequest))]
	public abstract class NOrder: NetTypeAdvanced
	{
		protected NOrder()
		{
		}

		// The key defaults to the runtime type name, so every instance of one order type shares a
		// key. NONetworkOrder prefixes it with "@" to form its own key for delta handling.
		public virtual string GetKeyID()
		{
			return GetType().ToString();
		}
		// NONetworkOrder.SupportDelta forwards to this, so an order takes part in delta handling
		// only if it overrides this to return true.
		public virtual bool SupportDelta()
		{
			return false;
		}
		// Whether a subclass calls this before or after its own work decides whether event
		// listeners see the state before or after the order's local effects.
		public virtual void Activate(NONetworkOrder source)
		{
			MHEventSystem.TriggerEvent(this, source);
		}
	}

	[ProtoBuf.ProtoContract]
	public class NOAchievement : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public AchievementsManager.Achievement unlockedAchievement;

		public NOAchievement()
		{
			
		}

		public override void Activate(NONetworkOrder source)
		{
			// The unlock goes to the locally selected profile first, so listeners notified by the
			// base call already see it unlocked.
			PlayerProfile.selectedProfile.UnlockAchievement(unlockedAchievement);
			base.Activate(source);
		}
	}

	[ProtoBuf.ProtoContract]
	public class NOLogbookData : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public List<Thea2.Common.AHStory> stories;

		public NOLogbookData()
		{
		}

		public void Initialize()
		{
			// This assigns the server's own list reference rather than a copy, so the content that
			// is sent is whatever the list holds when the order is serialized.
			stories = Thea2.Server.GameInstance.Get().adventreHistory.stories;
		}
	}

	[ProtoBuf.ProtoContract]
	public class NODominationVictory : Common.NOrder
	{
		/// <summary>
		/// MAX is not produced as a category anywhere in Initialize; the six values before it are
		/// the ones that get counters and targets.
		/// </summary>
		public enum DVictory
		{
			FactionRaid,
			FactionFriend,
			PopulationSwarm,
			PopulationVariety,
			DevelopmentVillage,
			DevelopmentCharacters,
			MAX
		}

		/// <summary>
		/// Progress and targets are lists of (category, value) pairs and are not in the same order,
		/// so entries must be paired by their DVictory key, not by index.
		/// </summary>
		[ProtoBuf.ProtoMember(1)] public List<Multitype<DVictory, int>> dVictoryProgress;
		[ProtoBuf.ProtoMember(2)] public List<Multitype<DVictory, int>> dTargetProgress;

		public NODominationVictory()
		{
		}

		/// <summary>
		/// Evaluates three groups of conditions in turn: development, then faction, then
		/// population. With toFirstFail set, it returns after the first group where neither
		/// condition holds. dVictoryProgress is assigned only when all groups are evaluated, so an
		/// early return leaves it unset and dTargetProgress as an empty list.
		/// </summary>
		public void Initialize(bool toFirstFail = false)
		{
			// The stage number is raised before each phase so the error log names the phase that
			// threw. For example, a failure inside the biome faction loop logs stage 3, and one in
			// the loyalty tag scan logs stage 4.
			int stage = 0;

			try
			{
				List<PrinoVio.Multitype<DVictory, int>> toRet = new List<Multitype<DVictory, int>>();
				// Created before any phase, so callers get a non-null, possibly empty, target list
				// even after an early return.
				dTargetProgress = new List<Multitype<DVictory, int>>();

				bool dev1FlagDone = false;
				bool dev2FlagDone = false;
				bool fac1FlagDone = false;
				bool fac2FlagDone = false;
				bool pop1FlagDone = false;
				bool pop2FlagDone = false;

				// Development
				int lvl4Buildings = 0;
				int lvl20opDevs = 0;


				stage++;

				foreach (Group g in GameInstance.Get().GetPlayerGroups())
				{
					// Development: Count Buildings
					if (g.settlement && g.items != null)
					{
						foreach (CountEntityBase ceb in g.items)
						{
							// Each stack entry counts once whatever its count: it must carry a
							// skill of level 4 or more and the BUILDING tag.
							if (ceb.GetItem().skill != null && ceb.GetItem().skill.level >= 4 && ceb.GetItem().attributes.Contains(DBDef.TAG.BUILDING))
							{
								lvl4Buildings++;
							}
						}
					}

					// Development: Characters
					if (g.characters != null)
					{
						foreach (EntityReference<Character> charRef in g.characters)
						{
							if (charRef.Get().level >= 20)
							{
								lvl20opDevs++;
							}
						}
					}
				}

				stage++;

				// Development: Counter
				toRet.Add(new Multitype<DVictory, int>(DVictory.DevelopmentVillage, lvl4Buildings));
				toRet.Add(new Multitype<DVictory, int>(DVictory.DevelopmentCharacters, lvl20opDevs));

				// Development Flags
				if (lvl4Buildings >= 6)
				{
					dev1FlagDone = true;
				}
				if (lvl20opDevs >= 6)
				{
					dev2FlagDone = true;
				}

				// Skip faction counting and evalution if no remaining dev-conditions fulfilled and toFirstFail
				if (toFirstFail && !dev1FlagDone && !dev2FlagDone)
				{
					return;
				}

				stage++;

				// Factions Game State Setup
				int factions = 0;
				int factionSettlements = 0;
				int factionsFriends = 0;
 
				foreach (Biome b in World.worldBiomes)
				{
					if (b.factions == null)
					{
						continue;
					}

					foreach (EntityReference<Faction> fr in b.factions)
					{
						if (fr.Get().neutralFaction)
						{
							continue;
						}

						factions++;

						if (fr.Get().settlements != null)
						{
							factionSettlements += fr.Get().settlements.Count;
						}
					}
				}

				stage++;

				// Faction count
				List<DBDef.Tag> tagsLoyalties = Globals.GetTypeFromDB<DBDef.Tag>().FindAll(o => o.tagTypes != null && Array.FindIndex(o.tagTypes, k => k == DBDef.ETagType.LoyaltyType) > -1);
				foreach (DBDef.Tag tloy in tagsLoyalties)
				{
					FInt tv = GameInstance.Get().sharedAttributes.GetBase(tloy);
					if (tv >= 50)
					{
						factionsFriends++;
					}
				}

				// Factions Counter
				toRet.Add(new Multitype<DVictory, int>(DVictory.FactionRaid, factions*2 - factionSettlements));
				toRet.Add(new Multitype<DVictory, int>(DVictory.FactionFriend, factionsFriends));

				// Faction Flags
				if (factions >= factionSettlements)
				{
					fac1FlagDone = true;
				}
				if (factionsFriends >= 5)
				{
					fac2FlagDone = true;
				}

				// Skip population counting and evalution if no remaining fac-conditions fulfilled and toFirstfail
				if (toFirstFail && !fac1FlagDone && !fac2FlagDone)
				{
					return;
				}

				stage++;

				// Population Game State Setup
				int openSpots = 0;
				int diffSpots = 0;

				// Each player's characters and distinct races are counted over their own groups,
				// and the smallest value among players with any characters is kept. Example:
				// players with 25 characters of 5 races and 18 characters of 8 races give 18 and
				// 5. The two minima are taken independently, so they can come from different
				// players.
				foreach (SPlayer sp in GameInstance.Get().GetPlayers())
				{
					HashSet<DBDef.Race> races = new HashSet<DBDef.Race>();
					int openSpotsLocal = 0;

					List<Group> playerGroups = GameInstance.Get().GetPlayerGroups().FindAll(o => {return o.ownerID == sp.ID;});

					foreach (Group g in playerGroups)
					{
						if (g.characters == null)
						{
							continue;
						}

						openSpotsLocal += g.characters.Count;

						foreach (EntityReference<Character> cr in g.characters)
						{
							races.Add(cr.Get().subrace.Get().race);
						}
					}

					// Zero means "no player recorded yet", so the first player with characters
					// sets both values. A player with no characters after that leaves them
					// unchanged.
					if (openSpots == 0)
					{
						openSpots = openSpotsLocal;
						diffSpots = races.Count;
						continue;
					}

					if (openSpotsLocal > 0)
					{
						openSpots = Mathf.Min(openSpots, openSpotsLocal);
						diffSpots = Mathf.Min(races.Count, diffSpots);
					}
				}

				stage++;

				// Population Counter
				toRet.Add(new Multitype<DVictory, int>(DVictory.PopulationSwarm, openSpots));
				toRet.Add(new Multitype<DVictory, int>(DVictory.PopulationVariety, diffSpots));

				// Population Flags
				if (openSpots >= 20)
				{
					pop1FlagDone = true;
				}
				if (diffSpots >= 7)
				{
					pop2FlagDone = true;
				}

				// Skip remaining evaluation if no remaining pop-conditions fulfilled
				if (toFirstFail && !pop1FlagDone && !pop2FlagDone)
				{
					return;
				}

				stage++;

				// This is the only place progress is published, reached when no early return was
				// taken.
				dVictoryProgress = toRet;

				// Prepare Targets
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.FactionRaid, factions));
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.FactionFriend, 5));
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.PopulationSwarm, 20));
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.PopulationVariety, 7));
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.DevelopmentVillage, 6));
				dTargetProgress.Add(new Multitype<DVictory, int>(DVictory.DevelopmentCharacters, 6));
			}

			catch (Exception e)
			{
				// The exception is logged and not rethrown, so the caller receives the order with
				// whatever fields were set before the failure.
				Debug.LogError("Error at stage " + stage + " // " + e);
			}
		}

	}

	[ProtoBuf.ProtoContract]
	public class NOTraits : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public List<DBReference<DBDef.Trait>> traits;

		public NOTraits()
		{
		}

		public override void Activate(NONetworkOrder source)
		{
			Debug.Log("traits null " + (traits == null));
			if(traits!=null)
				Debug.Log("traits count " + traits.Count);
			base.Activate(source);
		}
	}
		
	[ProtoBuf.ProtoContract]
	public class NOLoyaltyStatus : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public List<Multitype<DBReference<DBDef.Tag>, FInt>> loyalty;

		public NOLoyaltyStatus()
		{
		}
	}
	[ProtoBuf.ProtoContract]
	public class NOTheopediaContent : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public List<Thea2.Common.ResearchArtifactsBase> artifacts;

		public NOTheopediaContent()
		{
		}
	}

	[ProtoBuf.ProtoContract]
	public class NOResourceMapUpdate : Common.NOrder
	{
		/// <summary>
		/// Each entry is a hex coordinate, a change kind and a resource. A kind of 1 places the
		/// resource, -1 removes it, and any other value changes nothing on the cell.
		/// </summary>
		[ProtoBuf.ProtoMember(1)] public List<Multitype<Vector3i, int, DBReference<DBDef.Resource>>> resourceChangeList;
		[ProtoBuf.ProtoMember(2)] public bool sanitize;

		public NOResourceMapUpdate()
		{
		}
		/// <summary>
		/// Listeners run before the cells change. Hexes that World.GetHex cannot find are skipped,
		/// and so are their sanitize and shader steps.
		/// </summary>
		public override void Activate(NONetworkOrder source)
		{
			base.Activate(source);
			if(resourceChangeList==null)
				return;
			foreach(Multitype<Vector3i, int, DBReference<DBDef.Resource>> it in resourceChangeList)
			{
				DataCell cell = World.GetHex(it.t0);
				if(cell!=null)
				{
					if(it.t1 == 1)
					{
						cell.resource = it.t2.Get();
					}
					else if(it.t1 == -1 && cell.resource == it.t2.Get())
					{
						cell.resource = null;
					}



					// Only on the master and only when sanitize is set, groups whose gathering
					// range reaches the cell are sanitized. This runs per changed cell, so a group
					// near several changed cells is sanitized once for each.
					if(RootNetworkManager.IsMaster()	&&	sanitize)
					{
						List<Thea2.Server.Group> grigs = GameInstance.Get().GetPlayerGroups().FindAll(o => o.gatheringRange>=HexCoordinates.HexDistance(o.position, cell.position));
						foreach(Group g in grigs)
							g.Sanitize(true, false, false);
					}

					// Update FOV Shader Effects
					FOVShaderParams.GetInstance().UpdateResourceAtHex(cell.position);
				}
			}
		}
	}

	[ProtoBuf.ProtoContract]
	public class NOObsoleteEntitiesInGroup : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public int groupID;
		[ProtoBuf.ProtoMember(2)] public List<int> groupIDSet;

		public NOObsoleteEntitiesInGroup()
		{
		}
		public NOObsoleteEntitiesInGroup(int v)
		{
			groupID = v;
		}
		public NOObsoleteEntitiesInGroup(List<int> v)
		{
			groupIDSet = v;
		}

		/// <summary>
		/// groupID and groupIDSet are handled independently, and each constructor sets one of them.
		/// A single ID of 0 or below is ignored, and IDs without client group data are skipped.
		/// </summary>
		public override void Activate(NONetworkOrder source)
		{
			base.Activate(source);

			if(groupID>0)
			{
				ClientGroupData g = ClientGroupData.GetFor(groupID);
				if(g!=null)
					g.EntitiesObsolete();
			}
			if(groupIDSet != null)
			{
				foreach(int v in groupIDSet)
				{
					ClientGroupData g = ClientGroupData.GetFor(v);
					if(g!=null)
						g.EntitiesObsolete();
				}
			}
		}

	}

	[ProtoBuf.ProtoContract]
	public class NOEndGame : Common.NOrder
	{
		[ProtoBuf.ProtoMember(1)] public int gameID;
		[ProtoBuf.ProtoMember(2)] public int mainQuestBonus;
		[ProtoBuf.ProtoMember(3)] public int turnsSurvived;
		[ProtoBuf.ProtoMember(4)] public int mapTilesRevealed;
		[ProtoBuf.ProtoMember(6)] public int apCollected;
		[ProtoBuf.ProtoMember(7)] public int bestItem;
		[ProtoBuf.ProtoMember(8)] public int bestCharacter;
		[ProtoBuf.ProtoMember(9)] public int eventNodesVisited;
		[ProtoBuf.ProtoMember(10)] public int maxEventNodes;
		[ProtoBuf.ProtoMember(11)] public int gameDifficultyBonus;
		[ProtoBuf.ProtoMember(20)] public int godPointBonus;

		[ProtoBuf.ProtoMember(21)] public bool keepPlaying;
		[ProtoBuf.ProtoMember(22)] public string story;
		[ProtoBuf.ProtoMember(23)] public string storyImage;
		[ProtoBuf.ProtoMember(24)] public string bestItemName;
		[ProtoBuf.ProtoMember(25)] public string bestItemImage;
		[ProtoBuf.ProtoMember(26)] public string bestCharName;
		[ProtoBuf.ProtoMember(27)] public string bestCharImage;
		[ProtoBuf.ProtoMember(28)] public int totalPlayerCount;
		[ProtoBuf.ProtoMember(29)] public bool godQuestDone;

		/// <summary>
		/// Without a ProtoMember attribute this field is not serialized; it exists only where
		/// SetLocalDiff was called.
		/// </summary>
		private NOGameDifficultySettings localDiff;	// stored in end game on client to allow to view statistic after game is deleted on server

		public NOEndGame()
		{
		}
		public void SetLocalDiff(NOGameDifficultySettings diff)
		{
			localDiff = diff;
		}
		/// <summary>
		/// Returns the locally stored settings when present and otherwise falls back to
		/// NOGameDifficultySettings.current.
		/// </summary>
		private NOGameDifficultySettings GetDiff()
		{
			if(localDiff!=null)
				return localDiff;
			return NOGameDifficultySettings.current;
		}
		public bool HaveLocalDiff()
		{
			return localDiff != null;
		}
		/// <summary>
		/// Runs on the server from GameInstance state. gameDifficultyBonus must be assigned before
		/// GetTotalPoints is called because it scales the total, which is why the difficulty step
		/// comes just before the god point bonus.
		/// </summary>
		public void Initialize(bool allowToContinue)
		{
			keepPlaying = allowToContinue;
			gameID = GameInstance.Get().gameUniqueID;

			// Main Quest Bonus
			if (GameInstance.Get().gameData != null)
			{
				bool choneQuestPoints = GameInstance.Get().sharedAttributes.GetBase(DBDef.TAG.CHONEEND2) > 0;
				bool dominationQuestPoints = GameInstance.Get().gameData.endGameByDominationGranted;
				// Grants 200 if either the CHONEEND2 shared attribute is positive or a domination
				// ending was granted. With no gameData the field keeps its current value.
				mainQuestBonus = choneQuestPoints || dominationQuestPoints ? 200 : 0;
			}

			// God Quest
			godQuestDone = false;
			foreach(SPlayer p in GameInstance.Get().GetPlayers())
			{
				// The quest counts as done when any single player has a positive DIV17 attribute.
				godQuestDone = godQuestDone || p.attributes.GetBase(DBDef.TAG.DIV17) > 0;
			}
			
			// Turns survived 
			turnsSurvived = ServerManager.GetTurnManager().tunrIndex;

			// Revealed Map
			mapTilesRevealed = GameInstance.Get().GetCurentDiscoveredArea();
			
			// EventNodes
			eventNodesVisited = GameInstance.Get().adventreHistory.GetTotalVisitedNodes();
			maxEventNodes = AdventureLibrary.totalNodes;

			// AP Collected
			int totalAP = 0;
			// The player count is stored because GetPointsForApCollected divides the summed AP by
			// it.
			totalPlayerCount = GameInstance.Get().GetPlayers().Count;
			GameInstance.Get().GetPlayers().ForEach(o => 
			{
				totalAP +=o.totalUnlockedPoints;
			});
			apCollected = totalAP;

			// Item and Character Score Variables
			if (GameInstance.Get().GetPlayerGroups() != null)
			{
				// The default best item is entry 1 of ItemBase.items. Only crafted items that are
				// not starting items, and whose entity Value is higher, replace it.
				ItemBase highestValueItem = ItemBase.items[1];										// should be a piece of cheese (that's just set as a default given)
				ClientEntityItem highestValueItemEntity = new ClientEntityItem(highestValueItem, 1, false, true);	// idem
				Character highestStrengthCharacter = null;
				float highestStrength = 0.0f;

				// Get items & characters evalutation
				foreach (Group g in GameInstance.Get().GetPlayerGroups())
				{
					// Item
					if (g.items != null)
					{
						foreach (CountEntityBase ceb in g.items)
						{
							ClientEntityItem itemEntity = new ClientEntityItem(ceb.GetItem(), 1, false, true);

							if (ceb.GetItem() is ItemCrafted && !ceb.GetItem().startingItem && highestValueItemEntity.Value < itemEntity.Value)
							{
								highestValueItem = ceb.GetItem();
								highestValueItemEntity = itemEntity;
							}
						}
					}

					// Characters
					if (g.characters != null)
					{
						// Starting characters have their strength scaled by 0.5 plus half of this
						// relevance, which grows with turns up to 200. For example, at 100 turns
						// the factor is 0.75, and from 200 turns it is 1.
						float charRelevance = Mathf.Clamp01(turnsSurvived / 200f);

						foreach (EntityReference<Character> c in g.characters)
						{
							ClientEntityCharacter ce = new ClientEntityCharacter((Character)c);
							// A character's strength is the highest of its physical, mental and
							// spirit challenge strengths.
							float charStrength = Mathf.Max(
												new float[]{	GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypePhysical, ce, false).ToFloat(), 
																GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeMental, ce, false).ToFloat(), 
																GameplayUtils.GetCharacterStrength(DBDef.EChallengeType.TypeSpirit, ce, false).ToFloat()}
												);

							if (c.Get().startingItem)
							{
								charStrength *= (0.5f + 0.5f * charRelevance);
							}

							if (charStrength > highestStrength)
							{
								highestStrength = charStrength;
								highestStrengthCharacter = c.Get();
							}
						}
					}
				}

				// Write back item data
				if (highestValueItem != null && highestValueItem.GetDescriptionInfo() != null)
				{
					bestItemName = highestValueItem.GetDescriptionInfo().name;
					bestItemImage = highestValueItem.GetDescriptionInfo().iconName;
					// Integer division, so a Value of 5000 gives 25 points and anything under 200
					// gives 0.
					bestItem = highestValueItemEntity.Value / 200;
				}

				// Write back character data
				if (highestStrengthCharacter != null)
				{
					// The cast applies before the halving. For example, strength 351.7 becomes 301
					// and then 150, which GetPointsForBestCharacter turns into (150-100)/4 = 12
					// points.
					bestCharacter = (int) Mathf.Max(0f, (highestStrength-50f))/2;
					bestCharImage = highestStrengthCharacter.graphic;
					bestCharName = highestStrengthCharacter.name;
				}
	
			}

			// Game Difficutly Score Multiplier
			gameDifficultyBonus = NOGameDifficultySettings.GetCurentScoreMultiplier();

			// God Point Bonus
			int uwuWythPoints = GetTotalPoints();
			// One percent of the difficulty-scaled total, truncated; for example, 850 points give
			// 8.
			godPointBonus = (int) (uwuWythPoints * 0.01f);
		}

		public int GetTotalPoints()
		{

			int total =
				GetPointsForMainQuestBonus()
				+ GetPointsForTurnsSurvived()
				+ GetPointsForMapTilesRevealed()
				+ GetPointsForApCollected()
				+ GetPointsForBestItem()
				+ GetPointsVisitedNodes()
				+ GetPointsForBestCharacter();

			// gameDifficultyBonus acts as a percentage, so a bonus of 120 on 700 raw points gives
			// 840.
			total = Mathf.RoundToInt(gameDifficultyBonus * 0.01f * total);

			return total;
		}

		public int GetPointsForMainQuestBonus()
		{
			return mainQuestBonus;
		}
		public int GetPointsForTurnsSurvived()
		{
			// Half a point per turn, truncated; 75 turns give 37.
			return (int) ((float)turnsSurvived * 0.5f);
		}
		public int GetPointsForMapTilesRevealed()
		{
			// Two percent of revealed tiles, capped at 200. 5000 tiles give 100, and 12000 give
			// 240, which is capped to 200.
			return Mathf.Min(200, (int) ((float)mapTilesRevealed * 0.02f));
		}
		public int GetPointsForApCollected()
		{
			// Four points per collected AP, averaged over players and capped at 200; 120 AP over 3
			// players gives 160.
			return Mathf.Min(200, apCollected*4 / totalPlayerCount);
		}
		public int GetPointsForBestItem()
		{
			return bestItem;
		}
		public int GetPointsForBestCharacter()
		{
			return Mathf.Max(0, ((int)bestCharacter-100)/4);
		}
		public int GetPointsVisitedNodes()
		{
			// A fifth of a point per visited node, truncated; 37 nodes give 7.
			return (int) (eventNodesVisited * 0.2f);
		}

		/// <summary>
		/// Listeners are notified first, then the EndGame popup is opened or reused and filled from
		/// this order.
		/// </summary>
		public override void Activate(NONetworkOrder source)
		{
			base.Activate(source);
			EndGame eg = UIManager.GetOrOpen<EndGame>(UIManager.Layer.Popup, null);
			eg.Fill(this);
		}
	}

	[ProtoBuf.ProtoContract]
	public class NOTradeRequest : Common.NOrder
	{
		public enum Status
		{
			Request_Waiting,
			Cancelled
		}
		[ProtoBuf.ProtoMember(1)] public Vector3i tradePosition;
		[ProtoBuf.ProtoMember(2)] public int tradeGroup;
		[ProtoBuf.ProtoMember(3)] public int tradeTargetGroup;
		[ProtoBuf.ProtoMember(4)] public Status status;

		public NOTradeRequest()
		{
		}

	}
}
