// Stand-in for the engine: a terrain, kept as its size only. With a TerrainCollider beside it,
// ray casts meet its flat surface.
namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;

        /// <summary>The first enabled terrain on an active object.</summary>
        public static Terrain activeTerrain
        {
            get
            {
                foreach (Terrain t in Simulation.FindAll<Terrain>())
                    if (t.enabled)
                        return t;
                return null;
            }
        }
    }

    public sealed class TerrainData : Object
    {
        /// <summary>Width (x), greatest height (y) and length (z) in world units.</summary>
        public Vector3 size;
    }
}
