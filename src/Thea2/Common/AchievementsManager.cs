/*
 * Decides whether achievements are earned and announces them. Server checks run through
 * CheckAndTriggerServer, which skips keys already in the game data's granted set, evaluates the
 * matching predicate, records the grant and sends an NOAchievement to one player or to all. Client
 * checks run through CheckAndTriggerClient, which reads the selected profile and activates the
 * message locally without recording it. Each check is a static predicate over GameInstance state,
 * player groups or database entries.
 */
using UnityEngine;
using System.Collections.Generic;
using Thea2.Common;
using Thea2.Server;
using PrinoVio;
using System;
using DBDef;
using Biome = DBDef.Biome;

namespace Thea2.Common
{
	public class AchievementsManager
	{
		
		/// <summary>
		/// Each member's integer value forms the low part of the granted-set key and travels in
		/// NOAchievement, so inserting or reordering members changes existing keys. Values must
		/// stay below 100 so that keys for different players never overlap.
		/// </summary>
		public enum Achievement
		{
			Explorer,
			Gatherer,
			Craftsman,
			ThePantheon,
			Veteran,
			Unshaken,
			Kindergarten,
			Traveler,
			Chicken,
			MyPrecious,
			Enlightened,
			ChildAbuse,
			Starved,
			RatOfDestiny,
			Wanderer,
			LikeThePlague,
			HelloFriend,
			BtwIma,
			CrazyChef,
			RowYourBoat,
			FirstStrike,
			PartyNight,
			Untouchable,
			MasterSmith,
			RedRidgeRedemption,
			BeatTheOdds,
			PierogiHut,
			WhoaLookAtTheTime,

			MAX
		}

		static AchievementsManager instance = null;

		/// <summary>
		/// Returns the live set stored on the game data and creates it there on first use. With no
		/// game instance or game data it returns a new empty set, so nothing counts as granted and
		/// an Add is lost.
		/// </summary>
		private static HashSet<int> GetAchievementsGranted()
		{
			if(GameInstance.Get() == null || GameInstance.Get().gameData==null){
				return new HashSet<int>();
			}
			if(GameInstance.Get().gameData.achievementsGranted==null){
				GameInstance.Get().gameData.achievementsGranted = new HashSet<int>();
			}
			return GameInstance.Get().gameData.achievementsGranted;
		}

