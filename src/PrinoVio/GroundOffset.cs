using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Placement setting on a child of a static actor prefab (World.SpawnStaticActor). On land the
    /// child stands heightOffset above the terrain under it, and is removed when that terrain lies
    /// under water and killUnderWaterAsset is set; on sea or off the map heightOffset is its
    /// absolute height.
    /// </summary>
    public class GroundOffset : MonoBehaviour
    {
        public float heightOffset;
        public bool killUnderWaterAsset;
    }
}
