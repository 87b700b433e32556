/*
 * Builds and delivers the opening state of a trade inside an adventure event. CollectData turns
 * the player's adventure list and the trader's group into client entity lists, and merges repeated
 * items into single entries with counts. On the client, Activate opens the Trade screen on top of
 * the event screen and passes it this order, which the screen then reads.
 */
namespace Thea2.Common
{
    using System.Collections.Generic;
	using ProtoBuf;
	using PrinoVio;
	using Thea2.Client;
	using Thea2.Server;
	using UnityEngine;
	using UnityEngine.UI;

	using DB = DBDef;
	using Server = Thea2.Server;

	[ProtoContract]
	public class NOAdventureTrade : NOrder
	{
		[ProtoMember(1)]
		public ClientEntityList playerList;

		[ProtoMember(2)]
		public ClientEntityList traderList;

		[ProtoMember(3)]
		public int startingBalance;   // for GUI: coin display

		[ProtoMember(4)]
		public int controllingPlayer;

        [ProtoMember(5)]
        public string traderProfile;

		public NOAdventureTrade()
		{
		}

		/// <summary>
		/// Either list stays null when its source is null.
		/// </summary>
		public void CollectData(AdvList player, Server.Group trader)
		{
			this.playerList = CollectFromList(player);
			this.traderList = CollectFromGroup(trader);
		}

        private ClientEntityList CollectFromGroup(Server.Group g)
        {
			ClientEntityList list = null;
            if (g != null)
            {
                list = new ClientEntityList();
                list.entities = new List<ClientEntity>();
                if (g.characters != null)
                {
                    // Characters are added first and then the group's items, each item wrapped
                    // with the same two true flags.
                    foreach (EntityReference<Character> item in g.characters)
                    {
                        ClientEntity e = new ClientEntityCharacter(item.Get());
                        list.GetEntities().Add(e);
                    }
                }
                if (g.items != null)
                {
                    foreach (CountEntityBase item in g.items)
                    {
						ClientEntity e = new ClientEntityItem(item, true, true);
						list.GetEntities().Add(e);
                    }
                }
            }
            return list;
        }

        private ClientEntityList CollectFromList(AdvList source)
        {
			ClientEntityList list = null;
			if (source != null)
            {
				// Entries that share an item ID are merged into one with a count, so three list
				// entries for item 7 become one entry with count 3. Only ItemBase entries are
				// counted up this way; any other entry whose ID is already present overwrites the
				// stored one with a count of 1.
				Dictionary<int, Multitype<int, EntityInstance>> combinedItems = new Dictionary<int, Multitype<int, EntityInstance>>();
                List<int> p = source.GetList();
                foreach (var item in p)
                {
                    AdvListItem ai = source.GetItem(item);
                    if (ai.item is ItemBase && combinedItems.ContainsKey(ai.item.ID))
                    {
                        combinedItems[ai.item.ID].t0++;
                    }
                    else
                    {
                        combinedItems[ai.item.ID] = new Multitype<int, EntityInstance>(1, ai.item);
                    }
                }
				list = new ClientEntityList();
				list.entities = new List<ClientEntity>();
				foreach (var item in combinedItems)
				{
					// Characters are wrapped as characters; anything else is wrapped as an item
					// together with its merged count.
					if (item.Value.t1 is Character)
					{
						ClientEntity e = new ClientEntityCharacter(item.Value.t1 as Character);
						list.GetEntities().Add(e);
					}
					else
					{
						ClientEntity e = new ClientEntityItem(item.Value.t1 as ItemBase, item.Value.t0, true, true);
						list.GetEntities().Add(e);
					}
				}
			}
			return list;
		}

		public override void Activate(NONetworkOrder source)
		{
            var core = UIManager.GetScreenByClass<ResolveEvent>();
            // A missing event screen is only logged; the Trade screen is still opened, with core
            // passed as null.
            if(core == null)
            {
                Debug.LogError("[ERROR]Expected Resolve Event screen to be open at this stage!");
            }
            var trade = UIManager.Open<Client.Trade>(UIManager.Layer.Standard, core);
            trade.InitializeWithData(this);
		}
	}
}
