/*
 * Positions a scene object. Hex coordinates go through HexCoordinates.HexToWorld3D into the local
 * position, and world positions take their height from World.GetWorldHeightAt.
 */
using PrinoVio;
using UnityEngine;
using Thea2.Common;

public class Actor : MonoBehaviour {
    public bool isRendering;

    public void SetHexPosition(DataCell location)
    {
        SetHexPosition(location.position);
    }

    public virtual void SetHexPosition(Vector3i position)
    {
        Vector3 modelPos = HexCoordinates.HexToWorld3D(position);
        this.transform.localPosition = modelPos;
    }

    /// <summary>
    /// When underwater placement is off and the sampled height is not above zero, y is set to 0
    /// instead. A height of -1.5 gives y 0 in that case, but y -1.5 when underwater placement is
    /// allowed.
    /// </summary>
    public void SetWorldPosition(Vector3 position, bool allowUnderwater = true)
    {
        float waterHeight = World.GetWorldHeightAt(position, true);
        if (allowUnderwater || waterHeight > 0)
            position.y = waterHeight;
        else
            position.y = 0.0f;
        this.transform.localPosition = position;
    }

    public virtual void DestroyObject()
    {
        Destroy(this.gameObject);
    }
	
	public virtual void IsRendering(bool value) {
		isRendering = value;
	}
}