		/// <summary>
		/// Player -2 fans out to every player, -1 means broadcast, and a positive ID targets a
		/// single player.
		/// </summary>
		public static void CheckAndTriggerServer(Achievement a, int player = -1)
		{
			// Recurses once for each real player ID; the -2 call itself records and sends nothing.
			if (player == -2)
			{
				foreach (var p in GameInstance.Get().GetPlayers())
				{
					CheckAndTriggerServer(a, p.ID);
				}
				return;
			}
			
			// Packs player and achievement into one key. Player 2 with Craftsman (2) gives
			// (2+3)*100+2 = 502, and a broadcast Explorer gives 200.
			int achId = (player + 3) * 100 + (int)a;
			if(GetAchievementsGranted().Contains(achId))
			{
				return;
			}

			bool granted = false;
			switch (a)
			{
				case Achievement.Explorer:
					granted = Explorer();
					break;
				// Player-specific checks need a positive ID. For -1 or 0 they log an error, grant
				// nothing and record nothing, so a later call can try again.
				case Achievement.Gatherer:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Gatherer(player);
					}
					break;
				case Achievement.Craftsman:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Craftsman(player);
					}
					break;
				case Achievement.Veteran:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Veteran(player);
					}
					break;
				case Achievement.Unshaken:
					granted = Unshaken();
					break;
				case Achievement.Kindergarten:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Kindergarten(player);
					}
					break;
				case Achievement.Traveler:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Traveler(player);
					}
					break;
				case Achievement.Chicken:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Chicken(player);
					}
					break;
				case Achievement.MyPrecious:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = MyPrecious(player);
					}
					break;
				case Achievement.Enlightened:
					granted = Enlightened();
					break;
				case Achievement.Starved:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Starved(player);
					}
					break;
				case Achievement.RatOfDestiny:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = RatOfDestiny(player);
					}
					break;
				case Achievement.Wanderer:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Wanderer(player);
					}
					break;
				// The check ignores the player, but the key and the recipient still depend on it.
				case Achievement.LikeThePlague:
					granted = LikeThePlague(player);
					break;
				case Achievement.BtwIma:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = BtwIma(player);
					}
					break;
				case Achievement.CrazyChef:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = CrazyChef(player);
					}
					break;
				case Achievement.RowYourBoat:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = RowYourBoat(player);
					}
					break;
				case Achievement.FirstStrike:
					granted = FirstStrike();
					break;
				case Achievement.PartyNight:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = PartyNight(player);
					}
					break;
				case Achievement.Untouchable:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = Untouchable(player);
					}
					break;
				case Achievement.MasterSmith:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = MasterSmith(player);
					}
					break;
				case Achievement.RedRidgeRedemption:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = RedRidgeRedemption(player);
					}
					break;
				case Achievement.BeatTheOdds:
					if (player <= 0)
					{
						Debug.LogError("Player need to be defined for " + a);
					}
					else
					{
						granted = BeatTheOdds(player);
					}
					break;
				case Achievement.WhoaLookAtTheTime:
					granted = WhoaLookAtTheTime();
					break;
				// Members without a case here, such as the client-side ThePantheon and PierogiHut,
				// only log an error.
				default:
					Debug.LogError("Trigger on wrong client/server structure!");
					break;
			}

			// The key is added before sending, so a repeat call returns at the Contains check.
			if (granted)
			{
				GetAchievementsGranted().Add(achId);

				NOAchievement achMsg = new NOAchievement();
				achMsg.unlockedAchievement = a;
				// Positive IDs receive the message as a server answer addressed to that player
				// alone.
				if (player == -1)
				{
					PhotonManager.SendToAllPlayers(achMsg);
				}
				else
				{
					PhotonManager.SendToPlayer(achMsg, player, PhotonManager.EPhotonMessageID.ServerAnswer);
				}
			}
		}

		/// <summary>
		/// Keeps no granted set, unlike the server path, so every passing call activates the
		/// message again.
		/// </summary>
		public static void CheckAndTriggerClient(Achievement a)
		{
			bool granted = false;
			switch (a)
			{
				case Achievement.ThePantheon:
					granted = ThePantheon();
					break;
				case Achievement.PierogiHut:
					granted = PierogiHut();
					break;
				default:
					Debug.LogError("Trigger on wrong client/server structure!");
					break;
			}

			if (granted)
			{
				NOAchievement achMsg = new NOAchievement();
				achMsg.unlockedAchievement = a;
				// Runs the message's handler locally with a null argument instead of sending it.
				achMsg.Activate(null);
			}
		}

		#region ServerChecks

		/// <summary>
		/// True only when the research manager exists and its terrain artifact list is null or
		/// empty.
		/// </summary>
		static bool Explorer()
		{
			ResearchArtifactsManager rm = GameInstance.Get().GetResearchArtifacts();
			if (rm != null)
			{
				if (rm.terrainArtifacts == null || rm.terrainArtifacts.Count == 0)
				{
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Counts the database resources whose researchCost is -1 or higher and requires at least
		/// that many unlocked resources. With 10 such resources, 9 unlocked fails and 10 passes. A
		/// null list fails.
		/// </summary>
		static bool Gatherer(int player)
		{
			SPlayer p = GameInstance.Get().GetPlayer(player);

			var allResources = Globals.GetTypeFromDB<Resource>();
			int startingResources = 0;
			foreach (var r in allResources)
			{
				if (r.researchCost >= -1)
				{
					startingResources++;
				}
			}

			if (p.unlockedResources == null || p.unlockedResources.Count < startingResources)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Needs an exact match: the number of unlocked ITEM_TECH names without the cooking prefix
		/// must equal the number of database techs without it.
		/// </summary>
		static bool Craftsman(int player)
		{
			SPlayer p = GameInstance.Get().GetPlayer(player);

			var allTechs = Globals.GetTypeFromDB<ItemTech>();
			int max = allTechs.FindAll(o => !o.dbName.StartsWith("ITEM_TECH-COOKING")).Count;

			if (p.unlockedTechs != null)
			{
				var unlockedTechs = p.unlockedTechs.FindAll(o => o.StartsWith("ITEM_TECH") && !o.StartsWith("ITEM_TECH-COOKING"));
				if (unlockedTechs.Count == max)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Passes when the number of God database entries equals the number of profile unlocks
		/// whose dbID starts with GOD-. A missing profile or unlock list fails.
		/// </summary>
		static bool ThePantheon()
		{
			if (PlayerProfile.selectedProfile == null || PlayerProfile.selectedProfile.GetUnlocks() == null)
			{
				return false;
			}
			var gods = Globals.GetTypeFromDB<God>();
			var unlockedGods = PlayerProfile.selectedProfile.GetUnlocks().FindAll(o => o.dbID != null && o.dbID.StartsWith("GOD-"));
			if (gods.Count == unlockedGods.Count)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Passes if any character in a group the player owns is exactly level 20; groups with no
		/// character list are skipped.
		/// </summary>
		static bool Veteran(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();
			
			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				if (g.characters == null)
				{
					continue;
				}

				foreach (var c in g.characters)
				{
					if (c.Get().level == 20)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Needs a main-quest ending and a cached score multiplier strictly above 195.
		/// </summary>
		static bool Unshaken()
		{
			return GameInstance.Get().gameData.endGameByMainQuestGranted && NOGameDifficultySettings.GetCurentScoreMultiplierCached() > 195;
		}

		/// <summary>
		/// Passes only if the player has kinderGardenStart set and the check runs while the turn
		/// index is exactly 100.
		/// </summary>
		static bool Kindergarten(int player)
		{
			var p = GameInstance.Get().GetPlayer(player);
			if (p.kinderGardenStart && ServerManager.GetTurnManager().tunrIndex == 100)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Passes if any owned group stands on a hex whose biome is not the default; positions
		/// without a hex are skipped.
		/// </summary>
		static bool Traveler(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();

			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				var hex = World.GetHex(g.position);
				if (hex != null && hex.biome.source != (Biome)BIOME.DEFAULT)
				{
					return true;
				}
			}

			return false;
		}

		static bool Chicken(int player)
		{
			return true;
		}

		static bool MyPrecious(int player)
		{
			return true;
		}

		/// <summary>
		/// Needs a main-quest ending and a shared LOYALTY_LIGHTBRINGERS base of at least 50.
		/// </summary>
		static bool Enlightened()
		{
			return GameInstance.Get().gameData.endGameByMainQuestGranted && GameInstance.Get().sharedAttributes.GetBase(TAG.LOYALTY_LIGHTBRINGERS) >= 50;
		}

		static bool Starved(int player)
		{
			return true;
		}

		/// <summary>
		/// The DIV17 part holds if any player has a positive base value, while ratStart must be set
		/// on the checked player.
		/// </summary>
		static bool RatOfDestiny(int player)
		{
			bool hasDivination17 = false;
			foreach (var p in GameInstance.Get().GetPlayers())
			{
				hasDivination17 = hasDivination17 || (p.attributes.GetBase(TAG.DIV17) > 0);
			}

			var currentPlayer = GameInstance.Get().GetPlayer(player);
			return hasDivination17 && currentPlayer.ratStart;
		}

		/// <summary>
		/// Needs the player never to have had a village, and the game to have ended by main quest
		/// or domination.
		/// </summary>
		static bool Wanderer(int player)
		{
			var p = GameInstance.Get().GetPlayer(player);
			return !p.hadVillage && (GameInstance.Get().gameData.endGameByMainQuestGranted || GameInstance.Get().gameData.endGameByDominationGranted);
		}

		/// <summary>
		/// Compares the game-wide count of destroyed faction towns with exactly 5.
		/// </summary>
		static bool LikeThePlague(int player)
		{
			return GameInstance.Get().gameData.totalFactionTownsDestroyed == 5;
		}

		/// <summary>
		/// Passes if a character in an owned group has a noMeatMeals count of exactly 50.
		/// </summary>
		static bool BtwIma(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();

			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				if (g.characters == null)
				{
					continue;
				}

				var c = g.characters.Find(o => o.Get().noMeatMeals == 50);
				if (c != null)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The first owned group that has items and at least one character decides the result.
		/// </summary>
		static bool CrazyChef(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();
			
			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				if (g.items == null || g.characters == null || g.characters.Count <= 0)
				{
					continue;
				}
				
				// Counts item entries that the group's rules allow as food and that carry the FOOD
				// tag; 20 or more passes.
				var foodForPlayer = g.items.FindAll(o => g.GetForbidden().IsAllowedFood(o.GetItem()) && o.GetItem().attributes.Contains(TAG.FOOD));
				return foodForPlayer.Count >= 20;
			}

			return false;
		}

		/// <summary>
		/// Passes at a total sea movement of 1000 or more.
		/// </summary>
		static bool RowYourBoat(int player)
		{
			var p = GameInstance.Get().GetPlayer(player);
			return p.seaMovementTotal >= 1000;
		}

		static bool FirstStrike()
		{
			return true;
		}

		/// <summary>
		/// Passes if any owned group reaches 9 party nights.
		/// </summary>
		static bool PartyNight(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();

			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				if (g.partynights >= 9)
				{
					return true;
				}
			}

			return false;
		}

		static bool Untouchable(int player)
		{
			return true;
		}

		static bool MasterSmith(int player)
		{
			return true;
		}

		/// <summary>
		/// Passes if an owned group contains a character whose subrace is HUM_BANDIT_CAP_BEAR.
		/// </summary>
		static bool RedRidgeRedemption(int player)
		{
			var groups = GameInstance.Get().GetPlayerGroups();

			Subrace capricornBear = (Subrace)SUBRACE.HUM_BANDIT_CAP_BEAR;

			foreach (var g in groups)
			{
				if (g.ownerID != player)
				{
					continue;
				}

				if (g.characters == null)
				{
					continue;
				}

				foreach (var c in g.characters)
				{
					if (c.Get().subrace.Get() == capricornBear)
					{
						return true;
					}
				}
			}

			return false;
		}

		static bool BeatTheOdds(int player)
		{
			return true;
		}


		#endregion

		#region ClientChecks

		static bool PierogiHut()
		{
			return true;
		}

		#endregion

		#region ChecksOnBothSides

		static bool WhoaLookAtTheTime()
		{
			return true;
		}
		
		#endregion
	}

}
