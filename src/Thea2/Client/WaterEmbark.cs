/*
 * Singleton that marks each neighbouring hex whose land or water kind differs from a given
 * position's, and remembers those hexes so they can be cleared and checked later.
 */
using UnityEngine;
using System.Collections.Generic;
using PrinoVio;

namespace Thea2.Client
{
	public class WaterEmbark
	{
		static WaterEmbark instance;

		List<Vector3i> embarkMarkedLocations = new List<Vector3i>();

		public static WaterEmbark Get()
		{
			if (instance == null)
				instance = new WaterEmbark();
			return instance;
		}

		public void ClearEmbarks()
		{
			foreach (Vector3i s in embarkMarkedLocations)
				TerrainMarkers.GetInstance().SetBasicMarker( s, TerrainMarkers.MarkerType.Embark, false );
			embarkMarkedLocations.Clear();
		}

		public void ShowEmbarkMarkers(Vector3i from)
		{
			// Old markers are removed first, so only one origin's markers show at a time.
			ClearEmbarks();

			bool isLand = World.IsLand( from );
			foreach (Vector3i h in HexNeighbors.neighbours)
			{
				Vector3i t = from + h;
				if (World.IsLand( t ) != isLand)
				{
					TerrainMarkers.GetInstance().SetBasicMarker( t, TerrainMarkers.MarkerType.Embark, true );
					embarkMarkedLocations.Add( t );
				}
			}
		}

		public bool EmbarkLocation(Vector3i pos)
		{
			return embarkMarkedLocations.Contains( pos );
		}
	}
}
