/*
 * Carries the full set of map groups the client may see and reconciles the client's group records
 * with it. Activation updates groups present in both, destroys and unregisters groups missing from
 * the message, then registers and renders groups that are new.
 */
using System.Collections.Generic;
using ProtoBuf;
using PrinoVio;
using Thea2.Server;
using Thea2.General;
using Thea2.Client;

namespace Thea2.Common
{
	[ProtoContract]
	public class NOVisibleMapGroups : NOrder
    {
        [ProtoMember(1)]
        public NetIndexDictionary groups;
        [ProtoMember(2)]
        public int openGatheringForGroup;

        public NOVisibleMapGroups()
        {
        }

        public void AddGroups(List<ClientGroup> gs)
        {
            // A null or empty dictionary is replaced with a new one before ByDictionary fills it.
            if (NetType.IsNullOrEmpty(groups))
            {
                groups = new NetIndexDictionary();
            }
            Dictionary<int, NetType> distionary = new Dictionary<int, NetType>();
            foreach (ClientGroup item in gs)
            {
                // Keyed by GroupID, so when two groups share an ID the later one wins.
                distionary[item.GroupID] = item;
            }
            groups.ByDictionary(distionary);                        
        }

        public override void Activate(NONetworkOrder source)
		{            
			List<ClientGroup> toDestroy = new List<ClientGroup>();
            foreach (KeyValuePair<int, ClientGroupData> kv in  ClientGroupData.GetAll() )
			{               
				bool found = false;
				// A missing or empty list leaves every known group unmatched, so all of them are
				// destroyed.
				if (!NetType.IsNullOrEmpty(this.groups))
				foreach ( ClientGroup g in this.groups.values )
				{
					if (kv.Value.Get().GroupID == g.GroupID) {
						found = true;
                        bool renderLook = false;
                        // Camping, model and name are compared before SetAttributesFrom overwrites
                        // them, so a change in any of them triggers a model refresh.
                        if( kv.Value.Get().Camping != g.Camping || !NetType.ValueEqual(kv.Value.Get().Model, g.Model) )
                        {
                            renderLook = true;
                        }                        
                        if( kv.Value.Get().Name != g.Name )
                        {
                            renderLook = true;
                        }
                        kv.Value.Get().SetAttributesFrom( g );
                        if( renderLook )
                        {
                            kv.Value.Get().UpdateMapModel(g.Model);
                        }
						break;
					}
				}
                if ( !found )
				{
					// Removal is deferred so ClientGroupData is not changed while GetAll() is
					// being enumerated.
					toDestroy.Add( kv.Value.Get() );
				}
			}
		
			foreach( ClientGroup g in toDestroy )
			{
				g.Destroy();
				ClientGroupData.Remove(g);

                // if selected deselect
                var selected = GroupSelectionManager.Get().GetSelectedGroup();
                if (selected != null && selected.GetID() == g.GroupID)
                {
                    // do not select any other groups, since this group visibiliy was changed
                    GroupSelectionManager.Get().Unselect();
                }
			}
						
			if (!NetType.IsNullOrEmpty(this.groups))
			{
				foreach ( ClientGroup g in this.groups.values )
				{										
                    // Groups matched above are already registered, so only new IDs are added.
                    if( ClientGroupData.GetFor( g.GroupID ) == null ) {
                        ClientGroupData.Add(g);
                        g.UpdateMapModel(g.Model);
                    }
				}
			}

            base.Activate(source);
        }
	}
}
