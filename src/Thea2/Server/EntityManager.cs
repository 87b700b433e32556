/*
 * Process-wide registry that maps integer IDs to Entity objects, using two dictionaries chosen by
 * the sign of the ID. Negative IDs live in library, which is not serialized; zero and positive IDs
 * live in gameplayLibrary, which protobuf saves together with the minIndex counter. Register hands
 * out fresh IDs from the counter, while Apply and RegisterPostLoad restore a loaded state. Lookups
 * route by sign and create the dictionaries on demand; ID 0 means unregistered.
 */
using System.Collections.Generic;
using UnityEngine;
using PrinoVio;
using Thea2.Common;
using ProtoBuf;

namespace Thea2.Server
{
    [ProtoContract]
    public class EntityManager
    {
        /// <summary>
        /// Created lazily by Get(); Clear leaves this object in place and only resets its fields.
        /// </summary>
        public static EntityManager instance = null;

        /// <summary>
        /// Not a ProtoMember, so its entries are not serialized and Apply does not replace them.
        /// </summary>
        private NetDictionary<int, Entity> library;
        [ProtoMember(1)]
        private NetDictionary<int, Entity> gameplayLibrary;

        /// <summary>
        /// Last ID handed out. It is saved so that a loaded game goes on numbering after the
        /// highest ID already in use.
        /// </summary>
        [ProtoMember(2)]
        public int minIndex = 0;



        public static EntityManager Get()
        {
            if (instance == null)
            {
                instance = new EntityManager();
            }
            return instance;
        }

        /// <summary>
        /// Copies the deserialized dictionary reference and counter into the singleton; library
        /// stays as it was.
        /// </summary>
        public static void Apply(EntityManager em)
        {
            EntityManager.Get().gameplayLibrary = em.gameplayLibrary;
            EntityManager.Get().minIndex = em.minIndex;
        }

        public static Entity Get(int entityID, bool reportMissing = true)
        {
            return Get().GetEntity(entityID, reportMissing);
        }

        public static T Get<T>(int entityID, bool reportMissing = true) where T : Entity
        {
            return Get().GetEntity(entityID, reportMissing) as T;
        }

        /// <summary>
        /// gameplayLibrary becomes null here, and the next Initialize call replaces it with an
        /// empty dictionary.
        /// </summary>
        public static void Clear()
        {
            Get().gameplayLibrary = null;
            Get().minIndex = 0;
        }

        /// <summary>
        /// Pre-increment: if minIndex is 41, this returns 42 and minIndex becomes 42.
        /// </summary>
        public int ProduceID()
        {
            return ++minIndex;

        }

        /// <summary>
        /// Only entities with ID 0 are accepted; any other ID is logged and the call returns
        /// without changes.
        /// </summary>
        public void Register(Entity e)
        {
            if( e.ID != 0)
            {
                Debug.LogError("[ERROR]registration of the entity which have already ID!");
                return;
            }
            e.ID = ProduceID();
            if(e is EntityInstance)
            {
                EntityInstance i = e as EntityInstance;
                if(i.attributes != null)
                {
                    // Sets the attributes' back-link to the instance that owns them.
                    i.attributes.owner = i;
                }
            }
            // Needed because Clear or Apply may have left a dictionary null.
            Initialize();
            if (e.ID < 0)
            {
                library[e.ID] = e;
            }
            else
            {
                gameplayLibrary[e.ID] = e;
            }
        }
        /// <summary>
        /// Stores an entity under the ID it already has, without touching minIndex, and replaces
        /// any entry with the same ID.
        /// </summary>
        public void RegisterPostLoad(Entity e)
        {
            Initialize();
            if (e.ID < 0)
            {
                library[e.ID] = e;
            }
            else
            {
                gameplayLibrary[e.ID] = e;
            }
        }


        /// <summary>
        /// Passes every Group in the gameplay dictionary to GameInstance.RegisterGroup; the
        /// dictionary must already exist, for example after Apply.
        /// </summary>
        public void RegisterGroupsPostLoad()
        {
            foreach (KeyValuePair<int, Entity> i in gameplayLibrary)
            {
                if (i.Value is Group)
                    GameInstance.Get().RegisterGroup(i.Value as Group);
            }
        }

        /// <summary>
        /// Removes the entity from the dictionary chosen by the sign of its ID and resets the ID to
        /// 0 only when an entry was found. An EntityInstance that still points to a group is
        /// logged, but it is unregistered anyway.
        /// </summary>
        public void UnRegister(Entity e)
        {

            if (e.ID != 0)
            {
                if (e.ID < 0)
                {
                    if (library.ContainsKey(e.ID))
                    {
                        library.Remove(e.ID);
                        e.ID = 0;
                    }
                }
                else
                {
                    if (gameplayLibrary.ContainsKey(e.ID))
                    {
                        gameplayLibrary.Remove(e.ID);
                        e.ID = 0;
                    }
                }
            }

            if (e is EntityInstance)
            {
                EntityInstance i = e as EntityInstance;
                if (i.group != null && i.group.Get() != null)
                {
                    Debug.LogError("Item destroyed owned by group " + i.group.Get().groupName);
                }
            }
        }

        public T GetEntity<T>(int id) where T : Entity
        {
            return GetEntity(id, true) as T;
        }

        /// <summary>
        /// Routes by sign and returns null for an unknown ID, logging the miss when reportMissing
        /// is set.
        /// </summary>
        public Entity GetEntity(int id, bool reportMissing = true)
        {
            Initialize();
            if (id < 0)
            {
                if (library == null)
                {
                    library = new NetDictionary<int, Entity>(); // this is strange. Library should be initialized.

                }


                if (library.ContainsKey(id))
                {
                    return library[id];
                }
            }
            else
            {
                if (gameplayLibrary == null)
                {
                    gameplayLibrary = new NetDictionary<int, Entity>(); // this is strange. Library should be initialized.

                }


                if (gameplayLibrary.ContainsKey(id))
                {
                    return gameplayLibrary[id];
                }
            }
            if (reportMissing)
            {
                Debug.LogError("[ERROR]Non existing item referenced! in gameplayLibrary with count: " + gameplayLibrary.Count + " for ID: " + id);
            }
            return null;
        }

        /// <summary>
        /// Same sign routing as GetEntity, but it answers yes or no and never logs.
        /// </summary>
        public bool HaveEntity(int id)
        {
            Initialize();
            if (id < 0)
            {
                if (library == null)
                {
                    library = new NetDictionary<int, Entity>(); // this is strange. Library should be initialized.

                }


                if (library.ContainsKey(id))
                {
                    return true;
                }
            }
            else
            {
                if (gameplayLibrary == null)
                {
                    gameplayLibrary = new NetDictionary<int, Entity>(); // this is strange. Library should be initialized.

                }


                if (gameplayLibrary.ContainsKey(id))
                {
                    return true;
                }
            }

            return false;
        }

        public void Initialize()
        {
            if (library == null)
            {
                library = new NetDictionary<int, Entity>();
            }

            if (gameplayLibrary == null)
            {
                gameplayLibrary = new NetDictionary<int, Entity>();
            }
        }

        /// <summary>
        /// Returns the live dictionary, so changes made through it affect the registry directly.
        /// </summary>
        public NetDictionary<int, Entity> GetGameplayDictionary()
        {
            return gameplayLibrary;
        }

    }
}
