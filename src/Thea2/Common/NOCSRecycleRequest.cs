/*
 * Recycles count units of a crafted item, passing the two client-sent percentages to Recycle. The
 * request is ignored unless the ID resolves to an ItemCrafted that has recipe ingredients and
 * belongs to a group.
 */
using ProtoBuf;
using Thea2.Server;
using UnityEngine;
using PrinoVio;

namespace Thea2.Common
{
    [ProtoContract]
    public class NOCSRecycleRequest : NOrder
    {
        [ProtoMember(1)]
        public int item;
        [ProtoMember(2)]
        public int count;
        [ProtoMember(3)]
        public int percentageOfRes1;
        [ProtoMember(4)]
        public int percentageOfRes2;

        public NOCSRecycleRequest()
            : base()
        {
        }

        public override void Activate(NONetworkOrder source)
        {
            base.Activate(source);

            ItemCrafted ic = EntityManager.Get<ItemCrafted>(item, true);

            if (ic != null && ic.recipeIngreadients != null && ic.GetGroup() != null)
            {
                ic.Recycle(count, percentageOfRes1, percentageOfRes2);
            }
        }
    }
}
