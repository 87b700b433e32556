/*
 * Pairs a list of Vector3 path points with a float laziness value.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Thea2.Client
{
	internal struct MovementData
	{
		public List<Vector3> path;
		public float laziness;
	}
}
