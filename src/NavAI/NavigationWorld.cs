/*
 * Static queries over every registered navigation zone in the shared zones list. The point-based
 * lookups pick, among zones that contain a point, the one whose surface height is vertically
 * nearest to it, and the rest build on that choice. Surface and mesh point lookups start from that
 * zone and then scan the others, using SqrDistanceToPoint to skip zones before computing their
 * candidate point. Collision, visibility, movement and path queries go to the zone under the start
 * point only. Agent searches visit the zones whose ContainsCircle accepts the search circle.
 */
using NavAI.Collections;
using System;
using System.Threading;
using UnityEngine;
using System.Collections.Generic;

namespace NavAI
{
    /// <summary>
    /// Internal representation of all navigation
    /// </summary>
    public static class NavigationWorld
    {

        private static Thread mainThread_;
        /// <summary>
        /// Only code in this assembly can assign the thread; this class never sets it.
        /// </summary>
        public static Thread MainThread
        {
            get { return mainThread_; }
            internal set { mainThread_ = value; }
        }
        /// <summary>
        /// Every query here scans this list in index order, so on equal distances the earlier zone
        /// wins because comparisons are strict.
        /// </summary>
        internal static FastList<NavigationZone> zones = new FastList<NavigationZone>();

        /// <summary>
        /// Works in the zone's local frame: the agent's world position is converted, and its local
        /// y is compared with the zone height at the local 2D point. It returns null when no zone
        /// contains the agent.
        /// </summary>
        public static NavigationZone GetZone(Agent a)
        {
            Vector3 position = a.transform.position;
            NavigationZone closestZone = null;
            float closestDist = float.PositiveInfinity;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone.ContainsPoint(position))
                {
                    Vector3 localPoint = zone.WorldToLocal(position);
                    float dist = Math.Abs(localPoint.y - zone.getHeight((Vector2)localPoint));

                    if (dist < closestDist)
                    {
                        closestZone = zone;
                        closestDist = dist;
                    }
                }
            }
            return closestZone;
        }

        /// <summary>
        /// Same choice as the agent overload, using the world position directly; with overlapping
        /// floors at 0 and 5 and point.y = 4, the floor at 5 wins (distance 1 against 4).
        /// </summary>
        public static NavigationZone GetZone(Vector3 point)
        {
            NavigationZone closestZone = null;
            float closestDist = float.PositiveInfinity;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone.ContainsPoint(point))
                {
                    float dist = Math.Abs(point.y - zone.GetHeight(point));
                    if (dist < closestDist)
                    {
                        closestZone = zone;
                        closestDist = dist;
                    }
                }
            }

            return closestZone;
        }

        /// <summary>
        /// Out-of-range indices, negative ones included, give null instead of throwing.
        /// </summary>
        public static NavigationZone GetZone(int index)
        {
            if (index >= 0 && index < zones.count)
                return zones[index];

            return null;
        }

        /// <summary>
        /// Returns the height of the containing zone whose surface lies vertically nearest to the
        /// point, or positive infinity when no zone contains it.
        /// </summary>
        public static float GetHeight(Vector3 point)
        {
            float height = float.PositiveInfinity, closestDist = float.PositiveInfinity;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone.ContainsPoint(point))
                {
                    float h = zone.GetHeight(point);
                    float dist = Math.Abs(h - point.y);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        height = h;
                    }
                }
            }

            return height;
        }

        /// <summary>
        /// Only zones that contain the point take part; with none, the result is a vector of NaN
        /// components, so callers must check for it.
        /// </summary>
        public static Vector3 GetSurfacePoint(Vector3 point)
        {
            NavigationZone closestZone = GetZone(point);

            Vector3 closestPoint = closestZone == null ? new Vector3(float.NaN, float.NaN, float.NaN) : closestZone.GetSurfacePoint(point);
            float closestDist = closestZone == null ? float.PositiveInfinity : (point - closestPoint).sqrMagnitude;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone == closestZone)
                    continue;
                if (!zone.ContainsPoint(point))
                    continue;

                // This cheaper value screens the zone first, and the surface point is computed
                // only if it beats the current best squared distance.
                float sqrDist = zone.SqrDistanceToPoint((Vector2)point);
                if (sqrDist < closestDist)
                {
                    Vector3 p = zone.GetSurfacePoint(point);
                    float dist = (p - point).sqrMagnitude;
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestPoint = p;
                    }
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// Unlike GetSurfacePoint, this considers every zone, including those that do not contain
        /// the point. Without a containing zone it starts from the point itself with an infinite
        /// best distance, so any zone's mesh point can replace it. With no zones at all, the input
        /// point comes back unchanged.
        /// </summary>
        public static Vector3 GetMeshPoint(Vector3 point, float radius)
        {
            NavigationZone closestZone = GetZone(point);

            Vector3 closestPoint = closestZone == null ? point : closestZone.GetMeshPoint(point, radius);
            float closestDist = closestZone == null ? float.PositiveInfinity : (closestPoint - point).sqrMagnitude;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone == closestZone)
                    continue;

                float sqrDist = zone.SqrDistanceToPoint((Vector2)point);
                if (sqrDist < closestDist)
                {
                    Vector3 p = zone.GetMeshPoint(point, radius);
                    sqrDist = (p - point).sqrMagnitude;
                    if (sqrDist < closestDist)
                    {
                        closestZone = zone;
                        closestPoint = p;
                        closestDist = sqrDist;
                    }
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// Same search as the overload above, but zone reports which zone produced the returned
        /// point, or stays null if no zone supplied one.
        /// </summary>
        public static Vector3 GetMeshPoint(Vector3 point, float radius, out NavigationZone zone)
        {
            zone = GetZone(point);

            Vector3 closestPoint = zone == null ? point : zone.GetMeshPoint(point, radius);
            float closestDist = zone == null ? float.PositiveInfinity : (closestPoint - point).sqrMagnitude;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone z = zones[i];
                if (z == zone)
                    continue;

                float sqrDist = z.SqrDistanceToPoint((Vector2)point);
                if (sqrDist < closestDist)
                {
                    Vector3 p = z.GetMeshPoint(point, radius);
                    sqrDist = (p - point).sqrMagnitude;
                    if (sqrDist < closestDist)
                    {
                        zone = z;
                        closestPoint = p;
                        closestDist = sqrDist;
                    }
                }
            }

            return closestPoint;
        }

        /// <summary>
        /// True when no zone contains the point. Otherwise the answer comes from the zone selected
        /// by GetZone alone.
        /// </summary>
        public static bool QueryCollision(Vector3 point, float radius)
        {
            NavigationZone zone = GetZone(point);
            return zone == null || zone.QueryCollision(point, radius);
        }

        public static bool QueryVisibility(Vector3 from, Vector3 to)
        {
            NavigationZone zone = GetZone(from);
            // Both endpoints are mapped into the frame of the zone under from, even if to lies in
            // another zone.
            return zone == null || zone.queryVisibility((Vector2)zone.WorldToLocal(from), (Vector2)zone.WorldToLocal(to), null);
        }

        public static bool QueryMovement(Vector3 from, Vector3 to, float radius)
        {
            // Returns true when no zone is under from, as the other query methods do.
            NavigationZone zone = GetZone(from);
            return zone == null || zone.QueryMovement(from, to, radius, null);
        }

        /// <summary>
        /// Null when no zone is under from. Otherwise the search runs in that zone.
        /// </summary>
        public static Path FindPath(Vector3 from, Vector3 to, float radius)
        {
            NavigationZone zone = GetZone(from);
            return zone == null ? null : zone.FindPath(from, to, radius);
        }

        /// <summary>
        /// The search circle shrinks to the best distance found so far, so zones farther away are
        /// skipped.
        /// </summary>
        public static void GetNearestAgent(Vector3 point, out Agent agent)
        {
            // Holds a squared distance, so its square root is the radius passed to ContainsCircle.
            // The radius starts infinite, then shrinks after each better agent.
            float closestDist = float.PositiveInfinity;
            // Stays null if no visited zone reports an agent.
            agent = null;

            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];
                if (zone.ContainsCircle(point, Math.Sqrt(closestDist)))
                {
                    Agent zoneClosest;
                    zone.GetNearestAgent(point, out zoneClosest);
                    // A zone without agents gives none.
                    float dist = zoneClosest == null ? float.PositiveInfinity : (zoneClosest.WorldPosition - point).sqrMagnitude;
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        agent = zoneClosest;
                    }
                }
            }
        }

        /// <summary>
        /// Appends to agents without clearing it first, so the caller must empty the list if
        /// needed.
        /// </summary>
        public static void GetAllAgentsInRange(Vector3 point, float range, IList<Agent> agents)
        {
            for (int i = 0; i < zones.count; i++)
            {
                NavigationZone zone = zones[i];

                if (zone.ContainsCircle(point, range))
                {
                    zone.GetAgentsInRange(point, range, agents);
                }
            }
        }
    }
}
