/*
 * Runs the main in-game map state. While it is active it exposes itself through a static instance,
 * listens for new-turn and move notifications, and keeps adventure and trade invitations in event
 * buckets that GetInvitation and GetTradeInvitation drain for the HUD. Each frame, once the world
 * is ready and no screen is open, OnUpdate turns mouse input into selection, entering move mode,
 * route planning, and move or embark requests sent to the server. MoveMode computes the reachable
 * area and PlanMove computes the path; a move click trims that path to the reachable area before
 * sending it. OnExit clears the shared collections and the instance, so the static getters must
 * only run while this state is active.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using Thea2.Common;
using PrinoVio;

namespace Thea2.Client
{
	[ActionCategory(ActionCategory.StateMachine)]
	public class FSMCoreGame : StateBaseFSM
	{
		/// <summary>
		/// Set in OnEnter and cleared in OnExit. The static getters and TryToOpenAdventure
		/// dereference it, so they must only be called while this state is active.
		/// </summary>
		private static FSMCoreGame instance;

		/// <summary>
		/// Holds the last NONewTurn received. It stays null until the first turn arrives, and
		/// NewTurn relies on that to force camera centering once.
		/// </summary>
		private NONewTurn turnData;

		/// <summary>
		/// Holds the route from the latest PlanMove. It is null when no route was found, and after
		/// OnExit.
		/// </summary>
		private List<Vector3i> lastMovementPath;

		/// <summary>
		/// Holds the hexes the selected group can reach with its movement points, computed when
		/// move mode is switched on. A click uses it to cut the planned path before sending.
		/// </summary>
		private List<Vector3i> lastMovementAreaAvailable;

		private bool moveMode;
		
		/// <summary>
		/// Each of these flags is set when a message arrives and cleared only when its getter finds
		/// nothing left to hand out.
		/// </summary>
		private bool invitationRecived;
		private bool tradeInvitationRecived;

		public bool tutorialMode = false;
		/// <summary>
		/// TryToOpenAdventure shows only the first entry. The list is cleared on exit rather than
		/// replaced.
		/// </summary>
		private List<NOAdventureStatus> adventuresWaiting = new List<NOAdventureStatus>();

		private Dictionary<int, NOAttributeFinalLog> characterAttributeLog = new Dictionary<int, NOAttributeFinalLog>();
		
		/// <summary>
		/// Raised by SeasonChanged and lowered only once the season screen actually opens.
		/// </summary>
		public bool showSeasonScreen = false;

		public override void OnEnter()
		{
			base.OnEnter();
			instance = this;
			// Any positive Tutorial value turns tutorial mode on.
			tutorialMode = Globals.GetDynamicData<int>("Tutorial") > 0;

			MHEventSystem.RegisterListener<NONewTurn>(NewTurn, this);
			MHEventSystem.RegisterListener<NOMove>(GroupMoved, this);

			// Master invitations are collected into a bucket with no callback, unlike the two
			// below, which also notify this state on arrival.
			MHEventSystem.RegisterEventBucket<NOAdventureInvitationMaster>(this, null);
			MHEventSystem.RegisterEventBucket<NOAdventureInvitation>(this, InvitationFeedback);
			MHEventSystem.RegisterEventBucket<NOTradeRequest>(this, TradeRequest);
		}

		private void InvitationFeedback(object o)
		{
			// The flag is set even when the HUD cannot show the invitation now, so a later
			// GetInvitation call can still pick it up.
			invitationRecived = true;
			if (HUD.Get() != null && !ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) && !ClientManager.BusyByFlag(ClientManager.EBusy.CoopTrade))
			{
				HUD.Get().DisplayInvitationIfCan();
			}
		}

		/// <summary>
		/// For each entry HandleBucket passes, ret becomes that entry. Any still-queued entries
		/// with the same advIndex are then removed and the last match is kept, so duplicates for
		/// one adventure collapse into one result.
		/// </summary>
		public static NOAdventureInvitation GetInvitation()
		{
			if (Get() != null && Get().invitationRecived)
			{
				NOAdventureInvitation ret = null;
				MHEventSystem.HandleBucket<NOAdventureInvitation>(delegate(object data, object rec)
				{
					ret = data as NOAdventureInvitation;
					List<Multitype<string, object, object>> events = MHEventSystem.PeekOnBucket<NOAdventureInvitation>(Get());
					if(events != null && events.Count > 0)
					{
						for(int i = 0; i < events.Count; ++i)
						{
							NOAdventureInvitation it = events[i].t1 as NOAdventureInvitation;
							if(it != null && it.advIndex == ret.advIndex)
							{
								MHEventSystem.RemoveInBucket(events[i], Get());
								ret = it;
							}
						}
					}
				}, Get());

				// A null result means nothing was queued, so the flag drops until the next
				// invitation arrives.
				if (ret == null)
				{
					Get().invitationRecived = false;
				}

				return ret;
			}
			return null;
		}

		private void TradeRequest(object o)
		{
			// A trade invitation is held back while an adventure invitation is waiting. Adventure
			// invitations are held back during a co-op trade instead.
			tradeInvitationRecived = true;

			if(HUD.Get() != null && !ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen) && !ClientManager.BusyByFlag(ClientManager.EBusy.InvitationWaiting))
			{
				HUD.Get().DisplayTradeInvitationIfCan();
			}
		}

		/// <summary>
		/// Returns whatever HandleBucket last passed. Unlike GetInvitation, it does not merge
		/// duplicates.
		/// </summary>
		public static NOTradeRequest GetTradeInvitation()
		{
			if (Get() != null && Get().tradeInvitationRecived)
			{
				NOTradeRequest ret = null;
				MHEventSystem.HandleBucket<NOTradeRequest>(delegate(object data, object rec)
				{
					ret = data as NOTradeRequest;
				}, Get());

				if (ret == null)
				{
					Get().tradeInvitationRecived = false;
				}

				return ret;
			}
			return null;
		}

		public override void OnExit()
		{
			base.OnExit();

			ClientGroupData.Cleanup();
			
			adventuresWaiting.Clear();

			characterAttributeLog.Clear();

			lastMovementPath = null;
			lastMovementAreaAvailable = null;

			// Cleared last, so the static getters no longer reach this state.
			instance = null;
		}

		public static FSMCoreGame Get()
		{
			return instance;
		}

		public static NONewTurn GetTurnData()
		{
			return Get().turnData;
		}

		public static Dictionary<int, NOAttributeFinalLog> GetCaracterAttributeLog()
		{
			return Get().characterAttributeLog;
		}

		public static List<NOAdventureStatus> GetAdventuresWaiting()
		{
			return Get().adventuresWaiting;
		}

		public void BusyStateTest()
		{
			// A waiting adventure, or the season board, is offered only when no screen occupies
			// the UI.
			if (!ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen))
			{
				TryToOpenAdventure();
			}
		}

		private void NewTurn(object sender, object e)
		{
			// Force focus on main city at load (the camera should already be in place at 0,0, so we do not start the Selection transition)
			if (turnData == null)
			{
				GroupSelectionManager.Get().forceCameraCenter = true;
			}
			
			// A sender that is not a NONewTurn leaves turnData null, which forces centering again
			// on the next turn.
			turnData = sender as NONewTurn;

			ClientDayCycle.UpdateLighting();

			WorldUIMarkerManager.Get().UpdateResources();
		}

		private void GroupMoved(object sender, object e)
		{
			NOMove data = sender as NOMove;
			// Re-running selection on the moved group refreshes it after the move. Moves of other
			// groups are ignored.
			if (GroupSelectionManager.Get().GetSelectedGroup() != null && GroupSelectionManager.Get().GetSelectedGroup().GetID() == data.group)
			{
				GroupSelectionManager.Get().Select(GroupSelectionManager.Get().GetSelectedGroup());
			}
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			// Nothing runs until the world is ready, marker updates included.
			if (!World.IsReady())
			{
				return;
			}

			if (!ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen))
			{
				// The hovered hex is computed every frame, even without a click, because
				// highlighting and route planning below also use it.
				Vector3 pos = World.GetClickWorldPosition();
				Vector3i hexClick = HexCoordinates.GetHexCoordAt(pos);

				if (!UIManager.IsOverUI())
				{
					// Attack mode
					bool attackMode = false;
					// Releasing the right button with one of your own groups selected counts as a
					// click. The right press switched move mode on and planned a route, so the
					// release sends that route.
					if (Input.GetMouseButtonUp(1) && GroupSelectionManager.Get().GetSelectedGroup() != null &&
					    GroupSelectionManager.Get().GetSelectedGroup().GetOwnerID() == General.RootNetworkManager.GetMyPlayerID())
					{
						attackMode = true;
					}

					if (attackMode || Input.GetMouseButtonDown(0))
					{
						Debug.Log("Click position: " + pos + " / " + hexClick);

						// In move mode, any click tries an embark or a move and then leaves move
						// mode. Outside move mode, the click selects the cell.
						if (moveMode)
						{
							// If we are embarking or doing something different from moving
							if (WaterEmbark.Get().EmbarkLocation(hexClick))
							{
								ClientGroupData group = GroupSelectionManager.Get().GetSelectedGroup();
								if (group != null)
								{
									PhotonManager.SendToServer(
										new NOCSEmbarkRequest
										{
											group = group.GetID(),
											position = hexClick,
										});
								}
							}
							// Move the group somewhere
							else if (!ClientManager.BusyByFlag(ClientManager.EBusy.EndingTurn))
							{
								ClientGroupData group = GroupSelectionManager.Get().GetSelectedGroup();
								if (group != null)
								{
									// A one-hex path is only the start hex, so an actual move
									// needs at least two.
									if(lastMovementPath != null && lastMovementPath.Count > 1)
									{
										var sendPath = new List<Vector3i>(lastMovementPath);
										{
											if(lastMovementAreaAvailable != null)
											{
												// The path is cut at the first hex outside the
												// reachable area. Example: for path [a,b,c,d] with d
												// unreachable, [a,b,c] is sent. If b is unreachable,
												// only [a] is left and nothing is sent.
												for (int i = 0; i < sendPath.Count; ++i)
												{
													if (!lastMovementAreaAvailable.Contains(sendPath[i]))
													{
														sendPath.RemoveRange(i, sendPath.Count - i);
														break;
													}
												}
											}
										}

										if (sendPath.Count > 1)
										{
											PhotonManager.SendToServer(new NOCSRequestMove
											{
												group = group.GetID(),
												path = sendPath
											});
										}
									}
									
								}
								else
								{
									Debug.LogError("[ERROR]Order to move NULL group!");
								}
							}

							// Move mode ends even when nothing was sent.
							MoveMode(false);
						}
						else
						{
							// Select
							MHEventSystem.TriggerEvent(EventNames.ClickOnCell, this, hexClick);
							GroupSelectionManager.Get().Select(hexClick);
						}
					}

					// Move mode
					if (Input.GetMouseButtonDown(1) && GroupSelectionManager.Get().GetSelectedGroup() != null &&
					    GroupSelectionManager.Get().GetSelectedGroup().GetOwnerID() == General.RootNetworkManager.GetMyPlayerID() &&
					    !GroupSelectionManager.Get().GetSelectedGroup().Get().Camping &&
					    !GroupSelectionManager.Get().GetSelectedGroup().Get().Settlement)
					{
						HUD.Get().CloseRadialMenu();

						Get().MoveMode(true);
					}

					TerrainMarkers.Highlight(hexClick);

					// Try to plan a route
					if (moveMode && GroupSelectionManager.Get().GetSelectedGroup() != null)
					{
						// The route is replanned every frame toward the hovered hex, so a click
						// sends the path planned for the cursor's position on the previous frame.
						PlanMove(GroupSelectionManager.Get().GetSelectedGroup().GetPos(), hexClick);
					}
				}

				// Re select previous group
				if (Input.GetKeyDown(KeyCode.Space))
				{
					GroupSelectionManager.Get().Select(GroupSelectionManager.Get().GetSelectedGroup(), true);
				}
			}

			// Markers update on every frame the world is ready, even while a screen is open.
			TerrainMarkers.GetInstance().UpdateMarkers();
		}

		public void MoveMode(bool value)
		{
			// Switching on needs a selected group, because its position and movement points are
			// read without a null check.
			if (value)
			{
				ClientGroupData selected = GroupSelectionManager.Get().GetSelectedGroup();
				// Movement points are cast to int for the area search.
				SearcherData sd = new SearcherData(selected.GetPos(), (int)selected.Get().Mp);
				lastMovementAreaAvailable = Searcher.FindArea(sd);
				DBDef.Tag ship = DBDef.TAG.SHIP;

				TerrainMarkers.ShowMovementArea(lastMovementAreaAvailable);

				// Embark markers appear only when the group has movement left and at least one
				// entity has a final attribute whose key resolves to the SHIP tag.
				if (selected.Get().Mp > 0 && selected.Entities != null && selected.Entities.Find(o => o.Attributes.Final.Keys.Find(k => k.Get() == ship) != null) != null)
				{
					WaterEmbark.Get().ShowEmbarkMarkers(selected.GetPos());
				}
			}
			else
			{
				TerrainMarkers.HidePath(true);

				TerrainMarkers.HideMovementArea();
				
				WaterEmbark.Get().ClearEmbarks();
			}

			// The marker manager is told only when the value actually changes, so repeated calls
			// with the same value do not notify it again.
			if (moveMode != value)
			{
				WorldUIMarkerManager.MovementMode(value);
			}

			moveMode = value;
		}

		public void PlanMove(Vector3i from, Vector3i to)
		{
			SearcherData sd = new SearcherData(from, to);
			// Unowned groups (OwnerID -1) block the route, except on the start and goal hexes, so
			// a route can begin at the group and end on a target.
			sd.invalidLocations = GetVisibleObstacles(from, to);
			lastMovementPath = Searcher.FindPath(sd);

			if (lastMovementPath != null)
			{
				TerrainMarkers.ShowPath(lastMovementPath);
			}
			else
			{
				TerrainMarkers.HidePath(true);
			}
		}

		public HashSet<Vector3i> GetVisibleObstacles(Vector3i ignorePointA, Vector3i ignorePointB)
		{
			HashSet<Vector3i> obstacles = new HashSet<Vector3i>();

			foreach (var it in ClientGroupData.GetAll())
			{
				if (it.Value.Get().OwnerID == -1 &&
				    it.Value.Get().Position != ignorePointA &&
				    it.Value.Get().Position != ignorePointB)
				{
					obstacles.Add(it.Value.Get().Position);
				}
			}

			return obstacles;
		}

		public static void TryToOpenAdventure()
		{
			// When nothing is waiting, it falls back to the season board.
			if (Get().adventuresWaiting == null || Get().adventuresWaiting.Count == 0)
			{
				TryToOpenSeasonBoard();
				return;
			}

			// Outside tutorial mode, the invitation popup is closed first.
			if (!Get().tutorialMode)
				HUD.Get().CloseInvitation();

			ResolveEvent instance;
			// While a screen is open, an already open ResolveEvent screen is reused instead of
			// opening a new one. If none is found, nothing is shown.
			if (ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen))
			{
				instance = UIManager.GetScreenByClass<ResolveEvent>();
			}
			else
			{
				instance = UIManager.Open<ResolveEvent>(UIManager.Screen.ResolveEvent, UIManager.Layer.Standard);
			}

			if (instance != null)
			{
				instance.UpdateData(Get().adventuresWaiting[0]);
			}
		}

		public static void TryToOpenSeasonBoard()
		{
			// The board waits while any screen is open. showSeasonScreen stays set, so a later
			// TryToOpenAdventure with an empty queue opens it.
			if (Get().showSeasonScreen && !ClientManager.BusyByFlag(ClientManager.EBusy.ScreenOpen))
			{
				UIManager.Open<SeasonInfo>(UIManager.Layer.Standard);

				Get().showSeasonScreen = false;
			}
		}

		public static void SeasonChanged()
		{
			// Marks the board as due and tries to show it immediately.
			Get().showSeasonScreen = true;

			TryToOpenSeasonBoard();
		}
	}
}
