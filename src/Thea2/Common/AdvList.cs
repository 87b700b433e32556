/*
 * Keeps adventure item lists as integers in one shared index space. AdvListManager registers each
 * entity once and gives it consecutive indexes, one per unit of its count. An AdvList is a set of
 * such indexes with set operations, sorting and trimming. Iterating a list maps its indexes back
 * to ranges, and SplitForIndex carves one index out of a range so Replace can swap a single unit.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PrinoVio;
using Thea2.Server;

namespace Thea2.Common
{
    public class AdvList
    {
        public List<int> itemIndexes = new List<int>();
        public AdvListManager owner;

        public string name;
        public bool globalList;

        public AdvList(string s)
        {
            name = s;
        }

		/// <summary>
		/// Except also removes duplicates from its result, so for this [1,2,2] and b [2,3,3], Add
		/// gives [1,2,2,3], Remove gives [1] and CommonWith gives [2].
		/// </summary>
		public void Add(AdvList b)
		{
			if (b == null)
				return;
			
			itemIndexes.AddRange (b.itemIndexes.Except (itemIndexes));
		}

		public void Remove(AdvList b)
		{
			if (b == null)
				return;

			itemIndexes = itemIndexes.Except (b.itemIndexes).ToList ();
		}

		public void CommonWith(AdvList b)
		{
			if (b == null)
				return;

			itemIndexes = itemIndexes.Intersect (b.itemIndexes).ToList ();
		}

		public int Count()
		{
			return itemIndexes.Count;
		}

		public void SortRandomly()
		{
			// OrderBy computes each random key once, which gives a shuffle of the current indexes.
			itemIndexes = itemIndexes.OrderBy (o => UnityEngine.Random.Range(0f, 1f)).ToList();
		}

		public void Sort(System.Collections.Generic.IComparer<int> comparer)
		{
			itemIndexes.Sort (comparer);
		}

		/// <summary>
		/// Shorter lists stay unchanged.
		/// </summary>
		public void SelectTop(int count)
		{
			if (itemIndexes.Count > count) {
				itemIndexes = itemIndexes.Take (count).ToList ();
			}
		}


		public void Reverse()
		{
			itemIndexes.Reverse ();
		}

		public List<int> GetList()
		{
			return itemIndexes;
		}

        public AdvList Clone(string name)
        {
            return new AdvList(name) {
                owner = owner,
                itemIndexes = new List<int>(itemIndexes)
            };
        }

        public AdvList CloneEmpty(string name)
        {
            return new AdvList(name) {
                owner = owner
            };
        }

		public AdvListItem GetItem(int value)
		{
			return owner.GetItem (value);
		}

		/// <summary>
		/// Works on a copy, so the list may change during a foreach. Each step takes the first
		/// remaining index and consumes every index in its item's range. A single unit or a
		/// complete range yields a null list, and a partial range yields the indexes found: for
		/// range 5..7, [5,6] yields [5,6] and [5,6,7] yields null.
		/// </summary>
		public IEnumerator<Multitype<AdvListItem, List<int>>> GetEnumerator()
		{ 
			List<int> copyItemIndexes = new List<int>(itemIndexes);
			while (copyItemIndexes.Count > 0) { 
				AdvListItem m = owner.GetItem(copyItemIndexes[0]);
				if (m.count == 1) { 
					copyItemIndexes.RemoveAt(0); 
					yield return new Multitype<AdvListItem, List<int>>(m, null);
				} else { 
					List<int> itemIndexesInRange = copyItemIndexes.FindAll(
						o => m.WithinRange(o)
					);
					copyItemIndexes.RemoveAll(
						o => m.WithinRange(o)
					);

					if (itemIndexesInRange.Count == m.count) { 
						yield return new Multitype<AdvListItem, List<int>>(m, null);
					} else { 
						yield return new Multitype<AdvListItem, List<int>>(m, itemIndexesInRange);
					}
				}
			}
		}
    }

    public class AdvListItem
	{ 
		public EntityInstance item;
		public int startIndex, count;

		public AdvListItem()
        {

        }

		/// <summary>
		/// Half-open range: start 5 with count 3 covers 5, 6 and 7.
		/// </summary>
		public bool WithinRange(int i)
        {
			return (i >= startIndex && i < startIndex + count);
		}
	}

    public class AdvListManager
    {
		/// <summary>
		/// Registered entities, their index ranges, single-unit ranges keyed by start index, and
		/// the next unused index.
		/// </summary>
		HashSet<EntityInstance> registeredItems = new HashSet<EntityInstance>();
		List<AdvListItem> adventureItems = new List<AdvListItem>();
		Dictionary<int, AdvListItem> fastReferences = new Dictionary<int, AdvListItem>();

		int freeIndex = 0;

		public AdvListManager()
        {

        }

		public AdvList CreateNewList(string s)
		{ 
			AdvList al = new AdvList(s); 
			al.owner = this;
			return al;
		}
		
		/// <summary>
		/// Accepts a list of character references or of counted entities; any other source logs an
		/// error and returns an empty list.
		/// </summary>
		public AdvList CreateNewList(string s, object source)
		{
			AdvList al = new AdvList(s);
			al.owner = this;
			if (source is List<EntityReference<Character>>) {
				foreach (EntityReference<Character> item in source as List<EntityReference<Character>>) {
					AddItem(item.Get(), al);
				}
			} else if (source is List<CountEntityBase>) {
				foreach (CountEntityBase item in source as List<CountEntityBase>) {
					AddItem(item, al);
				}
            }  else {
                Debug.LogError("[ERROR]list type is not of type which can be processed! " + source);
            }

			return al;
		}
		
		/// <summary>
		/// A character always takes one index and a lookup entry; if it is already registered, the
		/// first range found for it supplies the index.
		/// </summary>
		public void AddItem(Character c, AdvList targetList)
		{
			// the same  item may be added twice so we do not need to worry about this
			if (registeredItems.Contains(c))
            {
				if (targetList != null) { 
					AdvListItem m = adventureItems.Find(o => o.item == c);
					targetList.itemIndexes.Add(m.startIndex);
				}
				return; 
			}

			AdvListItem n = new AdvListItem();
			n.item = c;
			n.startIndex = freeIndex;
			n.count = 1;

			registeredItems.Add (c);
			fastReferences[n.startIndex] = n;
			adventureItems.Add (n);
			freeIndex += n.count;

			if (targetList != null) { 
				targetList.itemIndexes.Add(n.startIndex);
			} 
		}

		/// <summary>
		/// An already registered entity adds up to overrideCount indexes from its ranges in order.
		/// A new one takes overrideCount indexes from freeIndex, e.g. freeIndex 4 and count 3 gives
		/// 4, 5 and 6 and moves freeIndex to 7.
		/// </summary>
		public void AddItem(CountEntityBase c, AdvList targetList, int overrideCount = -1)
		{ 
			if (c == null || c.GetItem() == null) {
				return;
			}

			if (overrideCount < 0) {
				overrideCount = c.count;
			}

			EntityInstance ei = c.GetItem ();

			if (registeredItems.Contains (ei)) {
				if (targetList != null) {
					List<AdvListItem> m = adventureItems.FindAll(o => o.item == ei);
					int remaining = overrideCount;
					foreach (AdvListItem mm in m) {
						// Indexes are taken from the item's ranges, each within its own count,
						// up to overrideCount in total.
						for (int i = 0; i < mm.count && remaining > 0; i++, remaining--) {
							targetList.itemIndexes.Add(mm.startIndex + i);
						}
					}
				}
				return;
			}
			
			AdvListItem n = new AdvListItem();
			n.item = ei;
			n.startIndex = freeIndex;
			n.count = overrideCount;
			
			registeredItems.Add (ei);

			freeIndex += n.count;
			adventureItems.Add (n);

			if (n.count == 1) {
				fastReferences[n.startIndex] = n;
			}
			
			if (targetList != null) { 
				for (int i = 0; i < n.count; i++) {
					targetList.itemIndexes.Add(n.startIndex + i);
				}
			} 
		}

		/// <summary>
		/// Tries the single-unit lookup first, then scans all ranges; returns null when no range
		/// holds the index.
		/// </summary>
		public AdvListItem GetItem(int indexTypeID)
		{
			if (fastReferences.ContainsKey(indexTypeID)) {
				return fastReferences[indexTypeID];
			}
			
			foreach (AdvListItem aai in adventureItems) {
				if (aai.WithinRange(indexTypeID)) {
					return aai;
				}
			}
			
			return null;
		}

        /// <summary>
        /// When the stack has several units and its entity is new, the other count-1 units are
        /// registered as a new range in no list. The slot at placementIndex then becomes a single
        /// index pointing at the new entity.
        /// </summary>
        public void Replace(CountEntityBase c, int placementIndex)
        {
            if (c.count > 1) {
                AddItem(c, null, c.count - 1);
            }

            AdvListItem aai = SplitForIndex(placementIndex);
            aai.item = c.GetItem();
        }

		/// <summary>
		/// Splits the range holding idx into up to three parts and drops the original. Start 10,
		/// count 5 and idx 12 give 10..11, 13..14 and the single index 12, which is returned. No
		/// lookup cleanup is needed, because only single-unit ranges ever enter fastReferences.
		/// </summary>
		public AdvListItem SplitForIndex(int idx)
		{ 
			AdvListItem aai = GetItem(idx);
			if (aai.count == 1) 
				return aai;

			if (idx > aai.startIndex)
			{ 
				AdvListItem aai2 = new AdvListItem(); 
				aai2.startIndex = aai.startIndex; 
				aai2.item = aai.item; 
				aai2.count = idx - aai.startIndex; 
				adventureItems.Add(aai2);
				if (aai2.count == 1) {
					fastReferences[aai2.startIndex] = aai2;
				}
			}
			
			if (idx < aai.startIndex + aai.count - 1)
			{ 
				AdvListItem aai2 = new AdvListItem(); 
				aai2.startIndex = idx + 1; 
				aai2.item = aai.item; 
				aai2.count = aai.count - (aai2.startIndex - aai.startIndex);
				adventureItems.Add(aai2);
				if (aai2.count == 1) {
					fastReferences[aai2.startIndex] = aai2;
				}
			}
            
			AdvListItem aai3 = new AdvListItem();
			aai3.startIndex = idx; 
			aai3.item = aai.item; 
			aai3.count = 1; 
			adventureItems.Add(aai3);
			if (aai3.count == 1) {
				fastReferences[aai3.startIndex] = aai3;
			}
			
			adventureItems.Remove(aai);
			
			return aai3; 
		}
    }
}
