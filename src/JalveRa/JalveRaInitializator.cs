using PrinoVio;
using UnityEngine;

namespace JalveRa
{
	public class JalveRaInitializator
	{
		public JalveRaInitializator ()
		{
		}

		//Initialization currently is only needed when using hex tools
		public static void Initialize(bool hexTools = false)
		{
			//This is more because of local GSS generation than in general isn't necessary
			if (hexTools) {
				// Same step as MHJListManager.Initialize; calling both with true runs the ring
				// setup twice.
				HexNeighbors.InitializeCircleCenteredRings ();
			}
		}
	}
}
