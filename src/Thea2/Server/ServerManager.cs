/*
 * Runs the host side of a game as a Unity component: on Start it creates the message processor and
 * turn manager, it drives world creation for all players, and it hosts card battles. Each battle
 * has a CardGameInstance and a coroutine that, every frame, relays that instance's events to the
 * observing players and hands queued incoming card-room events, matched by a per-battle ID, back
 * to it. When a battle ends, the characters' health is written back from the final cards and the
 * result is raised as NOCardGameEnd. A static instance gives global access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Common;
using System.Linq;
using ProtoBuf;
using Thea2;
using Thea2.General;
using DBDef;

namespace Thea2.Server
{
	public class ServerManager : MonoBehaviour 
	{
		/// <summary>
		/// Set in Start, so Get returns null before the component has started and after
		/// DestroyServer.
		/// </summary>
		static ServerManager instance = null;

		public Dictionary<int, Dictionary<string, NetworkBase>> sentMessages = new Dictionary<int, Dictionary<string, NetworkBase>>();


		/// <summary>
		/// Counter handing out battle IDs; each CardGame coroutine takes the next value.
		/// </summary>
		private int cardGameUniqueIDBase = 0;

		/// <summary>
		/// Each running battle maps to the coroutine pumping its events; KillThread stops the
		/// coroutine through this handle.
		/// </summary>
		Dictionary<CardGameInstance, Coroutine> gameplayRooms = new Dictionary<CardGameInstance, Coroutine>();
		/// <summary>
		/// Players who receive a battle's events; IsPlayerInCardGame searches these lists.
		/// </summary>
		Dictionary<CardGameInstance, List<SPlayer>> gameplayRoomsObservers = new Dictionary<CardGameInstance, List<SPlayer>>();

		ServerMessageProcessor serverMessageProcessor = null;

		/// <summary>
		/// Non-null while GameInitialization runs; it clears the field at its end, and a start
		/// while the field is set is logged as an error.
		/// </summary>
		Coroutine gameplayInitializationProcess;

		SMTM turnManager;

		/// <summary>
		/// GameInitialization waits for this count to reach the player total after it sends the
		/// world creation order.
		/// </summary>
		public int playersWithWorldReady = 0;

		void Start()
		{
			instance = this;

			EntityManager.Get(); //It will initialize itself.

			CardGameInstance.debugInfo = HoneyDebug.Get().cardGameDebug;

			serverMessageProcessor = new ServerMessageProcessor();

			// The turn manager is a component on the same object and is destroyed in OnDestroy.
			turnManager = this.gameObject.AddComponent<SMTM>();

			// Falls back to difficulty preset 0 when no settings were chosen beforehand.
			if (NOGameDifficultySettings.current == null)
			{
				NOGameDifficultySettings.Create(0);
			}
		}
			
		public static ServerManager Get()
		{
			return instance;
		}


		public bool HandleMessage(NetworkBase ns)
		{
			// Before Start has run there is no processor, so messages are reported as unhandled.
			if(serverMessageProcessor!=null)
			{
				return serverMessageProcessor.HandleMessages(ns);
			}
			else
			{
				Debug.LogError("[ERROR]Received message when ServerMessageProcessor is NULL!");
				return false;
			}
		}


		void OnDestroy()
		{
			if (gameplayRooms.Count > 0)
			{
				// Keys are copied first because KillThread removes entries from gameplayRooms
				// during the loop.
				List<CardGameInstance> theirKeys = new List<CardGameInstance>(gameplayRooms.Keys);
				foreach(CardGameInstance cgi in theirKeys)
				{
					KillThread(cgi);
				}
			}

			gameplayRooms.Clear();
			gameplayRoomsObservers.Clear();

			if(turnManager!=null)
			{
				Destroy(turnManager);
			}
		}

		public Dictionary<int, Dictionary<string, NetworkBase>> GetDeltaLibary()
		{
			return sentMessages;
		}

		public static void DestroyServer()
		{
			if(instance!=null)
			{
				// Destroys only this component, which runs OnDestroy and so kills every running
				// battle.
				Destroy(instance);
				instance = null;
			}
		}

		public void LobbyContinue()
		{
			NOLobbyAdvance lc = new NOLobbyAdvance();
			PhotonManager.SendToAllPlayers(lc);

			// Online debug sessions with the card-game test flag skip world creation and start a
			// test battle at once.
			if (!PhotonNetwork.offlineMode && HoneyDebug.Get().testCardGame)
			{
				DebugCardGame();
			}
			else
			{
				if (gameplayInitializationProcess != null)
				{
					Debug.LogError("[ERROR]gameplayInitializationProcess is not null!");
				}

				gameplayInitializationProcess = StartCoroutine(GameInitialization());
			}
		}

		public void SPGameStart()
		{
			if(gameplayInitializationProcess!=null)
			{
				Debug.LogError("[ERROR]gameplayInitializationProcess is not null!");
			}

			gameplayInitializationProcess = StartCoroutine(GameInitialization());
		}

		/// <summary>
		/// Closes the player's connection; does nothing when no server exists or the ID is unknown.
		/// </summary>
		public static void KickPlayer(int id)
		{
			if (instance == null)
			{
				return;
			}

			SPlayer sp = GameInstance.Get().GetPlayer(id);

			if (sp!=null)
			{ 
				PhotonNetwork.CloseConnection(sp.GetPhotonPlayer());
			}
		}

		/// <summary>
		/// Builds a test battle from debug settings: each side is either a named database group or
		/// three test humans, the player side owned by this client and the enemy side by owner -1.
		/// A set debug seed makes the setup repeatable; a group name that is not found aborts
		/// without starting.
		/// </summary>
		public  void DebugCardGame()
		{
			EntityManager.Get().Initialize();

			if(HoneyDebug.Get().worldSeed!=0)
			{
				UnityEngine.Random.InitState(HoneyDebug.Get().worldSeed);
			}

			Debug.Log("Start DebugCardGame");

			List<Character> sideA = null;

			var group = new Group();
			group.ownerID = RootNetworkManager.GetMyPlayerID();
			group.Register();

			sideA = new List<Character>();

			if (string.IsNullOrEmpty(HoneyDebug.Get().playerGroup))
			{
				DBDef.Subrace dBDef_Subrace = Globals.GetInstanceFromDB<DBDef.Subrace>(SUBRACE.HUM_TEST);

				for (int i = 0; i < 3; i++)
				{
					Character ch = Character.Instantiate(group, dBDef_Subrace, 5, true);
					sideA.Add(ch);
				}
			}
			else
			{
				string groupName = HoneyDebug.Get().playerGroup;
				DBDef.Group groupData = Globals.GetInstanceFromDB<DBDef.Group>(groupName);
				if (groupData == null)
				{
					Debug.LogError("[ERROR]Group for player: " + groupName + " cannot be found");
					return;
				}

				Group newGroup = Group.FactoryFromDBGroup(groupData, RootNetworkManager.GetMyPlayerID(), Vector3i.zero, false, true, true);
				sideA = newGroup.GetCharactersAsList();
			}

			group = new Group();
			group.ownerID = -1;
			group.Register();

			var sideB = new List<Character>();

			if (string.IsNullOrEmpty(HoneyDebug.Get().challengeGroup))
			{
				DBDef.Subrace dBDef_Subrace = Globals.GetInstanceFromDB<DBDef.Subrace>(SUBRACE.HUM_TEST);

				for (int i = 0; i < 3; i++)
				{
					Character ch = Character.Instantiate(group, dBDef_Subrace, 5, true);
					sideB.Add(ch);
				}
			}
			else
			{
				string groupName = HoneyDebug.Get().challengeGroup;
				DBDef.Group groupData = Globals.GetInstanceFromDB<DBDef.Group>(groupName);
				if (groupData == null)
				{
					Debug.LogError("[ERROR]Group for enemy: " + groupName + " cannot be found");
					return;
				}

				Group newGroup = Group.FactoryFromDBGroup(groupData, -1, Vector3i.zero, false, false, true);
				sideB = newGroup.GetCharactersAsList();
			}


			// The first registered player is the main player, and every player observes.
			StartCardGame(HoneyDebug.Get().challengeType, sideA, sideB, GameInstance.Get().players[0].ID, new List<SPlayer>(GameInstance.Get().players),true);
		}

		public void StartCardGame( DBDef.EChallengeType cType ,List<Character> sideA, List<Character> sideB, 
			int mainPlyerID, List<SPlayer> players = null, bool manualResolve = true, bool vsConcept = false, DBDef.Tag superTag = null )
		{

			// Without an explicit list, the observers are the distinct owners of side A's
			// characters that resolve to a player.
			if (players==null)
			{
				players = new List<SPlayer>();
				foreach(Character ch in sideA)
				{
					SPlayer player = GameInstance.Get().GetPlayer(ch.GetGroup().ownerID);

					if(player!=null && !players.Contains(player))
					{
						players.Add(player);
					}
				}
			}
			
			if (players.Count < 1)
			{
				Debug.LogError("[ERROR]No players linked to card game!");
			}

			// Only characters with all three health pools above zero take part; one at 0 mental
			// health is left out even with full physical health.
			List<Character> remainingCharacters = new List<Character>();
			foreach(Character ch in sideA)
			{
				if(ch.attributes.GetFinal(TAG.HEALTH_PHYSICAL) >0 && ch.attributes.GetFinal(TAG.HEALTH_MENTAL) > 0 && ch.attributes.GetFinal(TAG.HEALTH_SPIRIT) > 0 )
				{
					remainingCharacters.Add(ch);
				}
			}

			sideA = remainingCharacters;

			remainingCharacters = new List<Character>();
			foreach (Character ch in sideB)
			{
				if (ch.attributes.GetFinal(TAG.HEALTH_PHYSICAL) > 0 && ch.attributes.GetFinal(TAG.HEALTH_MENTAL) > 0 && ch.attributes.GetFinal(TAG.HEALTH_SPIRIT) > 0)
				{
					remainingCharacters.Add(ch);
				}
			}

			sideB = remainingCharacters;

			// The coroutine started next pumps this instance's messages; both are stored so
			// KillThread and IsPlayerInCardGame can find the battle.
			var cardGame = CardGameInstance.CreateThread(cType, this, sideA, mainPlyerID, sideB, 0, manualResolve, vsConcept, superTag);
			var coroutineHandle = StartCoroutine(CardGame(cardGame, players, vsConcept));
			gameplayRooms[cardGame] = coroutineHandle;
			gameplayRoomsObservers[cardGame] = players;
		}

		IEnumerator CardGame(CardGameInstance cardGame, List<SPlayer> cardPlayers, bool vsConcept)
		{
			// StartCoroutine runs this body up to the first yield, so the battle ID is fixed
			// before StartCardGame returns.
			cardGameUniqueIDBase++;
			int ID = cardGameUniqueIDBase;

			// A copy, so later changes to the caller's list do not change who receives events.
			List<SPlayer> observers = new List<SPlayer>(cardPlayers);
			bool gameRunning = true;
			while (gameRunning)
			{
				// Drains every event the battle has queued for the main thread this frame before
				// yielding.
				TSEvent msg =TSEventSystem.Get().GetMessage(cardGame, TSEventSystem.Direction.ToMainThread );
				while(msg!=null)
				{
					if(msg.name == TSEvent.Events.Kill)
					{
						Debug.Log("Card Game Ended!");

						NOCardGameEnd ed = new NOCardGameEnd();
						// The Kill event carries the winner; the value 1 is treated as a player
						// win.
						int victor = (int)(msg as TSESimpleInt).value;
						bool playerWin = victor == 1;



						if (playerWin && cardGame.GetFirstStrikeWinValue()>0)
						{
							AchievementsManager.CheckAndTriggerServer(AchievementsManager.Achievement.FirstStrike , -1);
						}
						
						// Against a concept nothing is written back; otherwise each source
						// character gets the health of the challenged type from its card.
						if(vsConcept == false)
						{
							if(NetType.IsNullOrEmpty(cardGame.battlefield.Cards) == false)
							{
								List<NetType> cards = cardGame.battlefield.Cards.value;
								List<AdventureEventDataChange> aedcs = new List<AdventureEventDataChange>();
								
								foreach ( KeyValuePair<int, Character> kvp in cardGame.characterSources)
								{
									// Cards are matched to characters by card ID, the key of
									// characterSources.
									NetCard nc = cards.Find((NetType o) => (o as NetCard).CardID == kvp.Key) as NetCard;

									// Owner IDs above zero count as player characters; the debug
									// enemy side uses -1.
									bool isPlayer = kvp.Value.GetGroup().ownerID > 0;

									Attributes attributes = kvp.Value.attributes;
									AdventureEventDataChange aedc = null;

									switch (cardGame.battlefield.ChallengeType)
									{
										case EChallengeType.TypePhysical:
											// Health is capped at the maximum and written back
											// only when it differs from it as an integer: with max
											// 10, card health 7 sets 7, while card health 12 caps
											// to 10 and records no change.
											FInt max = attributes.GetFinal(TAG.MAX_HEALTH_PHYSICAL);
											FInt annHealthPhys = FInt.Min(nc.GetCA_HEALTH(), max);
											if (annHealthPhys.ToInt() != max.ToInt())
											{
												aedc = attributes.SetBaseTo(TAG.HEALTH_PHYSICAL, annHealthPhys, true, isPlayer);
											}

											break;
										case EChallengeType.TypeMental:
											 max = attributes.GetFinal(TAG.MAX_HEALTH_MENTAL);
											 annHealthPhys = FInt.Min(nc.GetCA_HEALTH(), max);
											if (annHealthPhys.ToInt() != max.ToInt())
											{
												aedc = attributes.SetBaseTo(TAG.HEALTH_MENTAL, annHealthPhys, true, isPlayer);
											}

											break;
										case EChallengeType.TypeSpirit:
											 max = attributes.GetFinal(TAG.MAX_HEALTH_SPIRIT);
											 annHealthPhys = FInt.Min(nc.GetCA_HEALTH(), max);
											if (annHealthPhys.ToInt() != max.ToInt())
											{
												aedc = attributes.SetBaseTo(TAG.HEALTH_SPIRIT, annHealthPhys, true, isPlayer);
											}

											break;
									}

									if (aedc!=null)
									{
										aedc.GatherReferenceInfo(kvp.Value);
										aedcs.Add(aedc);
									}
								}

								ed.changes = aedcs;
							}
						}

						ed.cardGameResult = (msg as TSESimpleInt).value;

						// The end event is raised for the first observing player only.
						MHEventSystem.TriggerEvent<NOCardGameEnd>(ed, cardPlayers[0].ID);
						gameRunning = false;
					}

					// Every event, the Kill event included, is stamped with the battle ID and
					// forwarded to the observers, so clients also see the end.
					msg.cardGameID = ID;
					PhotonManager.SendToPlayers(msg as NetworkBase, observers, PhotonManager.EPhotonMessageID.ServerAnswer);
					msg = TSEventSystem.Get().GetMessage(cardGame, TSEventSystem.Direction.ToMainThread);
				}

				// Walks backwards so RemoveAt does not skip the next entry; events for other
				// battles stay queued for their own coroutines.
				for(int i =serverMessageProcessor.cardRoomMessages.Count-1; i>=0; i--)
				{
					if(serverMessageProcessor.cardRoomMessages[i].cardGameID == ID)
					{
						TSEventSystem.Get().SendMessage(cardGame, TSEventSystem.Direction.ToSubThread,
							serverMessageProcessor.cardRoomMessages[i]);
						serverMessageProcessor.cardRoomMessages.RemoveAt(i);
					}
				}

				// One pump per frame; after Kill, the remaining events and the matching incoming
				// events are still handled once before the loop stops.
				yield return null;
			}

			// Normal end: the battle is unregistered and its instance stopped, as KillThread does
			// for forced stops.
			if(gameplayRooms.ContainsKey(cardGame) == true)
			{
				gameplayRooms.Remove(cardGame);
			}

			if (gameplayRoomsObservers.ContainsKey(cardGame) == true)
			{
				gameplayRoomsObservers.Remove(cardGame);
			}

			if(cardGame!=null)
			{
				cardGame.Kill();
			}
		}

		/// <summary>
		/// Forced stop: halts the pump coroutine first so it cannot touch the instance again, then
		/// unregisters and kills the instance.
		/// </summary>
		private void KillThread(CardGameInstance key)
		{
			if(key!=null)
			{
				if(gameplayRooms.ContainsKey(key) == true)
				{
					if(gameplayRooms[key]!=null)
					{
						StopCoroutine(gameplayRooms[key]);
					}

					gameplayRooms.Remove(key);
				}

				if (gameplayRoomsObservers.ContainsKey(key) == true)
				{
					gameplayRoomsObservers.Remove(key);
				}
				key.Kill();
			}
		}
		

		public bool IsPlayerInCardGame(int playerID)
		{
			if(gameplayRoomsObservers!=null)
			{
				foreach (KeyValuePair<CardGameInstance, List<SPlayer>> entry in gameplayRoomsObservers)
				{
					if ((entry.Value != null) && entry.Value.Find((SPlayer o) => o.ID == playerID) != null)
					{
						return true;
					}
				}
			}

			return false;
		}



		public static SMTM GetTurnManager()
		{
			return Get().turnManager;
		}

		/// <summary>
		/// Prepares and starts a game: picks the world seed, waits for at least one player, applies
		/// god bonuses in new games, orders every client to build the world and waits until all
		/// report ready, then opens the zero turn. The debug seed is used if set, else a random
		/// one, and a loaded save's World.gameSeed overrides both.
		/// </summary>
		public IEnumerator GameInitialization()
		{
			EntityManager.Get().Initialize();

			int worldSeed;

			if (HoneyDebug.Get().worldSeed != 0)
			{
				worldSeed = HoneyDebug.Get().worldSeed;
				UnityEngine.Random.InitState(worldSeed);
			}
			else
			{
				worldSeed = UnityEngine.Random.Range(0,int.MaxValue);
				UnityEngine.Random.InitState(worldSeed);
			}

			if (SaveManager.Get().mode != SaveManager.Mode.None)
			{
				worldSeed = World.gameSeed;
				UnityEngine.Random.InitState(worldSeed);
			}

			// An empty player list is logged, then waited on every frame.
			if(GameInstance.Get().GetPlayers().Count <1)
			{
				Debug.LogError("no players in server manager!");
			}
			while (GameInstance.Get().GetPlayers().Count<1)
			{
				yield return null;
			}

			// Only new games get god bonuses here: each god adds one base point to its own tag and
			// one to each of its domains.
			if (SaveManager.Get().mode == SaveManager.Mode.None)
			{
				foreach (SPlayer sp in GameInstance.Get().GetPlayers())
				{
					if (sp.chosenGod == null)
					{
						Debug.LogError("[ERROR]No proper god selection recorded! -Pre- Alpha state!");
					}
					else
					{
						//Adding attributes from the god
						sp.attributes.AddToBase(sp.chosenGod.Get().tag, FInt.ONE, true, false);//style
						if (sp.chosenGod.Get().domains != null)
						{
							foreach (DBDef.Tag domain in sp.chosenGod.Get().domains)
							{
								sp.attributes.AddToBase(domain, FInt.ONE, true, false);//domain
							}
						}
						//end Adding attributes from the god
					}
				}


			}

			GameObject go = GameObject.Find("World");
			World w = go.GetComponent<World>();

			// The size sent to clients comes from the difficulty settings; the scene's World size
			// is only checked.
			int worldSize = NOGameDifficultySettings.GetInt("UI_WORLD_SIZE");

			if (w.worldSize < 10)
			{
				Debug.LogError("[ERROR]World size is very small! Size " + w.worldSize);
			}

			NOCreatWorld nocw = new NOCreatWorld();
			nocw.worldSeed = worldSeed;
			nocw.worldSize = worldSize;

			PhotonManager.SendToAllPlayers(nocw);

			float timeSinceStart = 0.0f;
			// Waits with no time limit until ready reports reach the player count, logging
			// progress every 20 seconds.
			while(playersWithWorldReady < GameInstance.Get().GetPlayers().Count || GameInstance.Get().GetPlayers().Count <1)
			{
				yield return null;

				timeSinceStart += Time.deltaTime;
				if(timeSinceStart>20.0f)
				{
					Debug.LogWarning(playersWithWorldReady +" out of "+ GameInstance.Get().GetPlayers().Count +" ready!");

					timeSinceStart = 0.0f;
				}
			}

			//A good place for gc
			System.GC.Collect();



			turnManager.OpenState< SMTM_ZeroTurn>(true, null);

			// Cleared so LobbyContinue or SPGameStart can start a later initialization without an
			// error log.
			gameplayInitializationProcess = null;
		}

		/// <summary>
		/// Demo start: spawns the tutorial party for this client and sends every visible map group
		/// to all players.
		/// </summary>
		public void InitializeForDemo()
		{
			EntityManager.Get().Initialize();

			string groupID = "GROUP-TUTORIAL_PLAYER_PARTY";
			DBDef.Group groupData = Globals.GetInstanceFromDB<DBDef.Group>(groupID);

			if (groupData == null)
			{
				Debug.LogError("[ERROR]Group name " + groupID + " cannot be found");
				return ;
			}

			Group newGroup = Group.FactoryFromDBGroup(groupData, RootNetworkManager.GetMyPlayerID(), Vector3i.zero, false, false, true);


			NOVisibleMapGroups nomg = new NOVisibleMapGroups();
			nomg.AddGroups(GameInstance.Get().GetVisibleGroups());


			PhotonManager.SendToAllPlayers((NetworkBase)nomg);
		}

		public static void TrySendClientFoW()
		{
			GameInstance.Get().GetCurentClientFoW().SendIfDirty();
		}
	}





}
