/*
 * Builds a serializable snapshot of one character's attribute change log and base values, and on
 * activation stores it in the per-character attribute log table under that character's ID.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using System.Collections.Generic;
using Thea2;
using Thea2.Client;
using Thea2.General;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOAttributeFinalLog : NOrder
	{
		[ProtoMember(1)]
		public int ownerCharacter;
		[ProtoMember(2)]
		public List<Multitype<long, DBReference<DBDef.Tag>, FInt, bool>> log;
		[ProtoMember(3)]
		public NetDictionary<DBReference<DBDef.Tag>, FInt> baseValues;

        public NOAttributeFinalLog()
        {

        }

		/// <summary>
		/// Copies each changesLog entry into a new tuple and deep-clones the base attributes
		/// through protobuf, so later edits to a's dictionary do not reach this order; a
		/// non-character owner only logs an error and leaves every field at its default.
		/// </summary>
		public NOAttributeFinalLog(Attributes a)
		{						
			if( !(a.owner.Get() is Character ) )
			{
				Debug.LogError("[ERROR]attribute change log should be send only for characters!");
				return;
			}
			this.ownerCharacter = a.owner.Get().ID;
			this.log = new List<Multitype<long, DBReference<DBDef.Tag>, FInt, bool>>();
			if( a.changesLog != null ) 
			{
				foreach( var d in a.changesLog )
				{
					this.log.Add( new Multitype<long, DBReference<DBDef.Tag>, FInt, bool>(d.t0, d.t1, d.t2, d.t3 ));
				}
			}
			this.baseValues = ProtoBuf.Serializer.DeepClone<NetDictionary<DBReference<DBDef.Tag>,FInt>>( a.baseAttributes );

		}

		public override void Activate(NONetworkOrder source)
		{
			// Replaces any earlier log stored for the same character.
			FSMCoreGame.GetCaracterAttributeLog()[this.ownerCharacter] = this;							
			base.Activate (source);
		}
	}	
}
