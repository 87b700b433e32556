// Stands in for ExitGames.Client.Photon.Hashtable (Photon3Unity3D.dll): PUN's property table, a Dictionary<object, object>.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// A Dictionary&lt;object, object&gt; whose indexer answers null for a missing key instead of
    /// throwing, as the Photon client's Hashtable does.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        public Hashtable(int capacity) : base(capacity)
        {
        }

        public new object this[object key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set
            {
                base[key] = value;
            }
        }

        public override string ToString()
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<object, object> pair in this)
            {
                parts.Add(pair.Key + "=" + pair.Value);
            }
            return "{" + string.Join(", ", parts.ToArray()) + "}";
        }
    }
}
