using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Thea2.Server
{
    /// <summary>
    ///  <para>AdvReferenceList provides a save container for EntityInstances.</para>
    /// </summary>
    // Reference list for EntityInstances
    public class AdvReferenceList
    {
        // local member index list
        List<int> listOfIndexes;
        // Iterator reference list
        public AdvReferenceListCore parentCore;
        /// <summary>
        /// GetEnumerator reads this flag. Add and Remove set it on the other list so their foreach
        /// gets core indexes instead of entities, then reset it to false.
        /// </summary>
        private bool indexEnumerator;

        // Constructor from Core
        public AdvReferenceList(AdvReferenceListCore parentCore)
        {
            this.parentCore = parentCore;
            // The index list comes from the static pool and is marked as owned by this core.
            listOfIndexes = parentCore.GetListInt();
        }

        // Returns the list of entities
        public List<int> GetList()
        {
            return listOfIndexes;
        }

        // Adds a number of entities to an existing list, not a nw list
        public void AddFromGroup(EntityInstance ei, int count)
        {
            parentCore.AddFromGroup(ei, count, this);
        }

        // Returns the core index at specified list index
        int GetCoreIndexAt(int key)
        {
            // The local index must be positive
            if (key < 0)
            {
                // A negative key logs and yields -1, which the core indexer then rejects by
                // throwing. Keys at or past Count throw from the List indexer.
                Debug.LogError("[ERROR]Negative Index!");
                return -1;
            }

            //get Core index
            return listOfIndexes[key];
        }

        // Sends the instance at an index from core
        public EntityInstance this[int key]
        {
            get
            {
                int index = GetCoreIndexAt(key);
                // The index points into the shared core list, and several reference lists can hold
                // the same core index, so the setter changes the entity seen by all of them.
                return parentCore[index];
            }
            set
            {
                int index = GetCoreIndexAt(key);
                parentCore[index] = value;
            }
        }

        // Returns the count of entities
        public int Count()
        {
            return listOfIndexes.Count;
        }

        // Clones this reference list
        public AdvReferenceList Clone()
        {
            AdvReferenceList clone = new AdvReferenceList(this.parentCore);

            clone.parentCore = parentCore;
            clone.listOfIndexes = parentCore.GetListInt();
            // The clone has its own index list but shares the core, so both lists see the same
            // entities.
            clone.listOfIndexes.AddRange(listOfIndexes);

            return clone;
        }

        // Returns a ref list with the same core
        public AdvReferenceList CloneEmpty()
        {
            AdvReferenceList clone = new AdvReferenceList(this.parentCore);

            clone.parentCore = parentCore;
            clone.listOfIndexes = parentCore.GetListInt();

            return clone;
        }

        // Iterator of the entities
        public IEnumerator GetEnumerator()
        {
            if (indexEnumerator)
            {
                return GetCoreIndexEnumerator();
            }
            else
            {
                return GetEntityEnumerator();
            }
        }

        // returns the enumerator for raw accessing (the numbers)
        public IEnumerator GetCoreIndexEnumerator()
        {
            foreach (int index in listOfIndexes)
            {
                yield return index;
            }
        }

        // Returns enumerator for entity access
        public IEnumerator GetEntityEnumerator()
        {
            foreach (int index in listOfIndexes)
            {
                yield return parentCore[index];
            }
        }

        // Performs list Add and Remove operation from another reference list
        public void Add(AdvReferenceList ar)
        {
            // Indexes are copied as they are, duplicates included, so ar must share this list's
            // core. Example: this [0,2] plus ar [2,3] gives [0,2,2,3].
            ar.indexEnumerator = true;
            foreach (int index in ar)
            {
                listOfIndexes.Add(index);
            }
            ar.indexEnumerator = false;
        }
        public void Remove(AdvReferenceList ar)
        {
            // Each index in ar removes one occurrence only, and missing ones are skipped. Example:
            // this [2,2,5] minus ar [2] gives [2,5].
            ar.indexEnumerator = true;
            foreach (int index in ar)
            {
                // avoid null removals
                int i = listOfIndexes.IndexOf(index);
                if (i >= 0)
                {
                    listOfIndexes.RemoveAt(i);
                }
            }
            ar.indexEnumerator = false;
        }
        public void RemoveInverse(AdvReferenceList ar)
        {
            List<int> tempRemove = new List<int>(this.listOfIndexes.Count);
            ar.indexEnumerator = true;
            foreach (int index in ar)
            {
                int i = listOfIndexes.IndexOf(index);
                if (i >= 0)
                {
                    tempRemove.Add(index);
                }
            }
            ar.indexEnumerator = false;

            this.listOfIndexes = tempRemove;
        }
        public void RemoveAt(int index)
        {
            // Removes by position in this list only. The core entry stays in place.
            listOfIndexes.RemoveAt(index);
        }
    }

    /// <summary>
    ///  <see cref="AdvReferenceList"/> Core class containing persistent list of Entity Instances
    /// </summary>
    /// <remarks>
    ///  Uses a list of index to handle access to a persistent list of EntityInstances
    /// The list should be destroyed on return!
    /// </remarks>
    public class AdvReferenceListCore
    {
        // List of all entities this class references
        List<EntityInstance> listOfReferences;

        // A set containing references of all the EntityInstances this reference List has
        HashSet<EntityInstance> referencedInstances = new HashSet<EntityInstance>();

        // Cached reference lists
        static System.Collections.Generic.Dictionary<List<EntityInstance>, object> cachedCoreLists = new Dictionary<List<EntityInstance>, object>();
        /// <summary>
        /// Pools of lists shared by all cores. A null value marks a list as free, and a non-null
        /// value is the poolOwner of the core that owns it. The pools hold that token, not the
        /// core, so an unused core is still collected and its destructor frees its lists.
        /// </summary>
        static System.Collections.Generic.Dictionary<List<int>, object> cachedLists = new Dictionary<List<int>, object>();
        readonly object poolOwner = new object();

        // Constructor
        public AdvReferenceListCore()
        {
            Initialize();
        }

        // Destructor
        ~AdvReferenceListCore()
        {
            lock (cachedLists)
            {
                // Hands the pooled lists back by clearing them and setting their owner to null.
                if (listOfReferences != null)
                {
                    cachedCoreLists[listOfReferences] = null;

                    listOfReferences.Clear();
                }

                foreach (var key in new List<List<int>>(cachedLists.Keys))
                {
                    if (cachedLists[key] == poolOwner)
                    {
                        key.Clear();
                        cachedLists[key] = null;
                    }
                }
            }
        }

        private void Initialize()
        {
            lock (cachedLists)
            {
                // Get cached list
                foreach (var itemsCore in cachedCoreLists)
                {
                    if (itemsCore.Value == null)
                    {
                        listOfReferences = itemsCore.Key;
                        cachedCoreLists[itemsCore.Key] = poolOwner;
                        return;
                    }
                }
                // Create new list if there are no cached list
                List<EntityInstance> evReferences64 = new List<EntityInstance>(64);
                listOfReferences = evReferences64;
                cachedCoreLists[evReferences64] = poolOwner;
            }
        }

        /// <summary>
        /// Returns a reference to generic list avaible in the static cache
        /// </summary>
        public List<int> GetListInt()
        {
            lock (cachedLists)
            {
                foreach (var items in cachedLists)
                {
                    if (items.Value == null)
                    {
                        // Returning right after claiming the list keeps the loop from going on over a
                        // changed dictionary.
                        cachedLists[items.Key] = poolOwner;
                        return items.Key;
                    }
                }

                // No free list is left, so a new one with capacity 64 is registered to this core.
                List<int> evIndexes64 = new List<int>(64);
                cachedLists[evIndexes64] = poolOwner;
                return evIndexes64;
            }
        }

        // Adds an entity to requesting list and to the core
        public void AddFromGroup(EntityInstance ei, int count, AdvReferenceList requestingList)
        {
            // Verify that adding a value is what we want
            if (ei == null || count <= 0 || requestingList == null)
            {
                // A null entity, a count of zero or less, or a null list adds nothing.
                Debug.LogError("[ERROR]Registration of the invalid object, or non existing list");
                return;
            }

            // To lighten memory load, check if there is a reference in the list
            bool referenceExists = referencedInstances.Contains(ei);

            // When ei is already in the core, the slots holding it are reused, up to count.
            // Example: ei at slots 1 and 4 with count 3 gives local 1, 4 and one new slot;
            // count 1 gives 1 only.
            if (referenceExists)
            {
                // scroll through existing EntityInstances and see where its located at in the core list
                for (int i = 0; i < listOfReferences.Count && count > 0; i++)
                {
                    if (listOfReferences[i] == ei)
                    {
                        // Add the index to the local list
                        requestingList.GetList().Add(i);
                        count--;
                    }
                }
            }
            else
            {
                // The first sighting is recorded so later calls reuse its slots instead of
                // appending copies.
                referencedInstances.Add(ei);
            }

            // Create new core entities 
            for (int i = 0; i < count; i++)
            {
                // Add Entity to core list
                listOfReferences.Add(ei);

                // Add the Core reference to local list
                requestingList.GetList().Add(listOfReferences.Count - 1);
            }
        }

        // Returns an Entity at a index in the core list
        public EntityInstance this[int key]
        {
            get
            {
                return listOfReferences[key];
            }
            set
            {
                listOfReferences[key] = value;
            }
        }
    }
}
