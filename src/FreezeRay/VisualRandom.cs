using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Randomness for looks only. It has its own generator and never touches the simulation's random state, so
    /// effects started from the deterministic tick may differ between machines without any harm.
    /// </summary>
    internal static class VisualRandom
    {
        private static readonly System.Random rng = new System.Random();

        /// <summary>min + (max - min) * u with u in 0..1, either order of the bounds, like Unity's float Range.</summary>
        public static float Range(float min, float max)
        {
            return min + (max - min) * (float)rng.NextDouble();
        }

        /// <summary>A point spread evenly over the unit disc.</summary>
        public static Vector2 InsideUnitCircle()
        {
            float r = Mathf.Sqrt((float)rng.NextDouble());
            float a = (float)rng.NextDouble() * 2f * Mathf.PI;
            return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
        }
    }
}
