// Stand-in for the engine: a random source the player seeds, so runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random source = new System.Random(0);

        public static void InitState(int seed)
        {
            source = new System.Random(seed);
        }

        /// <summary>A float in [0, 1].</summary>
        public static float value { get { return (float)(source.Next(0, 16777217) / 16777216.0); } }

        /// <summary>An int in [min, max); min when max is not above it.</summary>
        public static int Range(int min, int max)
        {
            return max > min ? source.Next(min, max) : min;
        }

        /// <summary>A float in [min, max].</summary>
        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }

        /// <summary>A point uniformly inside the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                        return p;
                }
            }
        }
    }
}
