// Stand-in for the engine: ray casts against the colliders of the scene. No physics is simulated.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            return Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        }

        /// <summary>The nearest hit within maxDistance on an enabled collider of an active object in layerMask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (Collider c in Simulation.FindAll<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0)
                    continue;
                if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!any || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    any = true;
                }
            }
            return any;
        }
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        public bool isTrigger;

        /// <summary>The world-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>Casts the ray against this collider alone.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!Intersect(ray, out float distance) || distance > maxDistance)
                return false;
            hitInfo.point = ray.GetPoint(distance);
            hitInfo.distance = distance;
            hitInfo.collider = this;
            return true;
        }

        /// <summary>The distance along the ray (unit direction) to the first point on the surface, if any.</summary>
        internal abstract bool Intersect(Ray ray, out float distance);
    }

    /// <summary>A box (center, size in local space) turned and scaled with its transform.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 h = size * 0.5f;
                var b = new Bounds(transform.TransformPoint(center - h), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
                return b;
            }
        }

        internal override bool Intersect(Ray ray, out float distance)
        {
            // In the box's local space the ray stays a line with the same parameter.
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformVector(ray.direction);
            Vector3 h = size * 0.5f;
            float tMin = 0f, tMax = float.PositiveInfinity;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float ha = axis == 0 ? h.x : axis == 1 ? h.y : h.z;
                if (MathF.Abs(da) < 1e-12f)
                {
                    if (oa < -ha || oa > ha)
                        return false;
                    continue;
                }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                tMin = MathF.Max(tMin, t1);
                tMax = MathF.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            distance = tMin;
            return true;
        }
    }

    /// <summary>A collider over a mesh. No mesh is ever loaded here, so it has no surface and is never hit.</summary>
    public class MeshCollider : Collider
    {
        public override Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    /// <summary>The collider of a Terrain on the same object: its flat surface at the object's height.</summary>
    public class TerrainCollider : Collider
    {
        private Vector3 Size
        {
            get
            {
                Terrain terrain = GetComponent<Terrain>();
                return terrain == null || terrain.terrainData == null ? Vector3.zero : terrain.terrainData.size;
            }
        }

        public override Bounds bounds
        {
            get
            {
                Vector3 p = transform.position, s = Size;
                return new Bounds(p + new Vector3(s.x, 0f, s.z) * 0.5f, new Vector3(s.x, 0f, s.z));
            }
        }

        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 p = transform.position, s = Size;
            if (MathF.Abs(ray.direction.y) < 1e-12f)
                return false;
            distance = (p.y - ray.origin.y) / ray.direction.y;
            if (distance < 0f)
                return false;
            Vector3 q = ray.GetPoint(distance);
            return q.x >= p.x && q.x <= p.x + s.x && q.z >= p.z && q.z <= p.z + s.z;
        }
    }
}
