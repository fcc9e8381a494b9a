using System;
using UnityEngine;

namespace NavAI
{
    /// <summary>
    /// Zone-local ground heights sampled on a Resolution x Resolution grid over the zone. Sample
    /// (x, z) lies at (x * dX, z * dY), so the last row and column lie on the zone's far edges.
    /// Samples where nothing was hit hold DEFAULT_HEIGHT.
    /// </summary>
    [Serializable]
    internal class HeightMap
    {
        /// <summary>
        /// Undefined height. Readers treat anything at or below DEFAULT_HEIGHT / 100 as undefined.
        /// </summary>
        public const float DEFAULT_HEIGHT = -10000f;

        [SerializeField] private int resolution;
        [SerializeField] private Vector3 size;
        [SerializeField] private float[] heights;

        /// <summary>
        /// size is the zone's box: x and z its ground extent, y its height.
        /// </summary>
        public HeightMap (int resolution, Vector3 size)
        {
            this.resolution = resolution;
            this.size = size;
            heights = new float[resolution * resolution];
            for (int i = 0; i < heights.Length; i++)
                heights[i] = DEFAULT_HEIGHT;
        }

        public int Resolution
        {
            get
            {
                return resolution;
            }
        }

        public Vector3 Size
        {
            get
            {
                return size;
            }
        }

        /// <summary>
        /// Spacing of the samples along x, e.g. 64 units over 129 samples gives 0.5.
        /// </summary>
        public float dX
        {
            get
            {
                return size.x / (resolution - 1);
            }
        }

        /// <summary>
        /// Spacing of the samples along z.
        /// </summary>
        public float dY
        {
            get
            {
                return size.z / (resolution - 1);
            }
        }

        public float GetRawHeight (int x, int z)
        {
            return heights[x + z * resolution];
        }

        public void SetHeight (int x, int z, float height)
        {
            heights[x + z * resolution] = height;
        }
    }
}
