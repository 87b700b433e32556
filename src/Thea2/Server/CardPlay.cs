/*
 * Bundles card and skill integers, a validity flag, a NetQueueItem and an enumerator yielding
 * integer lists.
 */
using System.Collections.Generic;
using Thea2.Common;

namespace Thea2.Server
{
	public struct CardPlay
	{
		public int card;
		public int skill;
		public bool valid;
		public NetQueueItem q;
		public IEnumerator<List<int>> targetEnumerator;
	}
}
