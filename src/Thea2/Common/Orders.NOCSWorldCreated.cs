/*
 * Each activation counts one more player with a ready world on the server, after the base
 * activation has run.
 */
namespace Thea2.Common
{
    using ProtoBuf;
    using PrinoVio;
	using Thea2.Server;

    //from client to server notify
    [ProtoContract]
	public class NOCSWorldCreated : NOrder
	{
		public NOCSWorldCreated() { }

		public override void Activate(NONetworkOrder source)
		{
            base.Activate(source);
			ServerManager.Get().playersWithWorldReady++;
		}
	}
}
