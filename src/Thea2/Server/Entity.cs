/*
 * Base for server entities that carry an integer ID and register with EntityManager. The protobuf
 * contract includes EntityInstance, Group and Faction, so deep-cloning through the Entity base
 * keeps the subclass. Clone copies an entity, resets its ID, records the library source for
 * ItemBase copies and registers the copy.
 */
using Photon;
using UnityEngine;

using Thea2.Client;
using Thea2.Common;
using DBDef;
using JalveRa;

using ProtoBuf.Serializers;
using ProtoBuf;
using ProtoBuf.Meta;

namespace Thea2.Server
{
    [ProtoContract]
    [ProtoInclude(100, typeof(EntityInstance))]
    [ProtoInclude(200, typeof(Group))]
    [ProtoInclude(300, typeof(Faction))]
    public class Entity
    {
        private int id;
        [ProtoMember(1)] public int ID { get => id; set => id = value; }

        public Entity()
        {

        }

        public virtual void Register()
        {
            EntityManager.Get().Register(this);
        }

        /// <summary>
        /// An ID of 0 is taken as not yet registered; any other value skips registration.
        /// </summary>
        public virtual void RegisterIfNeeded()
        {
            if (ID == 0)
                EntityManager.Get().Register(this);
        }

        public virtual void Unregister()
        {
            EntityManager.Get().UnRegister(this);
        }

        public virtual void Destroy()
        {
            Unregister();
        }

        /// <summary>
        /// The copy's ID is set to 0 before Register. An ItemBase whose librarySource is 0 gives
        /// its own ID to the copy, while a nonzero librarySource is carried over by the deep clone.
        /// For an EntityInstance, attributes.owner is pointed at the new object.
        /// </summary>
        public virtual Entity Clone()
        {
            Entity result = Serializer.DeepClone<Entity>(this);
            result.ID = 0;
            if(this is ItemBase)
            {
                ItemBase item = this as ItemBase;
                if (item.librarySource == 0)
                {
                    (result as ItemBase).librarySource = this.ID;
                }
            }
            result.Register();
            if(result is EntityInstance)
            {
                EntityInstance inst = result as EntityInstance;
                inst.attributes.owner = inst;
            }
            return result;
        }

        /// <summary>
        /// Works like Clone, except that Register and the owner update run only when register is
        /// true. The result is cast with as, giving null if the copy is not a T.
        /// </summary>
        public virtual T Clone<T>(bool register) where T : Entity
        {
            Entity result = Serializer.DeepClone<Entity>(this);
            result.ID = 0;
            if (this is ItemBase)
            {
                ItemBase item = this as ItemBase;
                if (item.librarySource == 0)
                {
                    (result as ItemBase).librarySource = this.ID;
                }
            }
            if (register)
            {
                result.Register();
                if (result is EntityInstance)
                {
                    EntityInstance inst = result as EntityInstance;
                    inst.attributes.owner = inst;
                }
            }
            return result as T;
        }
    }
}
