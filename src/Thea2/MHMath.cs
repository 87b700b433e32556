/*
 * Evaluates a cubic Bezier at t with weights (1-t)^3, 3(1-t)^2t, 3(1-t)t^2 and t^3; t 0 gives p0
 * and t 1 gives p3.
 */
using UnityEngine;

namespace Thea2
{
	public class MHMath
	{
		public static Vector2 Bezier( Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t )
		{
			float a = 1.0f - t;
			float b = t * t;
			float c = a * a;
			float d = c * a;
			float e = b * t;

			Vector2 p = d * p0;
			p += 3 * c * t * p1;
			p += 3 * a * b * p2;
			p += e * p3;

			return p;
		}
	}
}
