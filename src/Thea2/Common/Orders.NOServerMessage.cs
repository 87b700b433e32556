/*
 * Delivers a server notice to the client as one enum value and reacts to it on activation. When
 * world creation completes, the client reports loading as finished and replies to the server. A
 * new turn refreshes the visible area and, if no group is selected, selects the local player's
 * first group. None, MAX or any other value is logged as unknown.
 */
namespace Thea2.Common
{
    using System.Collections.Generic;
    using ProtoBuf;
    using PrinoVio;
	using Thea2.Client;
	using Thea2.General;
	using Thea2.Server;

	//from server vers
	[ProtoContract]
	public class NOServerMessage : NOrder
	{
		[ProtoMember(1)]
		public Message message = Message.None;

		public enum Message
		{
			None = 0,
			WorldCreationComplete,
			NewTurnStarted,

			/// <summary>
			/// MAX comes after the real messages and falls to the unknown-message branch in
			/// Activate.
			/// </summary>
			MAX
		}

		public NOServerMessage()
		{
		}
		public NOServerMessage(Message m)
		{
			this.message = m;
		}

		public override void Activate(NONetworkOrder source)
		{
			switch (this.message)
			{
				case Message.WorldCreationComplete:
                    MHEventSystem.TriggerEvent(EventNames.LoadingProgress,this, Load.CreationStates.Finished);

                    // respond to server so it can count clients that have finished world creation
					NOCSClientMessage resp = new NOCSClientMessage(NOCSClientMessage.Message.WorldCreationCompleteRecived);
					PhotonManager.SendToServer(resp);
					break;
				case Message.NewTurnStarted:
                    // The visible area is refreshed before the selection check, so it is updated
                    // on every new turn.
                    FOVShaderParams.GetInstance().UpdateVisibleArea();
                    // give some kind of selection
                    if (GroupSelectionManager.Get().GetSelectedGroup() == null)
                    {
                        List<ClientGroupData> groups = ClientGroupData.GetPlayerGroups(RootNetworkManager.GetMyPlayerID());
                        // With no groups for this player, the selection stays empty.
                        if (groups.Count > 0)
                        {
                            GroupSelectionManager.Get().Select(groups[0]);
                        }
                    }

                    break;

				default:
					UnityEngine.Debug.LogError("[ERROR]Server message is unknown");

					break;
			}
		}
	}
}
