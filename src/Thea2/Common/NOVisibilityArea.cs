using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using Thea2.Client;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOVisibilityArea : NOrder
	{
		private ClientFoW clientFoW;
		
		[ProtoMember(1)]
		public ClientFoW ClientFoW 
		{
			get {
				return this.clientFoW;
			}
			set {
				if (this.clientFoW != value)	
				{					
					MarkLivingObjectsDirty();
				}
				this.clientFoW = value;
			}
		}
		
		// Modified items must be removed and can only be created once per message of this type (since they use a key that is constant)
		public override string GetKeyID()
		{
			return this.GetType().ToString();
		}
		
		public override bool SupportDelta()
		
		{
			return true;
		}
		
		/// <summary>
		/// Base activation is not called.
		/// </summary>
		public override void Activate( NONetworkOrder source )
		{
			FOVShaderParams.GetInstance().UpdateDiscoveredArea( this.ClientFoW );	

		}
	}	
}
