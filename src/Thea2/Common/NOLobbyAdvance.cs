/*
 * Declares an order type with no fields of its own.
 */
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOLobbyAdvance : NOrder
	{
	}	
}
