/*
 * Protobuf base for research artifact records with two subtypes, tagged 100 and 101. Subtypes may
 * override GetDI, which returns null here.
 */
using UnityEngine;
using PrinoVio;

namespace Thea2
{
	namespace Common
	{
        [ProtoBuf.ProtoContract]
        [ProtoBuf.ProtoInclude(100, typeof(ResearchArtifactsTerrain))]
        [ProtoBuf.ProtoInclude(101, typeof(ResearchArtifactsCreatures))]
		public class ResearchArtifactsBase
		{
			public enum Status
			{
				None,
				Found,
				Researched,
				MAX
			};

			[ProtoBuf.ProtoMember(1)]
			public Status status;

            public virtual DBDef.DescriptionInfo GetDI() { return null; }
		}
    }
}
