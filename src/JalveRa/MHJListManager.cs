using PrinoVio;
using UnityEngine;

namespace JalveRa
{
	public class MHJListManager
	{
		public MHJListManager ()
		{
		}

		//Initialization currently is only needed when using hex tools
		public static void Initialize(bool hexTools = false)
		{
			//This is more because of local GSS generation than in general isn't necessary
			if (hexTools) {
				// Only the hex tools need setup; without the flag this does nothing.
				HexNeighbors.InitializeCircleCenteredRings ();
			}
		}
	}
}
