/*
 * Searches for the best card plays for the side whose turn it is, using a pool of worker threads.
 * Nodes wait in workerBlocks and workers take them through GetWorkerData. ProducePlan, given a
 * node and one exact casting cost, simulates the affordable cards and appends scored results to
 * masterPlan. Start seeds a root node and blocks in MasterUpdate; whenever the queue is empty and
 * all workers are idle, it builds the next generation by re-queuing known nodes at a higher cost,
 * queuing the best new results, or advancing battlefields to later turns. When nothing more gets
 * queued, FindBestPlan picks the winning node and Start returns its chain of plays; blockAccess
 * guards the queue and masterPlanAccess guards masterPlan.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Thea2.Common;

namespace Thea2.Server
{
	public class AICardPlanner
	{
		/// <summary>
		/// Cast to int to set how many turn advances planning runs: Curent (0) plans only the
		/// current turn, and TwoOwnTurns (1) allows one advance through AdvanceToSecondTurn.
		/// </summary>
		public enum PlanningRange
		{
			Curent,
			TwoOwnTurns
		}

		/// <summary>
		/// Scored results of the current generation, filled by ProducePlan under masterPlanAccess
		/// and emptied once a generation has been turned into queued nodes.
		/// </summary>
		public AIPlan masterPlan;

		AICardPlannerNode startPlan;
		List<AICardPlannerThread> workers;
		Queue<AICardPlannerNode> workerBlocks;
		/// <summary>
		/// Nodes handed out by GetWorkerData and not yet finished; ProducePlan lowers it on each
		/// return path, and MasterUpdate only builds a new generation when it is zero.
		/// </summary>
		public int workersAtWork;
		/// <summary>
		/// Raised above zero when ProducePlan finds an affordable card dearer than the cost being
		/// tried, so the next generation retries nodes at a higher cost instead of advancing turns.
		/// </summary>
		public int workersSeeFutureWork;
		/// <summary>
		/// Nodes queued during one Start call; used to re-queue nodes at higher costs and as the
		/// candidate pool for FindBestPlan.
		/// </summary>
		List<AICardPlannerNode> allProcessedNodes = new List<AICardPlannerNode>();
		AICardPlannerNode theBestPlan;
		/// <summary>
		/// Mutex is reentrant for its owning thread, so the master thread can call
		/// AddNodesToProcessBlock while MasterUpdate already holds blockAccess; each WaitOne is
		/// paired with a ReleaseMutex.
		/// </summary>
		public Mutex blockAccess;
		public Mutex masterPlanAccess;

		bool enemyAsRequestingSide;
		/// <summary>
		/// Turn advances still allowed; TriggerNextGenerationOfPlans counts it down before each
		/// advance.
		/// </summary>
		int advancesDuringPlanning;
		int debugPlanCounter;

		public AICardPlanner (int threadCount)
		{
			// The queue and mutexes are built before the workers because each worker thread starts
			// polling GetWorkerData as soon as it is constructed.
			workerBlocks = new Queue<AICardPlannerNode> ();

			blockAccess = new Mutex (false);
			masterPlanAccess = new Mutex (false);


			masterPlan = new AIPlan ();
			// When threadCount is not positive, workers stays null, which the finalizer checks
			// for.
			if (threadCount > 0)
			{
				workers = new List<AICardPlannerThread> ();
				for (int i = 0; i < threadCount; i++)
				{
					workers.Add (new AICardPlannerThread (new PrinoVio.MHRandom (0), this, i));
				}
			}
		}

		~AICardPlanner ()
		{
			if (workers != null)
			{
				foreach (AICardPlannerThread w in workers)
				{
					w.Abort ();
				}
			}
		}

		/// <summary>
		/// Blocks until the search ends and returns the chosen node's plays, or null if no node
		/// qualified. The list is built from that node up toward the root, so the last play comes
		/// first: a node three plays deep yields [third, second, first].
		/// </summary>
		public List<AIPlanAtomic> Start (NetBattlefield startingState, PrinoVio.MHRandom random, PlanningRange planningRange)
		{
			masterPlan = new AIPlan ();
			debugPlanCounter = 0;
			workerBlocks.Clear ();
			workersSeeFutureWork = 0;

			enemyAsRequestingSide = startingState.IsEnemyTurn ();
			advancesDuringPlanning = (int)planningRange;

			startPlan = new AICardPlannerNode ();
			startPlan.finalBattelfield = startingState;
			// The root starts at casting cost 1; RequestorPlanGenerator later raises it to 2 and
			// then 3.
			startPlan.doCastFor = 1;
			startPlan.planValue = float.MinValue;
			theBestPlan = null;

			AddNodeToProcessBlock (startPlan);

			MasterUpdate ();

			allProcessedNodes.Clear ();
			masterPlan.GetWholePlan ().Clear ();

			if (theBestPlan != null)
			{
				List<AIPlanAtomic> playingPlan = new List<AIPlanAtomic> ();
				if (theBestPlan.atomicPlan != null)
				{
					playingPlan.Add (theBestPlan.atomicPlan);
				}
				// Stops below the root, whose atomicPlan is null, so the root adds no play.
				while (theBestPlan.parent != null && theBestPlan.parent.atomicPlan != null)
				{
					theBestPlan = theBestPlan.parent;
					if (theBestPlan.atomicPlan != null)
					{
						playingPlan.Add (theBestPlan.atomicPlan);
					}
				}
				return playingPlan;
			}

			return null;
		}

		/// <summary>
		/// Polls every 5 ms. The queue and idle count are checked again under blockAccess because
		/// GetWorkerData dequeues and counts a worker inside the same lock, so no node can be in
		/// flight unnoticed. The loop ends only when a new generation queues nothing.
		/// </summary>
		void MasterUpdate ()
		{
			while (true)
			{
				bool breakingCondition = false;

				if (workersAtWork == 0)
				{
					blockAccess.WaitOne ();
					if (workerBlocks.Count == 0 && workersAtWork == 0)
					{
						TriggerNextGenerationOfPlans ();
						if (workerBlocks.Count == 0)
						{
							breakingCondition = true;
						}
						else
						{
							masterPlanAccess.WaitOne ();
							masterPlan.GetWholePlan ().Clear ();
							masterPlanAccess.ReleaseMutex ();
						}
					}
					blockAccess.ReleaseMutex ();
				}

				if (breakingCondition)
				{
					break;
				}
				Thread.Sleep (5);
			}
		}

		void TriggerNextGenerationOfPlans ()
		{
			masterPlanAccess.WaitOne ();

			// An empty masterPlan with no dearer cards seen means this phase produced nothing new.
			// The search then advances turns while advancesDuringPlanning allows, and after that
			// picks the best plan; otherwise the results become the next generation.
			if (workersSeeFutureWork == 0 && masterPlan.GetWholePlan ().Count == 0)
			{
				if (advancesDuringPlanning == 2)
				{
					advancesDuringPlanning--;
					AdvanceToOponentTurn ();
				}
				else if (advancesDuringPlanning == 1)
				{
					advancesDuringPlanning--;
					AdvanceToSecondTurn ();
				}
				else
				{
					FindBestPlan ();
				}
			}
			else
			{
				RequestorPlanGenerator ();
			}

			masterPlanAccess.ReleaseMutex ();
		}

		void RequestorPlanGenerator ()
		{
			// Several workers can pass the zero check in ProducePlan before any increment lands,
			// so the counter may exceed 1; counting it down to zero clears every raise.
			while (workersSeeFutureWork > 0)
			{
				Interlocked.Decrement (ref workersSeeFutureWork);
			}

			// Each known node is retried at the next casting cost and dropped after cost 3: a node
			// at 1 is queued at 2, then at 3, and at 4 it stops. This overload does not add the
			// nodes to allProcessedNodes again.
			AddNodesToProcessBlock (allProcessedNodes);

			// Results are sorted and narrowed by SelectAtomicPlansAndTheirCosts; the chosen ones
			// become new nodes starting at cost 1.
			masterPlan.GetWholePlan ().Sort (AIPlanAtomic.Sorter);
			List<AIPlanAtomic> selectedPlans = masterPlan.SelectAtomicPlansAndTheirCosts ();

			if (selectedPlans != null && selectedPlans.Count > 0)
			{
				AddNodesToProcessBlock (selectedPlans, 1);
			}

			masterPlan.GetWholePlan ().Clear ();
		}

		void AddNodeToProcessBlock (AICardPlannerNode node)
		{
			blockAccess.WaitOne ();
			workerBlocks.Enqueue (node);
			allProcessedNodes.Add (node);
			blockAccess.ReleaseMutex ();
		}

		void AddNodesToProcessBlock (List<AIPlanAtomic> nodes, int castingCostAllowed)
		{
			blockAccess.WaitOne ();
			foreach (AIPlanAtomic node in nodes)
			{
				node.processingNode.doCastFor = castingCostAllowed;
				workerBlocks.Enqueue (node.processingNode);
				allProcessedNodes.Add (node.processingNode);
			}
			blockAccess.ReleaseMutex ();
		}

		void AddNodesToProcessBlock (List<AICardPlannerNode> nodes)
		{
			blockAccess.WaitOne ();
			foreach (AICardPlannerNode node in nodes)
			{
				node.doCastFor++;
				if (node.doCastFor <= 3)
				{
					workerBlocks.Enqueue (node);
				}
			}
			blockAccess.ReleaseMutex ();
		}

		/// <summary>
		/// Keeps only the nodes at the ranks given by Fibonacci.GetSequence in a best-first
		/// ordering, skipping ranks past the end of the list. Each kept node restarts at cost 1 and
		/// is queued only if its battlefield advances to the next turn; the others stay as
		/// candidates without further search.
		/// </summary>
		void AdvanceToOponentTurn ()
		{
			allProcessedNodes.Sort (delegate (AICardPlannerNode a, AICardPlannerNode b)
			{
				// The negated comparison sorts by descending GetValue.
				return (-a.GetValue ().CompareTo (b.GetValue ()));
			});

			List<AICardPlannerNode> FibbonatiNodes = new List<AICardPlannerNode> ();
			for (int i = 0; i < Fibonacci.GetSequence().Length; i++)
			{
				int fibNum = Fibonacci.GetSequence() [i];
				if (allProcessedNodes.Count > fibNum)
				{
					FibbonatiNodes.Add (allProcessedNodes[fibNum]);
				}
			}

			allProcessedNodes = FibbonatiNodes;

			blockAccess.WaitOne ();
			foreach (AICardPlannerNode node in allProcessedNodes)
			{
				node.doCastFor = 1;
				if (node.GetBFForNewPlan ().AdvanceBFToNextTurn ())
				{
					workerBlocks.Enqueue (node);
				}
			}
			blockAccess.ReleaseMutex ();
		}

		/// <summary>
		/// Each node evicts its parent from the selection and is added only if none of its children
		/// is already there. With parents listed before their children, as the enqueue methods
		/// append them, only nodes with no processed children remain.
		/// </summary>
		void AdvanceToSecondTurn ()
		{
			List<AICardPlannerNode> speciallySeleceted = new List<AICardPlannerNode> ();

			foreach (AICardPlannerNode crowNode in allProcessedNodes)
			{
				int index = speciallySeleceted.FindIndex (delegate (AICardPlannerNode o)
				{
					return crowNode.parent == o;
				});
				if (index > -1)
				{
					speciallySeleceted.RemoveAt (index);
				}

				if (speciallySeleceted.Find ((o) =>
				{
					return (o.parent == crowNode);
				}) == null)
				{
					speciallySeleceted.Add (crowNode);
				}
			}

			allProcessedNodes = speciallySeleceted;

			foreach (AICardPlannerNode node in speciallySeleceted)
			{
				// Set to 0 because RequestorPlanGenerator increments before queuing, so these
				// nodes are searched from cost 1.
				node.doCastFor = 0;
				// A battlefield on the requesting side's turn is advanced twice, any other once.
				if (((node.GetBFForNewPlan ().IsEnemyTurn () == enemyAsRequestingSide)
				|| (node.GetBFForNewPlan ().IsFriendlyTurn () == !enemyAsRequestingSide)))
				{
					node.GetBFForNewPlan ().AdvanceBFToNextTurn ();
					node.GetBFForNewPlan ().AdvanceBFToNextTurn ();
				}
				else
				{
					node.GetBFForNewPlan ().AdvanceBFToNextTurn ();
				}
			}
			RequestorPlanGenerator ();
		}

		/// <summary>
		/// A node's turn is read from its nearest ancestor without an atomic plan, where its play
		/// chain began. An earlier turn wins outright, and within the same turn the higher GetValue
		/// wins; nodes with no atomic plan or with bfFinalValue at float.MinValue are never chosen.
		/// Example: best at turn 3 worth 10; a turn-3 node worth 12 replaces it, a turn-4 node
		/// worth 50 does not, a turn-2 node worth 1 does.
		/// </summary>
		void FindBestPlan ()
		{
			theBestPlan = null;
			int bestPlanTurn = int.MaxValue;

			foreach (AICardPlannerNode node in allProcessedNodes)
			{
				int nodeTurn = int.MaxValue;
				AICardPlannerNode temp = node;
				if (temp.finalBattelfield != null)
				{
					for (; temp.atomicPlan != null && temp.parent != null; temp = temp.parent)
					{

					}
					nodeTurn = temp.finalBattelfield.CurentTurn;
				}
				if ((theBestPlan == null || ((nodeTurn < bestPlanTurn) || theBestPlan.GetValue () < node.GetValue ())))
				{
					if ((node.atomicPlan != null) && node.atomicPlan.bfFinalValue != float.MinValue && nodeTurn <= bestPlanTurn)
					{
						theBestPlan = node;
						bestPlanTurn = nodeTurn;
					}
				}
			}

			if (CardGameInstance.debugInfo)
			{
				UnityEngine.Debug.Log ("<<<<[START PLAN]>>>>>");
				PrinoVio.MHRandom rand = PrinoVio.MHRandom.FactoryDebugRandom ();
				foreach (AICardPlannerNode node in allProcessedNodes)
				{
					AICardPlannerNode checker = node;
					if (checker == null || checker.atomicPlan == null)
					{
						continue;
					}
					string finalDebug = "[PLAN]" + checker.atomicPlan.bfFinalValue + " for " + checker.atomicPlan.action.GetNetSkill (checker.finalBattelfield).GetOwner (checker.finalBattelfield) + " to position " + checker.atomicPlan.action.CastingPosition + " at turn " + checker.finalBattelfield.CurentTurn+ "\n";
					// Deep-cloned with protobuf so simulating the whole queue for the log leaves
					// the real plan untouched.
					AIPlanAtomic atom1 = (AIPlanAtomic)ProtoBuf.Serializer.DeepClone (checker.atomicPlan);
					finalDebug += "[START VALUE]" + atom1.battelfield.CalculateBattlefieldValue () + "\n";
					finalDebug += atom1.GetStatus ();

					atom1.battelfield.SimulateWholeQueue (rand);
					finalDebug += "[START VALUE]" + atom1.battelfield.CalculateBattlefieldValue () + "\n";
					finalDebug += atom1.GetStatus ();
					UnityEngine.Debug.Log (finalDebug);
				}
				UnityEngine.Debug.Log ("<<<<[END PLAN]>>>>>");
			}
		}

		/// <summary>
		/// Simulates each interesting, affordable card whose cost equals castingCost exactly,
		/// starting from the parent's battlefield, and appends the scored outcomes to masterPlan.
		/// On the enemy's turn player 0 casts; otherwise players 1 and up cast. Each return path
		/// decrements workersAtWork.
		/// </summary>
		public void ProducePlan (AICardPlannerNode parent, int castingCost, PrinoVio.MHRandom random, int stackIterations = 5)
		{
			NetBattlefield parentBF = parent.GetBFForNewPlan ();
			NetCard activePlayer = parentBF.GetCardByID (0);
			bool isEnemyTurn = parentBF.IsEnemyTurn ();
			if (isEnemyTurn)
			{
				if (parentBF.GetPlayerByOrder (0).ApLeft < castingCost)
				{
					Interlocked.Decrement (ref workersAtWork);
					return;
				}
			}
			else
			{
				bool canCastFor = false;
				for (int i = 1; i < parentBF.Players.value.Count; i++)
				{
					if (parentBF.GetPlayerByOrder (i).ApLeft >= castingCost)
					{
						canCastFor = true;
					}
				}
				if (!canCastFor)
				{
					Interlocked.Decrement (ref workersAtWork);
					return;
				}
			}

			List<NetCard> interestingCards = new List<NetCard> ();
			if (isEnemyTurn)
			{
				List<NetCard> allCards = new List<NetCard> (parentBF.GetPlayerByOrder (0).HandCards.value.Count);
				int PoolAP = parentBF.GetPlayerByOrder (0).ApLeft;
				foreach (int cardID in parentBF.GetPlayerByOrder (0).HandCards.value)
				{
					NetCard card = parentBF.GetCardByID (cardID);
					if (card.GetCastingCost () <= PoolAP)
					{
						allCards.Add (card);
					}
				}
				// Called by name through Globals.CallFunction; a result that is not a
				// List<NetCard> becomes null through as, and the call then ends below.
				interestingCards = Globals.CallFunction ("AIPickInterestingCards", allCards, parentBF) as List<NetCard>;
			}
			else
			{
				List<NetCard> allCards = new List<NetCard> ();
				for (int r = 1; r < parentBF.Players.value.Count; r++)
				{
					int PoolAP = parentBF.GetPlayerByOrder (r).ApLeft;
					foreach (int cardID in parentBF.GetPlayerByOrder (r).HandCards.value)
					{
						NetCard card = parentBF.GetCardByID (cardID);
						if (card.GetCastingCost () <= PoolAP)
						{
							allCards.Add (card);
						}
					}
				}
				interestingCards = Globals.CallFunction ("AIPickInterestingCards", allCards, parentBF) as List<NetCard>;
			}


			if (interestingCards == null)
			{
				Interlocked.Decrement (ref workersAtWork);
				return;
			}
			List<NetCard> chosenCards = new List<NetCard> ();
			foreach (NetCard c in interestingCards)
			{
				int cost = c.GetCastingCost ();
				int playerMax = parentBF.GetPlayerByPlayerID (c.PlayerOwnerID).ApLeft;
				if (playerMax >= cost)
				{
					// Only exact-cost cards are tried now. Example: at castingCost 1, a cost-2
					// card whose owner has 3 AP is skipped here but flags future work, so it is
					// tried when the node is re-queued at cost 2.
					if (castingCost == cost)
					{
						chosenCards.Add (c);
					}
					else if (castingCost < cost && workersSeeFutureWork == 0)
					{
						Interlocked.Increment (ref workersSeeFutureWork);
					}
				}
			}

			List<NetSkill> skills = SelectSkillsToCast (chosenCards);

			object simulationResult = SimulateCastingResults (parentBF, skills, random);

			if (simulationResult != null)
			{
				AIPlan subPlan = new AIPlan (simulationResult as Dictionary<NetBattlefield, NetQueueItem>, parent);
				subPlan.CalculateBFValue (random, stackIterations, false);
				masterPlanAccess.WaitOne ();
				masterPlan.GetWholePlan ().AddRange (subPlan.GetWholePlan ());
				masterPlanAccess.ReleaseMutex ();
			}

			Interlocked.Decrement (ref workersAtWork);
			return;
		}

		List<NetSkill> SelectSkillsToCast (List<NetCard> cards)
		{
			List<NetSkill> validSkills = new List<NetSkill> ();
			foreach (NetCard card in cards)
			{
				validSkills.AddRange (card.GetBothRangesSkills ());
				validSkills.AddRange (card.GetSpells ());
			}
			return validSkills;
		}

		/// <summary>
		/// Maps one cloned battlefield per way of casting each skill to the queue item PlayCard
		/// returned. Non-spell skills are tried at each position in a free melee and/or ranged
		/// slot, so a skill of both types can give two branches per position. Spells are played
		/// once without a slot if enough valid targets exist, and the owner's casting cost is
		/// deducted on the clone only.
		/// </summary>
		Dictionary<NetBattlefield, NetQueueItem> SimulateCastingResults (NetBattlefield bf, List<NetSkill> skills, PrinoVio.MHRandom random)
		{
			Dictionary<NetBattlefield, NetQueueItem> bfs = new Dictionary<NetBattlefield, NetQueueItem> ();
			foreach (NetSkill skillToUse in skills)// foreach skill that can be used
			{
				NetCard skillOwner = skillToUse.GetOwner (bf);
				if (!skillToUse.IsCastingSpell ())
				{
					for (int positioning = 0; positioning < bf.BattlefieldSize; positioning++)
					{
						// positioning never reaches BattlefieldSize, so modPos equals positioning.
						int modPos = (positioning) % bf.BattlefieldSize;
						if (skillToUse.IsMeleeType ())
						{
							int slotID = bf.GetMeleeSlot (modPos, skillToUse);
							if (bf.GetCardFromBattleSlot (slotID) == null)
							{
								NetBattlefield futureBF = bf.CloneAndRemember ();
								NetCardPlayerData playerOwner = futureBF.GetPlayerByPlayerID (skillOwner.PlayerOwnerID);
								playerOwner.ApLeft -= skillOwner.GetCastingCost ();
								bfs [futureBF] = futureBF.PlayCard (skillToUse, bf.CurentTurn + skillToUse.GetSkillDelay (skillOwner), slotID, random);
							}
						}
						if (skillToUse.IsRangedType ())
						{
							int slotID = bf.GetRangedSlot (modPos, skillToUse);
							if (bf.GetCardFromBattleSlot (slotID) == null)
							{
								NetBattlefield futureBF = bf.CloneAndRemember ();
								NetCardPlayerData playerOwner = futureBF.GetPlayerByPlayerID (skillOwner.PlayerOwnerID);
								playerOwner.ApLeft -= skillOwner.GetCastingCost ();
								bfs [futureBF] = futureBF.PlayCard (skillToUse, bf.CurentTurn + skillToUse.GetSkillDelay (skillOwner), slotID, random);
							}
						}
					}
				}
				else
				{
					DBDef.Subskill subs = skillToUse.GetSubSkill ();

					List<int> targets = skillToUse.FindValidTargets (bf, -1, null);

					if (targets == null || targets.Count < subs.targets.targetCountRange.minimumCount)
					{
						continue;
					}

					NetBattlefield futureBF = bf.CloneAndRemember ();
					NetCardPlayerData playerOwner = futureBF.GetPlayerByPlayerID (skillOwner.PlayerOwnerID);
					playerOwner.ApLeft -= skillOwner.GetCastingCost ();
					bfs [futureBF] = futureBF.PlayCard (skillToUse, bf.CurentTurn + skillToUse.GetSkillDelay (skillOwner), -1, random);
					if (skillToUse.IsInstantSpell ())
					{
						// Instant spells resolve at once on the clone, so their effect is part of
						// the battlefield being scored.
						futureBF.ResolveLocalStack (random);
					}
				}
			}

			return bfs;
		}

		/// <summary>
		/// Dequeues and counts the worker in the same blockAccess section, which MasterUpdate's
		/// idle check depends on; returns null when the queue is empty.
		/// </summary>
		public AICardPlannerNode GetWorkerData ()
		{
			AICardPlannerNode retValue = null;
			blockAccess.WaitOne ();
			if (workerBlocks.Count > 0)
			{
				Interlocked.Increment (ref workersAtWork);
				Interlocked.Increment (ref debugPlanCounter);
				retValue = workerBlocks.Dequeue ();
			}
			blockAccess.ReleaseMutex ();
			return retValue;
		}

	}
}
