/*
 * Builds and caches, once per database type, the inheritance graph of its entries from each
 * entry's parents array. The constructor maps direct parents, inverts them into direct children,
 * then walks both maps to fill full ancestor and descendant sets, with and without the entry
 * itself. The static lookups read that cached instance, while ancestor counts, the sorted order
 * and root distances are computed on first request and then kept.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using System;
using DBDef;

namespace Thea2.Common
{
	public class DBTypeUtils<T> where T : DBClass
	{
		Dictionary<T, HashSet<T>> children = new Dictionary<T, HashSet<T>>();
		Dictionary<T, HashSet<T>> parents = new Dictionary<T, HashSet<T>>();
		Dictionary<T, HashSet<T>> childrenWithSelf = new Dictionary<T, HashSet<T>>();
		Dictionary<T, HashSet<T>> parentsWithSelf = new Dictionary<T, HashSet<T>>();
		Dictionary<T, List<T>> directChildren = new Dictionary<T, List<T>>();
		Dictionary<T, List<T>> directParents = new Dictionary<T, List<T>>();
		Dictionary<T, int> distanceToRoot = new Dictionary<T, int>();
		Dictionary<object, int> numberOfParents = new Dictionary<object, int>();
		List<T> parentSortedType = new List<T>();

		/// <summary>
		/// Keyed by typeof(T), so each T gets one instance, created on its first Get.
		/// </summary>
		static Dictionary<Type, object> instance = new Dictionary<Type, object>();

		DBTypeUtils()
		{
			List<T> all = Globals.GetTypeFromDB<T>();
			if (all == null)
				return;

			// Entries must expose a public field named parents; if its value is not a T[], the as
			// cast yields null and the entry counts as having no parents.
			FieldInfo parentsField = typeof( T ).GetField( "parents" );
			if (parentsField == null)
			{
				Debug.LogError( "[ERROR]No field type for parents in type " + typeof( T ) );
				return;
			}

			foreach (T item in all)
			{
				T[] itemParents = parentsField.GetValue( item ) as T[];
				directParents[item] = itemParents != null ? new List<T>( itemParents ) : null;
			}

			foreach (T item in all)
			{
				List<T> itemParents = directParents[item];
				if (itemParents == null)
					continue;

				foreach (T parent in itemParents)
				{
					if (!directChildren.ContainsKey( parent ))
						directChildren[parent] = new List<T>();
					directChildren[parent].Add( item );
				}
			}

			// Traversal lists can repeat an entry that is reached along several paths, and copying
			// them into HashSets drops the repeats. Example: D with parents B and C, both children
			// of A, lists B, C, A, A as its ancestors.
			foreach (T item in all)
			{
				List<T> found = new List<T>();
				TraverseTree( item, directChildren, found );
				children[item] = new HashSet<T>( found );
				childrenWithSelf[item] = new HashSet<T>( found );
				childrenWithSelf[item].Add( item );

				found = new List<T>();
				TraverseTree( item, directParents, found );
				parents[item] = new HashSet<T>( found );
				parentsWithSelf[item] = new HashSet<T>( found );
				parentsWithSelf[item].Add( item );
			}

			// This list starts null. InitializeSortedTypes is the only place that orders it,
			// and GetParentSortedType calls that only while the list is null.
			parentSortedType = null;
		}

		public static DBTypeUtils<T> Get()
		{
			Type key = typeof( T );
			if (!instance.ContainsKey( key ))
				instance[key] = new DBTypeUtils<T>();
			return instance[key] as DBTypeUtils<T>;
		}

		public void InitializeSortedTypes()
		{
			List<T> all = Globals.GetTypeFromDB<T>();
			parentSortedType = new List<T>( all );
			// Negating the comparison sorts by descending ancestor count, so roots, with zero
			// ancestors, end up last. List.Sort is not stable, so entries with equal counts come
			// in no fixed order.
			parentSortedType.Sort( ( t1, t2 ) =>
			{
				int count1 = GetNumberOfParents( t1 );
				int count2 = GetNumberOfParents( t2 );
				return -count1.CompareTo( count2 );
			} );
		}

		void TraverseTree(T item, Dictionary<T, List<T>> source, List<T> container)
		{
			if (source == null)
				return;

			List<T> next = source.ContainsKey( item ) ? source[item] : null;
			if (next == null || next.Count == 0)
				return;

			// The 1000-entry cap ends the walk when a cycle among parents would otherwise recurse
			// without end.
			if (container.Count > 1000)
			{
				Debug.LogError( "[ERROR]seems like endless loop in tags!" );
				return;
			}

			container.AddRange( next );
			foreach (T n in source[item])
			{
				if (container.Count > 1000)
					return;
				TraverseTree( n, source, container );
			}
		}

		/// <summary>
		/// Counts edges up to a root by always taking the first listed parent, so an entry with
		/// several parents is measured along one path only. For example, C under B under A gives 2,
		/// and the result is cached per entry.
		/// </summary>
		public static int StepsToRoot(T o)
		{
			DBTypeUtils<T> utils = Get();
			if (!utils.distanceToRoot.ContainsKey( o ))
			{
				T current = o;
				int steps = 0;
				while (current != null)
				{
					List<T> up;
					if (!utils.directParents.TryGetValue( current, out up ) || up == null || up.Count == 0)
						break;

					steps++;
					current = up[0];

					if (steps > 1000)
						break;
				}

				// Past 1000 steps the chain is treated as a loop and 0 is stored.
				if (steps > 1000)
				{
					Debug.LogError( "[ERROR]Possibly loop detected after 1000 steps over parents!!!" );
					steps = 0;
				}
				utils.distanceToRoot[o] = steps;
			}
			return utils.distanceToRoot[o];
		}

		/// <summary>
		/// Counts all ancestors, not just direct parents, and caches the count; this is the key
		/// InitializeSortedTypes sorts by.
		/// </summary>
		public static int GetNumberOfParents(T o)
		{
			DBTypeUtils<T> utils = Get();
			if (!utils.numberOfParents.ContainsKey( o ))
				utils.numberOfParents[o] = GetParentsOf( o ).Count;
			return utils.numberOfParents[o];
		}

		public static List<T> GetParentSortedType()
		{
			DBTypeUtils<T> utils = Get();
			if (utils.parentSortedType == null)
				utils.InitializeSortedTypes();
			return utils.parentSortedType;
		}

		/// <summary>
		/// Returns the stored set itself, so changes a caller makes to it show in every later
		/// lookup; entries without a key give null.
		/// </summary>
		public static HashSet<T> GetChildrenOf(T t)
		{
			DBTypeUtils<T> utils = Get();
			if (utils.children.ContainsKey( t ))
				return utils.children[t];
			return null;
		}

		public static HashSet<T> GetParentsOf(T t)
		{
			DBTypeUtils<T> utils = Get();
			if (utils.parents.ContainsKey( t ))
				return utils.parents[t];
			return null;
		}

		/// <summary>
		/// Of the entry and its ancestors, the one with the fewest parents (a root), taken from
		/// the end of the sorted list; null for an entry that is not in the database.
		/// </summary>
		public static T GetMostParentOf(T t)
		{
			Get();
			// Example: with A the root, B under A and C under B, the sorted list is C, B, A, and
			// for C the last member of its line in that list is A.
			List<T> sorted = GetParentSortedType();
			HashSet<T> line = GetParentsWithSelf( t );
			if (line != null)
				return sorted.FindLast( o => line.Contains( o ) );
			return null;
		}

		public static HashSet<T> GetChildrenWithSelf(T t)
		{
			// Checked first because a null key makes Dictionary.ContainsKey throw.
			if (t == null)
				return null;

			DBTypeUtils<T> utils = Get();
			if (utils.childrenWithSelf.ContainsKey( t ))
				return utils.childrenWithSelf[t];
			return null;
		}

		public static HashSet<T> GetParentsWithSelf(T t)
		{
			DBTypeUtils<T> utils = Get();
			if (utils.parentsWithSelf.ContainsKey( t ))
				return utils.parentsWithSelf[t];
			return null;
		}

		public static T Get(string name)
		{
			return Globals.GetInstanceFromDB<T>( name );
		}

		public static T Get(Enum e)
		{
			return Globals.GetInstanceFromDB<T>( e );
		}
	}
}
