/*
 * Event that carries one integer, serialized as field 1 of the TSEvent subtype tagged 152.
 */
using ProtoBuf;
using System.Runtime.CompilerServices;

namespace Thea2.Common
{
	[ProtoContract]
	public class TSESimpleInt : TSEvent
	{
		[ProtoMember(1)]
		public int value;

		public TSESimpleInt()
		{
		}
		public TSESimpleInt(TSEvent.Events updateType, int value) : base(updateType)
		{
			this.value = value;
		}
	}
}
