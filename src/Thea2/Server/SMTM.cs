/*
 * Extends StateMachine with one public int field, tunrIndex, starting at zero.
 */
using Thea2.Common;
using PrinoVio;

namespace Thea2.Server
{
	public class SMTM:StateMachine
	{
		public int tunrIndex = 0;

		public SMTM():base () { }
	}
}
