/*
 * Carries a ping ID; activation only runs the base order activation.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOPing : NOrder
	{
		[ProtoMember(1)]
		public int pingID;

		public override void Activate (NONetworkOrder source)
		{
			base.Activate(source);
		}
	}	
}
