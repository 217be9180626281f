// Stand-in for the Unity engine: Random (the engine's global random numbers, backed by one System.Random; InitState seeds it).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private const int Resolution = 1 << 24;

        private static System.Random s_Rng = new System.Random();

        /// <summary>Restarts the sequence from seed, so runs can be repeated.</summary>
        public static void InitState(int seed)
        {
            s_Rng = new System.Random(seed);
        }

        /// <summary>A float in [0,1], both ends included.</summary>
        public static float value
        {
            get { return s_Rng.Next(Resolution + 1) / (float)Resolution; }
        }

        /// <summary>A float in [min,max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>An int in [min,max), max excluded; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) {
                return minInclusive;
            }
            return s_Rng.Next(minInclusive, maxExclusive);
        }

        /// <summary>A uniformly distributed point on the sphere of radius 1.</summary>
        public static Vector3 onUnitSphere
        {
            get {
                double z = 2.0 * s_Rng.NextDouble() - 1.0;
                double phi = 2.0 * Math.PI * s_Rng.NextDouble();
                double r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                return new Vector3((float)(r * Math.Cos(phi)), (float)(r * Math.Sin(phi)), (float)z);
            }
        }
    }
}
