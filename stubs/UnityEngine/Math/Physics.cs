namespace UnityEngine
{
    /// <summary>Result of a physics ray cast.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    /// <summary>There is no physics scene here: ray casts never hit anything.</summary>
    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            return false;
        }
    }

    /// <summary>
    /// Layer names. Unity's built-in layers are known (0 Default, 1 TransparentFX, 2 Ignore Raycast, 4 Water, 5 UI);
    /// project layers come from the project's settings, which are not here: a host registers them with
    /// LayerMask.SetLayerName(layer, name). Unknown names give -1, as Unity.
    /// </summary>
    public struct LayerMask
    {
        private static readonly object s_Lock = new object();
        private static readonly string[] s_Names = CreateBuiltins();

        private static string[] CreateBuiltins()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        /// <summary>Host API: names a project layer (8..31), e.g. SetLayerName(9, "Terrain").</summary>
        public static void SetLayerName(int layer, string layerName)
        {
            if (layer < 0 || layer > 31) throw new System.ArgumentOutOfRangeException("layer");
            lock (s_Lock) s_Names[layer] = layerName;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            lock (s_Lock)
            {
                for (int i = 0; i < 32; i++)
                    if (s_Names[i] == layerName) return i;
            }
            return -1;
        }

        /// <summary>Bit mask of the named layers; unknown names are skipped.</summary>
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new System.ArgumentNullException("layerNames");
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>Editor gizmo drawing: there is no scene view, so only the colour is kept.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
