using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Easing helpers: an easing maps progress 0..1 to an eased 0..1.
    /// </summary>
    public static class MHTween
    {
        /// <summary>
        /// An easing: progress 0..1 in, eased progress out.
        /// </summary>
        public delegate float TweenMethod(float t);

        /// <summary>
        /// Position between from (t 0) and to (t 1) after easing t; t is clamped to 0..1.
        /// </summary>
        public static Vector3 TweenVector3(Vector3 from, Vector3 to, float t, TweenMethod easing)
        {
            t = Mathf.Clamp01(t);
            float e = easing != null ? easing(t) : t;
            return from + (to - from) * e;
        }

        /// <summary>
        /// Fast start that slows down exponentially: 1 - 2^(-10 t), exactly 0 at t 0 and 1 at t 1.
        /// </summary>
        public static float EaseOutExpo(float t)
        {
            if (t <= 0f)
            {
                return 0f;
            }
            if (t >= 1f)
            {
                return 1f;
            }
            return 1f - (float)System.Math.Pow(2.0, -10.0 * t);
        }
    }
}
