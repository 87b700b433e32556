/*
 * Base for serialized world entities that belong to a group and may be paired one-to-one with
 * another instance through a mutual link. Destroy detaches the entity from its group's lists,
 * breaks the pairing and drops group ownership before the base teardown runs.
 */
using System.Collections.Generic;
using ProtoBuf;
using UnityEngine;

namespace Thea2.Server
{
    [ProtoContract]
    [ProtoInclude(110, typeof(Character))]
    [ProtoInclude(120, typeof(ItemBase))]
    public class EntityInstance : Entity
    {
        [ProtoMember(1)]
        public EntityReference<Group> group;
        [ProtoMember(2)]
        public Attributes attributes;
        [ProtoMember(3)]
        public EntityReference<EntityInstance> superConnection;
        [ProtoMember(4)]
        public bool startingItem;

        public EntityInstance()
        {
        }

        /// <summary>
        /// Equal when the runtime types match and the attribute sets compare equal through
        /// IsEqualBase.
        /// </summary>
        public virtual bool IsAttributeEqual(EntityInstance eb)
        {
            if (GetType() == eb.GetType() && attributes.IsEqualBase(eb.attributes))
                return true;
            return false;
        }
        /// <summary>
        /// Returns false unless a subclass overrides it.
        /// </summary>
        public virtual bool IsStackableEqual(EntityInstance ei)
        {
            return false;
        }

        public override void Destroy()
        {
            // Detaching is skipped for IDs of 0 or below, for missing groups and for groups
            // already being torn down. An item or character still listed by its group is removed
            // there, and that case is logged as an error.
            if (ID > 0 && group != null && group.Get().underDestruction == false) {
                if (this is ItemBase && group.Get().items != null) {
                    CountEntityBase ceb = group.Get().items.Find(o => o.item.Get() == this);
                    if (ceb != null) {
                        Debug.LogError(" destroyed item was owned by the group! id " + ID);
                        group.Get().items.Remove(ceb);
                    }
                }
                if (this is Character && group.Get().characters != null) {
                    EntityReference<Character> refChar = group.Get().characters.Find(o => o.Get() == this);
                    if (refChar != null) {
                        Debug.LogError(" destroyed character was owned by the group! id " + ID);
                        group.Get().characters.Remove(refChar);
                    }
                }
            }
            ClearSuperConnection();
            ClearGroupOwnership();

            base.Destroy();
        }
        public virtual void ClearGroupOwnership()
        {
            group = null;
        }
        public Group GetGroup()
        {
            if (group != null) {
                return group.Get();
            }
            return null;
        }


        /// <summary>
        /// Both sides drop their previous partners first, so no third instance keeps a one-sided
        /// link to either. Passing null only clears this side's pairing.
        /// </summary>
        public void SuperConnectWith(EntityInstance ei)
        {
            ClearSuperConnection();
            if (ei != null) {
                ei.ClearSuperConnection();
                superConnection = ei;
                ei.superConnection = this;
            }
        }

        public void ClearSuperConnection()
        {
            if (superConnection != null) {
                EntityInstance tmp = superConnection.Get();
                // Nulling the field before calling the partner ends the recursion: the partner
                // clears its link back, calls back here, and finds nothing left to clear.
                superConnection = null;
                if (tmp != null) {
                    tmp.ClearSuperConnection();
                }
            }
        }
    }
}
