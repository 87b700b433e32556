/*
 * Serializable handles that point to Entity objects by ID. Only entityID is saved; the live object
 * is looked up through EntityManager on first use and cached in reference. EntityReferenceBase
 * lets protobuf-net write either subtype polymorphically under tags 100 and 101. Implicit
 * conversions wrap an entity into a handle and unwrap it back, with ID 0 meaning empty.
 */
using UnityEngine;
using PrinoVio;
using ProtoBuf;


namespace Thea2.Server
{
    [ProtoContract]
    [ProtoInclude(100, typeof(EntityReference))]
    [ProtoInclude(101, typeof(EntityReference<>))]
    public class EntityReferenceBase
    {




    }

    [ProtoContract]
    public class EntityReference : EntityReferenceBase
    {

        [ProtoMember(1)]
        public int entityID = 0;

        /// <summary>
        /// Not serialized, so after a load it stays null until the first Get.
        /// </summary>
        public Entity reference = null;


        /// <summary>
        /// With no cached object and ID 0 this returns null without a lookup. A failed lookup
        /// leaves the cache null, so the next call tries again. The as-cast yields null when the
        /// entity is not a T.
        /// </summary>
        public T Get<T>() where T : Entity
        {

            if (reference == null)
            {
                if (entityID == 0)
                {
                    return null;
                }
                reference = EntityManager.Get().GetEntity<T>(entityID);


            }
            return reference as T;
        }


        public Entity Get()
        {

            if (reference == null)
            {
                if (entityID == 0)
                {
                    return null;
                }
                reference = EntityManager.Get().GetEntity(entityID);


            }
            return reference;
        }


        public static implicit operator Entity(EntityReference d)
        {
            if (d == null)
                return null;

            return d.Get();
        }

        /// <summary>
        /// The handle stores the entity's ID as it is at this moment, alongside the object itself.
        /// </summary>
        public static implicit operator EntityReference(Entity d)
        {
            if (d == null)
            {
                return null;
            }
            return new EntityReference() { entityID = d.ID, reference = d };
        }

        /// <summary>
        /// Returns null whenever nothing is cached, even if entityID is set.
        /// </summary>
        public EntityReference Clone()
        {
            if (reference == null)
                return null;
            return (EntityReference)reference.Clone();
        }

        public static Entity Get(EntityReference r)
        {
            if (r == null) return null;
            return r.Get();
        }

        public static Entity Get<T>(EntityReference<T> r) where  T : Entity
        {
            if (r == null) return null;
            return r.Get() as Entity;
        }
    }

    [ProtoContract]
    public class EntityReference<T> : EntityReferenceBase where T : Entity
    {

        [ProtoMember(1)]
        public int entityID = 0;

        public T reference = null;
       

        /// <summary>
        /// A lookup that returns nothing is logged as an error; ID 0 returns null silently.
        /// </summary>
        public T Get()
        {
            if (reference == null)
            {
                if (entityID == 0)
                {
                    return null;
                }
                reference = (T)EntityManager.Get().GetEntity<T>(entityID);


            }
            if (reference == null)
            {
                Debug.LogError("[ERROR]Reference containers should never be empty!");
            }
            return reference;
        }

        /// <summary>
        /// Also false when the entity still exists but its ID is 0, which is what
        /// EntityManager.UnRegister leaves behind.
        /// </summary>
        public bool Valid()
        {
            T e = Get();
            if (e == null)
                return false;
            if( e.ID == 0)
            {
                Debug.LogWarning("Referenced item is either destroyed or unregistered! " + e);
                return false;
            }
            return true;
        }

        public static implicit operator T(EntityReference<T> d)
        {
            if (d == null)
                return null;

            return d.Get();
        }

        public static implicit operator EntityReference<T>(T d)
        {
            if (d == null)
            {
                return null;
            }
            return new EntityReference<T>() { entityID = d.ID, reference = d };
        }


        public EntityReference<T> Clone()
        {
            if (reference == null)
                return null;
            // Clones the cached entity and wraps the copy through the implicit operator, so the
            // new handle carries the clone's ID.
            return (EntityReference<T>)(reference.Clone() as T);
        }

        /// <summary>
        /// Compares IDs only, so two handles with the same ID are equal even if they cache
        /// different objects; GetHashCode follows the same rule.
        /// </summary>
        public bool Equals(EntityReference<T> x, EntityReference<T> y)
        {
            return x.entityID == y.entityID;
        }


        /// <summary>
        /// A non-generic EntityReference is never equal to this, even when the IDs match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj is EntityReference<T>)
            {
                return Equals(this, obj as EntityReference<T>);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return entityID.GetHashCode();
        }

    }
}
