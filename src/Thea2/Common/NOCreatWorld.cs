/*
 * On activation opens the load screen first, then finds the scene object named "World" and builds
 * the world from the received seed and size before running the base activation.
 */
using ProtoBuf;
using UnityEngine;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using Thea2.Client;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOCreatWorld : NOrder
	{
		[ProtoMember(1)]
		public int worldSeed;
		[ProtoMember(2)]
		public int worldSize;

		public override void Activate (NONetworkOrder source)
		{								
            UIManager.Open<ScreenBase>(Load.GetLoadScreenName(), UIManager.Layer.Standard);
			GameObject world = GameObject.Find("World");
			World realWorld = world.GetComponent<World>();
			realWorld.CreateWorld( this.worldSeed, this.worldSize );    
            base.Activate(source);
		}
	}	
}
