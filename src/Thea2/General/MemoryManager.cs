using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Thea2.General
{
    /// <summary>
    /// Keeps the engine objects made at run time for one game (terrain meshes and materials, the
    /// world and fog-of-war data textures, chunk objects), which nothing else would free, and
    /// destroys them all when the game is left (FSMGameClearup calls ClearGameplay).
    /// Registering from a worker thread is allowed.
    /// </summary>
    public static class MemoryManager
    {
        private static readonly object sync = new object();
        private static HashSet<Object> gameplay = new HashSet<Object>(new SameObject());

        /// <summary>A Texture2D, Material, Mesh or GameObject to destroy on ClearGameplay; null is ignored.</summary>
        public static void Register(Object o)
        {
            if (ReferenceEquals(o, null))
            {
                return;
            }
            lock (sync)
            {
                gameplay.Add(o);
            }
        }

        /// <summary>Destroys every registered object that still exists and forgets them all.</summary>
        public static void ClearGameplay()
        {
            List<Object> toDestroy;
            lock (sync)
            {
                toDestroy = new List<Object>(gameplay);
                gameplay.Clear();
            }
            foreach (Object o in toDestroy)
            {
                // Unity's null: objects destroyed elsewhere (e.g. with their scene) are skipped.
                if (o != null)
                {
                    Object.Destroy(o);
                }
            }
        }

        /// <summary>Identity, not Unity's equality (under which all destroyed objects are equal).</summary>
        private class SameObject : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(Object o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }
    }
}
