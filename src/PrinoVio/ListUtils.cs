/*
 * Adds List helpers: building a list of a runtime type, filtering and sorting through static
 * methods looked up by name, shuffling, and picking a random item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Thea2.Common;

namespace PrinoVio
{
    public static class ListUtils
    {
        /// <summary>
        /// Builds List&lt;t&gt; through reflection and returns it as object, since the element type
        /// is known only at run time.
        /// </summary>
        public static object CreateListOfType(Type t)
        {
            Type genericListType = typeof(List<>);
            Type combinedType = genericListType.MakeGenericType(t);
            ConstructorInfo constructor = combinedType.GetConstructor(Type.EmptyTypes);
            return constructor.Invoke(new object[] { });
        }

        public static List<T> FilterByMethod<T>(this List<T> target, string methodName, string addPrefix = null)
        {
            if (addPrefix != null)
            {
                methodName = addPrefix + methodName;
            }

            // The named method is invoked statically with each item and must return bool; if no
            // method is found, an unfiltered copy is returned.
            MethodInfo mi = Globals.GetFunction(methodName);
            if (mi != null)
            {
                return target.FindAll(x => (bool)mi.Invoke(null, new object[] { x }));
            }
            else
            {
                return new List<T>(target);
            }
        }

        public static void SortByMethod<T>(this List<T> target, string methodName, string addPrefix = null)
        {
            if (addPrefix != null)
            {
                methodName = addPrefix + methodName;
            }

            MethodInfo mi = Globals.GetFunction(methodName);
            if (mi != null)
            {
                // The named method acts as comparer, taking two items and returning an int;
                // without it the list stays as it is.
                target.Sort((x, y) => (int)mi.Invoke(null, new object[] { x, y }));
            }
        }

        public static void Shuffle<T>(this List<T> list)
        {
            if(list == null || list.Count < 1)
            {
                return;
            }
            int n = list.Count;
            // Fisher–Yates shuffle: Unity's integer Random.Range excludes its upper bound, so j
            // runs from i to n-1 and an item may stay in place.
            for (int i = 0; i < n - 1; i++)
            {
                var j = UnityEngine.Random.Range(i, n);
                T temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }

        public static T GetRandom<T>(this List<T> list)
        {
            if (list.Count == 0)
            {
                return default(T);
            }
            if (list.Count == 1)
            {
                return list[0];
            }
            var rand = UnityEngine.Random.Range(0, list.Count);
            return list[rand];
        }
    }
}
