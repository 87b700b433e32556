/*
 * Runs one background worker for AICardPlanner. The thread starts in the constructor and loops,
 * taking nodes from GetWorkerData and sleeping 5 ms when none is queued. Each node is passed, with
 * the planner and this worker's random source, to the function named ProducePlan through
 * Globals.CallFunction.
 */
using System;
using System.Threading;
using Thea2.Common;

namespace Thea2.Server
{
	public class AICardPlannerThread
	{
		private Thread thread;
		private AICardPlanner parent;
		private PrinoVio.MHRandom random;

		public AICardPlannerThread (PrinoVio.MHRandom random, AICardPlanner parent, int ID)
		{
			this.random = random;
			this.parent = parent;

			thread = new Thread (WorkerLoop);
			thread.Name = "PlannerThread" + ID;
			thread.Start ();
		}

		~AICardPlannerThread ()
		{
			Abort ();
		}

		public void Abort ()
		{
			if (thread != null)
			{
				thread.Abort ();
			}
		}

		public void WorkerLoop ()
		{
			// The catch sits outside the loop, so any exception ends this thread; an abort returns
			// quietly, and other exceptions are logged with their failing method or type.
			try
			{
				while (true)
				{
					AICardPlannerNode blockToWorkOn = parent.GetWorkerData ();
					if (blockToWorkOn == null)
					{
						Thread.Sleep (5);
						continue;
					}
					AICardPlannerData data = new AICardPlannerData ();
					data.Initialize (parent, blockToWorkOn, random);
					Globals.CallFunction ("ProducePlan", data);
				}
			}
			catch (Exception e)
			{
				if (e is ThreadAbortException)
				{
					return;
				}
				else if (e is NullReferenceException)
				{
					UnityEngine.Debug.LogError ("[ERROR]" + e + "; Name: " + ((NullReferenceException)e).TargetSite);
				}
				else if (e is System.Reflection.TargetInvocationException)
				{
					UnityEngine.Debug.LogError ("[ERROR]" + e + "; TInv Name: " + ((System.Reflection.TargetInvocationException)e).TargetSite);
				}
				else
				{
					UnityEngine.Debug.LogError ("[ERROR]" + e + "; Type: " + e.GetType ());
				}
			}
		}
	}
}
