/*
 * Event that carries one boolean, serialized as field 1 of the TSEvent subtype tagged 151.
 */
using ProtoBuf;
using System.Runtime.CompilerServices;

namespace Thea2.Common
{
	[ProtoContract]
	public class TSESimpleBool : TSEvent
	{
		[ProtoMember(1)]
		public bool b;

		public TSESimpleBool()
		{
		}
		public TSESimpleBool(TSEvent.Events updateType, bool b) : base(updateType)
		{
			this.b = b;
		}
	}
}
