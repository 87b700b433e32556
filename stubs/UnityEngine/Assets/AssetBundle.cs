using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unity asset bundles cannot be read here. LoadFromFile gives null (and logs an error) when the file is missing
    /// or is not a bundle, as Unity does; for a real bundle file it gives an EMPTY bundle (no asset names, LoadAsset
    /// null) and logs a warning, unless a host mounted contents for that path:
    ///   AssetBundle.Mount(string path, IDictionary&lt;string, Object&gt; assets)
    /// makes LoadFromFile(path) return a bundle with those assets (keys are asset paths such as
    /// "assets/icons/sword.png"; GetAllAssetNames lists them lowercased, LoadAsset finds them by path or by file name
    /// without extension, ignoring case). A path can be loaded only once until its bundle is unloaded.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<string, Dictionary<string, Object>> s_Mounted = new Dictionary<string, Dictionary<string, Object>>();
        private static readonly HashSet<string> s_Loaded = new HashSet<string>();

        private readonly string m_Path;
        private readonly List<KeyValuePair<string, Object>> m_Assets = new List<KeyValuePair<string, Object>>();
        private bool m_Unloaded;

        private AssetBundle(string path) { m_Path = path; }

        private static string Key(string path) { return Path.GetFullPath(path); }

        /// <summary>Host API: the contents LoadFromFile(path) returns (the file itself need not exist).</summary>
        public static void Mount(string path, IDictionary<string, Object> assets)
        {
            Dictionary<string, Object> copy = new Dictionary<string, Object>();
            if (assets != null)
                foreach (var kv in assets) copy[kv.Key.ToLowerInvariant()] = kv.Value;
            lock (s_Lock) s_Mounted[Key(path)] = copy;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string key = Key(path);
            Dictionary<string, Object> mounted;
            lock (s_Lock)
            {
                if (s_Loaded.Contains(key))
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
                s_Mounted.TryGetValue(key, out mounted);
            }

            if (mounted == null)
            {
                if (!File.Exists(path))
                {
                    Debug.LogError("Unable to open archive file: " + path);
                    return null;
                }
                if (!HasBundleSignature(path))
                {
                    Debug.LogError("Unable to read header from archive file: " + path);
                    return null;
                }
                Debug.LogWarning("AssetBundle '" + path + "' cannot be read by this engine stand-in; it is loaded as an empty bundle.");
            }

            AssetBundle bundle = new AssetBundle(key);
            bundle.name = Path.GetFileName(path);
            if (mounted != null)
                foreach (var kv in mounted) bundle.m_Assets.Add(kv);
            lock (s_Lock) s_Loaded.Add(key);
            return bundle;
        }

        private static bool HasBundleSignature(string path)
        {
            byte[] head = new byte[8];
            int n;
            using (FileStream fs = File.OpenRead(path)) n = fs.Read(head, 0, head.Length);
            string sig = Encoding.ASCII.GetString(head, 0, n);
            return sig.StartsWith("UnityFS", StringComparison.Ordinal) || sig.StartsWith("UnityRaw", StringComparison.Ordinal)
                || sig.StartsWith("UnityWeb", StringComparison.Ordinal);
        }

        public string[] GetAllAssetNames()
        {
            string[] names = new string[m_Assets.Count];
            for (int i = 0; i < names.Length; i++) names[i] = m_Assets[i].Key;
            return names;
        }

        private static bool NameMatches(string assetPath, string name)
        {
            if (string.Equals(assetPath, name, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(Path.GetFileNameWithoutExtension(assetPath), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The first asset of type T whose path or file name (without extension) is name; null if none.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null) throw new NullReferenceException("The input asset name cannot be null.");
            if (m_Unloaded) return null;
            foreach (var kv in m_Assets)
            {
                T asset = kv.Value as T;
                if (!ReferenceEquals(asset, null) && NameMatches(kv.Key, name)) return asset;
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> res = new List<T>();
            if (m_Unloaded) return res.ToArray();
            foreach (var kv in m_Assets)
            {
                T asset = kv.Value as T;
                if (!ReferenceEquals(asset, null)) res.Add(asset);
            }
            return res.ToArray();
        }

        /// <summary>Frees the bundle (its path can be loaded again). Loaded assets stay usable here in both cases.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (m_Unloaded) return;
            m_Unloaded = true;
            m_Assets.Clear();
            lock (s_Lock) s_Loaded.Remove(m_Path);
        }
    }
}
