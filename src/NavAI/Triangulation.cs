/*
 * Maintains a triangulation of a rectangular domain whose corners sit on an integer grid running
 * from 0 to RESOLUTION on each axis, and answers navigation queries against it. Vertices live in a
 * dictionary keyed by GetVertexHash, and triangles live in a list in which a triangle's id equals
 * its position. neighbors[k] of a triangle is the triangle across the edge opposite its vertex k.
 * A build runs New, then InsertConstraint per polygon, then Process (walkability flooding, lookup
 * grid, clearance); PostProcess later pulls vertex heights from a heightmap. Queries start from a
 * grid cell's triangle and walk neighbor links, using worker-owned scratch collections, so a call
 * made off the main thread must pass its own TriangulationWorker.
 */
using System;
using System.Collections.Generic;
using NavAI.Collections;
using NavAI.Geometry;
using UnityEngine;
using System.Threading;

namespace NavAI
{
    /*=======================================
    *             DEFINITION     
    =======================================*/
    internal class Triangulation : TriangulationWorker
    {
        /*=======================================
        *             ATTRIBUTES      
        =======================================*/
        #region "ATTRIBUTES"
        public const long RESOLUTION = 32769;
        /// <summary>
        /// Each axis is split into 16 lookup cells, so triangleGrid has 256 entries. RESOLUTION
        /// above sets the inclusive integer coordinate range 0..RESOLUTION that every vertex
        /// coordinate is kept in.
        /// </summary>
        public const int GRID_RESOLUTION = 16;
        #endregion

        /*=======================================
        *             PROPERTIES      
        =======================================*/
        #region "PROPERTIES"
        #region "PUBLIC - GET / SET"
        public NavigationZone zone;
        public int active;
        /// <summary>
        /// Keyed by GetVertexHash of the integer coordinate. InsertVertex looks a coordinate up
        /// here first, so inserting a coordinate twice returns the existing vertex instead of
        /// adding a second one at the same place.
        /// </summary>
        public Dictionary<long, Vertex> vertices;
        // I used FastList to have fast array containers with fixed memory
        // This way, we can perform parallel queries without creating too many list
        public FastList<Triangle> triangles;
        /// <summary>
        /// For each lookup cell, in row-major order (index i + j * GRID_RESOLUTION), this holds the
        /// id of a triangle found at a sample point of that cell. It is filled by BuildGrid during
        /// Process and serves QueryTriangle only as the starting triangle of its walk.
        /// </summary>
        public int[] triangleGrid;
        /// <summary>
        /// A traversal that tags triangles takes the current value and increments it. Tags left by
        /// an earlier traversal therefore can't match the new value, so no pass is needed to reset
        /// them.
        /// </summary>
        public int currentMark = 1;
        #endregion

        #region "PRIVATE - GET / SET"
        private bool ready;
        /// <summary>
        /// Local length of one integer coordinate step on each axis: coordinate i maps to i * dx.
        /// With size.x = 100, dx = 100 / 32769 ≈ 0.00305.
        /// </summary>
        private float dx, dy;
        /// <summary>
        /// Local width and height of one lookup cell. With size.x = 100, a cell is 100 / 16 = 6.25
        /// wide.
        /// </summary>
        private float dxGrid, dyGrid;
        /// <summary>
        /// Local extent of the domain. IsPointInbound and InboundPoint test and clamp points
        /// against it.
        /// </summary>
        public Vector2 size;
        /// <summary>
        /// Id of the triangle touched most recently during construction. Point location and segment
        /// scouting start their walks from it, so consecutive inserts that lie close together need
        /// only short walks.
        /// </summary>
        private int refID;
        /// <summary>
        /// Set by PostProcess, and by Load, so the height pass in PostProcess runs at most once per
        /// build.
        /// </summary>
        private bool postProcessed;
        /// <summary>
        /// Supplies new vertices, triangles and scratch lists. Replaced triangles are handed back
        /// to it through Dispose once nothing links to them any more.
        /// </summary>
        private Factory factory;

        // Temporary lists used to avoid allocations. Name refers to the Type
        // It allows us to keep track of the memory allocated
        private FastList<Long2> long2List_1 = new FastList<Long2>();
        /// <summary>
        /// Input and output buffers for InboundPolygon. The clipped polygon it returns is one of
        /// these fields, so a caller must finish reading it before InboundPolygon runs again.
        /// </summary>
        private FastList<Long2> long2List_2 = new FastList<Long2>();
        /// <summary>
        /// Path of oriented triangles that ScoutSegment collects and InsertSegment consumes and
        /// clears; recursive ScoutSegment calls reuse the same list.
        /// </summary>
        private FastList<OTri> otriList_1 = new FastList<OTri>();
        /// <summary>
        /// Right-hand and left-hand boundary chains of the cavity that InsertSegment retriangulates
        /// along a new constrained edge.
        /// </summary>
        private FastList<Edge> edgeList_1 = new FastList<Edge>();
        private FastList<Edge> edgeList_2 = new FastList<Edge>();
        /// <summary>
        /// Receives the triangles that TriangulatePolygon builds for both chains inside
        /// InsertSegment.
        /// </summary>
        private FastList<Triangle> triangleList_1 = new FastList<Triangle>();
        #endregion
        #endregion

        /*=======================================
        *             CONSTRUCTORS      
        =======================================*/
        #region "CONSTRUCTORS"
        internal Triangulation(Factory factory, int vertexCapacity = 1024)
        {
            ready = false;
            postProcessed = false;

            this.factory = factory;
            zone = factory.zone;

            // The triangle list is sized at twice the vertex capacity, because a planar
            // triangulation of n vertices has fewer than 2n triangles.
            vertices = new Dictionary<long, Vertex>(vertexCapacity);
            triangles = new FastList<Triangle>(vertexCapacity * 2);
            triangleGrid = new int[GRID_RESOLUTION * GRID_RESOLUTION];

            // Runs before any query can reach RobustPredicates.RightOf, which QueryTriangle uses
            // for its orientation tests; it runs again on every construction.
            RobustPredicates.Initialize();
        }
        #endregion

        /*=======================================
        *              MAIN METHODS      
        =======================================*/
        #region "MAIN METHODS"
        public bool Ready { get { return ready; } }

        /* 
         * Builds a triangulation 
        */
        // Construct a triangulation from scratch
        public static Triangulation New(Factory factory, Vector2 size, int noVertices = 1024)
        {
            // Capacity is padded by half: 1024 requested vertices reserve room for 1536 vertices,
            // and the constructor then reserves 3072 triangle slots.
            Triangulation result = factory.NewTriangulation((int)(noVertices * 1.5f));
            result.size = size; // need to know where the outer growing boundaries are to prevent crawling
            result.dx = size.x / (float)RESOLUTION; // so we can convert local x coordinate values to our long-based integers
            result.dy = size.y / (float)RESOLUTION;
            result.dxGrid = size.x / GRID_RESOLUTION;
            result.dyGrid = size.y / GRID_RESOLUTION;

            // The four corners are enlisted directly, without point location, because no triangles
            // exist yet. Every later vertex goes through InsertVertex.
            Vertex vertex0 = result.EnlistVertex(new Long2(0L, 0L));
            Vertex vertex1 = result.EnlistVertex(new Long2(RESOLUTION, 0L));
            Vertex vertex2 = result.EnlistVertex(new Long2(RESOLUTION, RESOLUTION));
            Vertex vertex3 = result.EnlistVertex(new Long2(0L, RESOLUTION));

            // The two triangles share the diagonal from (0,0) to (RESOLUTION,RESOLUTION). That
            // edge is opposite vertex index 1 in both, hence neighbors[1]. Their four other edges
            // form the domain border and keep null neighbors, which the walks and floods later
            // read as the edge of the domain.
            Triangle triangle1 = factory.NewTriangle(vertex0, vertex1, vertex2);
            Triangle triangle2 = factory.NewTriangle(vertex2, vertex3, vertex0);

            result.triangles.Add(triangle1);
            result.triangles.Add(triangle2);
            triangle1.neighbors[1] = triangle2;
            triangle2.neighbors[1] = triangle1;
            // Ids must match list positions, because ids are later stored in triangleGrid and
            // refID and read back through triangles[id].
            triangle1.id = 0;
            triangle2.id = 1;

            return result;
        }

        // Construct a triangulation with approx. the same number of vertices of another.
        public static Triangulation New(Factory factory, Triangulation other)
        {
            // Only sizes the new instance from the other triangulation's vertex count; it copies
            // no content. Copy is what fills it.
            return factory.NewTriangulation(other.vertices.Count);
        }

        // Build a serialized triangulation with custom serialization
        public static Triangulation Load(Factory factory, Serial serial)
        {
            // Rebuilds from flat arrays in three passes. Vertices come first, so triangles can
            // find their corners by key. Triangles come next, in serialized order, so list
            // positions match the indices stored for neighbors. Neighbor links and edge counts
            // come last, because a neighbor may appear later in the array.
            Triangulation result = factory.NewTriangulation((int)(serial.vertices.Length * 1.5f));
            result.size = serial.size;
            result.dx = serial.dx;
            result.dy = serial.dy;

            // Because we serialized into arrays instead of complex objects, rebuidling requires us
            // to reconstruct all relationships from scratch. And we lose pointer-based, faster data access.
            for (int i = 0; i < serial.vertices.Length; i++)
            {
                Vertex vertex = serial.vertices[i];
                Vertex newVertex = factory.NewVertex(vertex.coordinate, vertex.point);
                newVertex.height = vertex.height;
                // Keys are recomputed from the coordinates, and the serialized triangles name
                // their corners by these same keys.
                result.vertices.Add(GetVertexHash(newVertex), newVertex);
            }

            for (int i = 0; i < serial.triangles.Length; i++)
            {
                Triangle.Serial serial_t = serial.triangles[i];
                Triangle t = factory.NewTriangle(result.vertices[serial_t.vertices[0]],
                                                 result.vertices[serial_t.vertices[1]],
                                                 result.vertices[serial_t.vertices[2]]);

                t.id = result.triangles.count;
                result.triangles.Add(t);
            }

            for (int i = 0; i < result.triangles.count; i++)
            {
                Triangle.Serial serial_t = serial.triangles[i];
                Triangle newTriangle = result.triangles[i];

                for (int j = 0; j < 3; j++)
                {
                    // A negative stored index stands for no neighbor, which is the domain border.
                    newTriangle.neighbors[j] = serial_t.neighbors[j] < 0 ? null : result.triangles[serial_t.neighbors[j]];
                }

                newTriangle.constraints[0] = serial_t.constraints[0];
                newTriangle.constraints[1] = serial_t.constraints[1];
                newTriangle.constraints[2] = serial_t.constraints[2];
            }

            // Walkability and clearance are not recomputed here. Setting postProcessed makes a
            // later PostProcess call return at once.
            result.postProcessed = true;
            result.ready = true;

            return result;
        }

        /// <summary>
        /// Deep-copies geometry and adjacency from another triangulation into this one. ready is
        /// cleared, and this method copies no walkability, component, clearance or height data.
        /// Dictionary.Add throws for a key that is already present, so this expects an empty vertex
        /// table.
        /// </summary>
        public void Copy(Triangulation other)
        {
            size = other.size;
            dx = other.dx;
            dy = other.dy;
            dxGrid = other.dxGrid;
            dyGrid = other.dyGrid;
            refID = other.refID;
            currentMark = other.currentMark;
            postProcessed = false;
            ready = false;
            active = 0;

            // Vertices are recreated under their original keys, so triangle corners can be found
            // again by hashing their coordinates.
            foreach (KeyValuePair<long, Vertex> kvp in other.vertices)
            {
                Vertex vertex = kvp.Value;
                Vertex newVertex = factory.NewVertex(vertex.coordinate, vertex.point);
                vertices.Add(kvp.Key, newVertex);
            }

            for (int i = 0; i < other.triangles.count; i++)
            {
                Triangle t = other.triangles[i];
                Triangle newTriangle = factory.NewTriangle(vertices[GetVertexHash(t.vertices[0].coordinate)],
                                                           vertices[GetVertexHash(t.vertices[1].coordinate)],
                                                           vertices[GetVertexHash(t.vertices[2].coordinate)]);

                // Triangles are added in the same order and keep their ids, so triangles[t.id] in
                // the copy matches the source, provided the source kept ids equal to positions.
                newTriangle.id = t.id;
                triangles.Add(newTriangle);
            }

            for (int i = 0; i < triangles.count; i++)
            {
                Triangle t = other.triangles[i];
                Triangle newTriangle = triangles[i];

                for (int j = 0; j < 3; j++)
                {
                    // Neighbors are resolved by id in this second pass, because during the first
                    // pass a neighbor may not have been created yet.
                    newTriangle.neighbors[j] = t.neighbors[j] == null ? null : triangles[t.neighbors[j].id];

                    newTriangle.constraints[0] = t.constraints[0];
                    newTriangle.constraints[1] = t.constraints[1];
                    newTriangle.constraints[2] = t.constraints[2];
                }
            }
        }

        public void Dispose()
        {
            ready = false;
            postProcessed = false;
            factory.Dispose(this);
        }

        /// <summary>
        /// Bounds are inclusive: a point exactly on the border, such as (size.x, 0), counts as
        /// inside.
        /// </summary>
        public bool IsPointInbound(Vector2 localPoint)
        {
            return localPoint.x >= 0f && localPoint.x <= size.x && localPoint.y >= 0 && localPoint.y <= size.y;
        }

        /// <summary>
        /// Each axis is clamped separately, so (-3, size.y + 2) becomes (0, size.y).
        /// </summary>
        public Vector2 InboundPoint(Vector2 localPoint)
        {
            if (localPoint.x < 0f)
                localPoint.x = 0f;
            else if (localPoint.x > size.x)
                localPoint.x = size.x;

            if (localPoint.y < 0f)
                localPoint.y = 0f;
            else if (localPoint.y > size.y)
                localPoint.y = size.y;

            return localPoint;
        }

        /// <summary>
        /// Finds the triangle containing a local point in up to three stages. First it walks from
        /// the grid cell's triangle toward the point. Then it walks along the line from the current
        /// triangle's center to the point. Last, it scans the triangles one by one. It returns
        /// null, logging if that is enabled, when the first walk steps off the mesh or when all
        /// three stages fail.
        /// </summary>
        public Triangle QueryTriangle(Vector2 localPoint)
        {
            // First, a grid lookup gives us an estimation of the location quite close
            int i = System.Math.Max(0, System.Math.Min((int)(localPoint.x / dxGrid), GRID_RESOLUTION - 1));
            int j = System.Math.Max(0, System.Math.Min((int)(localPoint.y / dyGrid), GRID_RESOLUTION - 1));
            // Cell indices are clamped to 0..GRID_RESOLUTION-1, so a point on the far border lands
            // in the last cell. With size.x = 100, x = 100 gives 16 before clamping and 15 after,
            // and x = 40 gives cell 6.
            int index = triangleGrid[i + j * GRID_RESOLUTION];

            Triangle t = triangles[index];

            // Then, navigate the triangulation
            int ie = 0;
            // Each step takes the first edge, in the order AB, BC, CA, for which RightOf reports a
            // positive value, and moves to the neighbor opposite that edge's third vertex. When no
            // edge reports positive, the point is inside or on t. The step count is capped at the
            // number of triangles, so a cycle caused by rounding ends after a bounded number of
            // steps.
            while (ie++ < triangles.count)
            {
                // A null neighbor means the walk crossed the domain border; this stage then
                // returns null without trying the later stages.
                if (t == null) // just in case
                {
                    if (zone.ZoneSettings.debugLogWarnings)
                        Debug.LogWarning("Triangulation Message: Triangle not found.");

                    return null;
                }

                Vector2 a = t.vertices[0].point;
                Vector2 b = t.vertices[1].point;
                Vector2 c = t.vertices[2].point;

                if (RobustPredicates.RightOf(a, b, localPoint) > 0)
                    t = t.neighbors[2];
                else if (RobustPredicates.RightOf(b, c, localPoint) > 0)
                    t = t.neighbors[0];
                else if (RobustPredicates.RightOf(c, a, localPoint) > 0)
                    t = t.neighbors[1];
                else
                    return t;
            }

            // If we reached here, the searching failed, probably due to round 
            // off errors in tricky locations

            if (zone.ZoneSettings.debugLogWarnings)
                Debug.LogWarning("Triangulation Warning:  Oriented triangle search failed. Trying linear search.");

            // Second stage. T, the center of the triangle where the first walk stopped, is a fixed
            // origin. The walk leaves a triangle through an edge only when the point lies beyond
            // that edge and the line from T to the point passes between the edge's endpoints.
            Vector2 T = t.Center;

            Vector2 A = t.vertices[0].point;
            Vector2 B = t.vertices[1].point;
            Vector2 C = t.vertices[2].point;

            // e0 records which edge of the entered triangle the walk came in by, found with
            // IndexOf on the triangle just left. While it is -1, no exit has been chosen yet.
            int e0 = -1;

            if (RobustPredicates.RightOf(A, B, localPoint) > 0)
            {
                double p;
                p = RobustPredicates.RightOf(T, localPoint, B);
                if (p <= 0.0f)
                {
                    p = RobustPredicates.RightOf(T, localPoint, A);
                    if (p >= 0.0f)
                    {
                        Triangle r = t.neighbors[2];
                        e0 = r.IndexOf(t);
                        t = r;
                    }
                }
            }

            if (e0 < 0 && RobustPredicates.RightOf(B, C, localPoint) > 0)
            {
                double p;
                p = RobustPredicates.RightOf(T, localPoint, C);
                if (p <= 0.0f)
                {
                    p = RobustPredicates.RightOf(T, localPoint, B);
                    if (p >= 0.0f)
                    {
                        Triangle r = t.neighbors[0];
                        e0 = r.IndexOf(t);
                        t = r;
                    }
                }
            }

            // When neither AB nor BC qualified, the walk leaves through the third edge.
            if (e0 < 0)
            {
                Triangle r = t.neighbors[1];
                e0 = r.IndexOf(t);
                t = r;
            }

            // Steps of the second stage are bounded by the triangle count, like the first walk.
            int steps = 0;
            while (steps++ < triangles.count)
            {
                A = t.vertices[e0].point;
                B = t.vertices[(e0 + 1) % 3].point;
                C = t.vertices[(e0 + 2) % 3].point;

                if (RobustPredicates.RightOf(A, B, localPoint) > 0)
                {
                    double p;
                    p = RobustPredicates.RightOf(T, localPoint, B);
                    if (p <= 0.0f)
                    {
                        p = RobustPredicates.RightOf(T, localPoint, A);
                        if (p >= 0.0f)
                        {
                            Triangle r = t.neighbors[2];
                            e0 = r.IndexOf(t);
                            t = r;
                            continue;
                        }
                    }
                }

                if (RobustPredicates.RightOf(C, A, localPoint) > 0)
                {
                    Triangle r = t.neighbors[1];
                    e0 = r.IndexOf(t);
                    t = r;
                }
                else
                {
                    return t;
                }
            }

            if (zone.ZoneSettings.debugLogErrors)
                Debug.LogError("Triangulation Error: Guided triangle search failed. Trying linear search.");

            // Third stage: a scan that accepts the first triangle where no edge reports a positive
            // RightOf. A point on a shared edge therefore returns whichever of the two triangles
            // comes first in the list.
            for (int n = 0; n < triangles.count; n++)
            {
                t = triangles[n];

                A = t.vertices[0].point;
                B = t.vertices[1].point;
                C = t.vertices[2].point;

                if (RobustPredicates.RightOf(A, B, localPoint) <= 0 &&
                    RobustPredicates.RightOf(B, C, localPoint) <= 0 &&
                    RobustPredicates.RightOf(C, A, localPoint) <= 0)
                {
                    return t;
                }
            }

            if (zone.ZoneSettings.debugLogErrors)
                Debug.LogError("Could not locate triangle.");

            return null; // for the compiler's silence
        }

        /// <summary>
        /// Same three-stage search as the overload above, except that a valid triangle id passed as
        /// reference replaces the grid guess as the start. An out-of-range value, such as -1, falls
        /// back to the grid cell.
        /// </summary>
        public Triangle QueryTriangle(Vector2 localPoint, int reference)
        {
            // First, a grid lookup gives us an estimation of the location quite close
            int index;
            if (reference >= 0 && reference < triangles.count)
            {
                index = reference;
            }
            else
            {
                int i = System.Math.Max(0, System.Math.Min((int)(localPoint.x / dxGrid), GRID_RESOLUTION - 1));
                int j = System.Math.Max(0, System.Math.Min((int)(localPoint.y / dyGrid), GRID_RESOLUTION - 1));
                index = triangleGrid[i + j * GRID_RESOLUTION];
            }

            Triangle t = triangles[index];

            // Then, navigate the triangulation
            int ie = 0;
            while (ie++ < triangles.count)
            {
                if (t == null) // just in case
                {
                    if (zone.settings.debugLogWarnings)
                        Debug.LogWarning("Triangulation Message: Triangle not found.");

                    return null;
                }

                Vector2 a = t.vertices[0].point;
                Vector2 b = t.vertices[1].point;
                Vector2 c = t.vertices[2].point;

                if (RobustPredicates.RightOf(a, b, localPoint) > 0)
                    t = t.neighbors[2];
                else if (RobustPredicates.RightOf(b, c, localPoint) > 0)
                    t = t.neighbors[0];
                else if (RobustPredicates.RightOf(c, a, localPoint) > 0)
                    t = t.neighbors[1];
                else
                    return t;
            }

            // If we reached here, the searching failed, probably due to round 
            // off errors in tricky locations

            if (zone.settings.debugLogWarnings)
                Debug.LogWarning("Triangulation Warning: Oriented triangle search failed. Trying linear search.");

            Vector2 T = t.Center;

            Vector2 A = t.vertices[0].point;
            Vector2 B = t.vertices[1].point;
            Vector2 C = t.vertices[2].point;

            int e0 = -1;

            if (RobustPredicates.RightOf(A, B, localPoint) > 0)
            {
                double p;
                p = RobustPredicates.RightOf(T, localPoint, B);
                if (p <= 0.0f)
                {
                    p = RobustPredicates.RightOf(T, localPoint, A);
                    if (p >= 0.0f)
                    {
                        Triangle r = t.neighbors[2];
                        e0 = r.IndexOf(t);
                        t = r;
                    }
                }
            }

            if (e0 < 0 && RobustPredicates.RightOf(B, C, localPoint) > 0)
            {
                double p;
                p = RobustPredicates.RightOf(T, localPoint, C);
                if (p <= 0.0f)
                {
                    p = RobustPredicates.RightOf(T, localPoint, B);
                    if (p >= 0.0f)
                    {
                        Triangle r = t.neighbors[0];
                        e0 = r.IndexOf(t);
                        t = r;
                    }
                }
            }

            if (e0 < 0)
            {
                Triangle r = t.neighbors[1];
                e0 = r.IndexOf(t);
                t = r;
            }

            int steps = 0;
            while (steps++ < triangles.count)
            {
                A = t.vertices[e0].point;
                B = t.vertices[(e0 + 1) % 3].point;
                C = t.vertices[(e0 + 2) % 3].point;

                if (RobustPredicates.RightOf(A, B, localPoint) > 0)
                {
                    double p;
                    p = RobustPredicates.RightOf(T, localPoint, B);
                    if (p <= 0.0f)
                    {
                        p = RobustPredicates.RightOf(T, localPoint, A);
                        if (p >= 0.0f)
                        {
                            Triangle r = t.neighbors[2];
                            e0 = r.IndexOf(t);
                            t = r;
                            continue;
                        }
                    }
                }

                if (RobustPredicates.RightOf(C, A, localPoint) > 0)
                {
                    Triangle r = t.neighbors[1];
                    e0 = r.IndexOf(t);
                    t = r;
                }
                else
                {
                    return t;
                }
            }

            if (zone.ZoneSettings.debugLogErrors)
                Debug.LogError("Triangulation Error: Guided triangle search failed. Trying linear search.");

            for (int n = 0; n < triangles.count; n++)
            {
                t = triangles[n];

                A = t.vertices[0].point;
                B = t.vertices[1].point;
                C = t.vertices[2].point;

                if (RobustPredicates.RightOf(A, B, localPoint) <= 0 &&
                    RobustPredicates.RightOf(B, C, localPoint) <= 0 &&
                    RobustPredicates.RightOf(C, A, localPoint) <= 0)
                {
                    return t;
                }
            }

            if (zone.settings.debugLogErrors)
                Debug.LogError("Triangulation Error: Could not locate triangle.");

            return null;  // for the compiler's silence
        }

        /* 
         * Gets the closest point that is not within [radius] distance from a non-walkable triangle
         */
        public Vector2 QueryPoint(Vector2 localPoint, float radius, TriangulationWorker worker = null)
        {
            // First, make sure the given point is inside the domain
            localPoint = InboundPoint(localPoint);
            // The radius is inflated by one percent, with a floor of 0.0001: radius 0.5 becomes
            // 0.505 and radius 0 becomes 0.0001. The padded value feeds both the collision test
            // and the point finder.
            radius = Math.Max(radius * 1.01f, 0.0001f);

            Triangle t;
            Triangle t2;

            // Check if point/radius is colliding on the triangle given by default search
            bool collision = IsPointColliding(localPoint, radius, out t, worker);

            // If not colliding on the first, it will not be colliding anywhere, because
            // even constraints are outlined by triangles
            if (!collision)
                return localPoint;


            // This is the default main thread worker
            if (worker == null)
            {
                // Without a worker, the instance's own scratch collections are used. These are
                // shared state, so they are restricted to the main thread, and a call from any
                // other thread throws instead.
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryPoint from outside the main thread.");

                worker = this;
            }


            // Best-first search. The queue is keyed by the squared distance from the point to the
            // edge a triangle was reached through, and hashSet keeps a triangle id from being
            // queued twice.
            SortedQueue<float, Triangle> queue = worker.SortedQueue;
            FastSet<int> hashSet = worker.IntHashSet;

            PointFinder finder = worker.PointFinder;

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;

            // The start triangle goes in with key 0, so it is popped first.
            queue.Add(0f, t);
            hashSet.Add(t.id);

            // Stays NaN when no candidate point is found, and that NaN is what the method then
            // returns.
            Vector2 closest = Vector2.NaN;

            // lowestKey holds the best candidate's score, (distance + radius)², and bounds the
            // search. Edges farther than that are not followed, and the loop ends once the nearest
            // queued key exceeds it. A candidate 1.5 away with radius 0.505 gives about 4.02, so
            // edges farther than about 2.005 are ignored.
            float lowestKey = float.PositiveInfinity;
            // Obstacles within twice the radius of the seed edge take part in a local problem.
            // With radius 0.505 that is a squared distance of 1.0201.
            float sqrSearchDistance = 4f * radius * radius;

            int solutionCount = 0;
            while (queue.Count > 0)
            {
                if (queue.PeekKey() > lowestKey)
                    break;

                // start with the triangle that is closest (d0)
                t = queue.Pop();

                // for all neighbors
                for (int j = 0; j < 3; j++)
                {
                    // Edge j is the one opposite vertex j, running between vertices j+1 and j+2,
                    // and neighbors[j] lies across it.
                    Vector2 A = t.vertices[(j + 1) % 3].point;
                    Vector2 B = t.vertices[(j + 2) % 3].point;

                    // if the distance from the point to the edge of t is lower than the best found so far
                    float d = (float)Geometry.Point.SquareDistanceToSegment(localPoint, A, B);
                    if (d < lowestKey)
                    {
                        // then queue for checking point
                        Triangle t1 = t.neighbors[j];
                        if (t1 != null && !hashSet.Contains(t1.id))
                        {
                            queue.Add(d, t1);
                            hashSet.Add(t1.id);
                        }

                        // A candidate is built from a walkable triangle whose edge j borders the
                        // outside or an unwalkable triangle. That edge, AB, seeds the PointFinder
                        // together with the radius and the query point.
                        if (t.walkable)
                        {
                            // check if triangle is not walkable
                            if (t1 == null || !t1.walkable)
                            {
                                    finder.Setup(A, B, radius, localPoint);

                                    triangleList.Clear();
                                    triangleHashSet.Clear();

                                    // triangleHashSet marks the triangles already taken into this
                                    // local problem. The seed triangle goes in first, so the
                                    // gathering flood never re-enters it.
                                    triangleHashSet.Add(t);

                                    // for the remaining of the walkable triangles
                                    for (int e = 0; e < 3; e++)
                                    {
                                        // Edge j is the seed edge itself. Each of the other two
                                        // edges becomes a stadium constraint when it is blocking,
                                        // or a starting triangle for the flood when it leads to a
                                        // walkable neighbor. A false return from
                                        // AddStadiumConstraint stops this gathering early.
                                        if (e == j)
                                            continue;

                                        t1 = t.neighbors[e];

                                        if (t1 == null || !t1.walkable)
                                        {
                                            if (!finder.AddStadiumConstraint(t.vertices[(e + 1) % 3].point, t.vertices[(e + 2) % 3].point))
                                                break;
                                        }
                                        else
                                        {
                                            triangleList.Add(t1);
                                            triangleHashSet.Add(t1);
                                        }
                                    }

                                    // BFS: d cannot exceed
                                    while (triangleList.count > 0)
                                    {
                                        // Gathering stops once the finder reports no solution. A
                                        // false AddStadiumConstraint below only breaks the inner
                                        // edge loop, and this check is what then ends the flood.
                                        if (!finder.HasSolution)
                                            break;

                                        t2 = triangleList.Pop();

                                        for (int k = 0; k < 3; k++)
                                        {
                                            t1 = t2.neighbors[k];
                                            // Triangles already in the problem are skipped. A null
                                            // neighbor passes this test, so border edges are still
                                            // checked as obstacles.
                                            if (t1 != null && triangleHashSet.Contains(t1))
                                                continue;

                                            Vector2 C = t2.vertices[(k + 1) % 3].point;
                                            Vector2 D = t2.vertices[(k + 2) % 3].point;

                                            // An edge is considered only when it lies within 2 ×
                                            // radius of AB, measured segment to segment. Blocking
                                            // edges become constraints and walkable neighbors are
                                            // expanded, which keeps the local problem near the
                                            // seed edge.
                                            float sqrDist = (float)Geometry.Segment.SegmentSquareDistance(A, B, C, D);
                                            if (sqrDist <= sqrSearchDistance)
                                            {
                                                if (t1 == null || !t1.walkable)
                                                {
                                                    if (!finder.AddStadiumConstraint(C, D))
                                                        break;
                                                }
                                                else
                                                {
                                                    triangleList.Add(t1);
                                                    triangleHashSet.Add(t1);
                                                }
                                            }

                                        }
                                    }

                                if (finder.HasSolution)
                                {
                                    Vector2 solution = finder.Result;
                                    // The score is squared so it compares directly with the
                                    // squared-distance keys of the queue and with lowestKey.
                                    float dSolution = Vector2.Distance(solution, localPoint) + radius;
                                    dSolution *= dSolution;

                                    if (dSolution < lowestKey)
                                    {
                                        lowestKey = dSolution;
                                        closest = solution;
                                    }

                                    solutionCount++;
                                }

                                // After the third solution, the best one found so far is returned
                                // without draining the queue, even though a closer point might
                                // still be reachable.
                                if (solutionCount > 2)
                                    return closest;
                            }
                        }
                    }
                }
            }

            // NaN when no walkable triangle produced a solution.
            return closest;
        }

        /* 
        * Gets the closest point that is not within [radius] distance from a non-walkable triangle
        */
        public Vector2 QueryPoint(Vector2 localPoint, float radius, out Triangle resultTriangle, TriangulationWorker worker = null)
        {
            // First, make sure the given point is inside the domain
            localPoint = InboundPoint(localPoint);
            // Same search as the overload above. It also reports the triangle of the returned
            // point, which costs an extra QueryTriangle call whenever the point had to be moved.
            radius = Math.Max(radius * 1.01f, 0.0001f);

            Triangle t;
            Triangle t2;

            // Check if point/radius is colliding on the triangle given by default search
            bool collision = IsPointColliding(localPoint, radius, out t, worker);

            // If not colliding on the first, it will not be colliding anywhere, because
            // even constraints are outlined by triangles
            if (!collision)
            {
                // When no move is needed, the triangle found by the collision test is reused.
                resultTriangle = t;
                return localPoint;
            }


            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryPoint from outside the main thread.");

                worker = this;
            }


            SortedQueue<float, Triangle> queue = worker.SortedQueue;
            FastSet<int> hashSet = worker.IntHashSet;

            PointFinder finder = worker.PointFinder;

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;

            queue.Add(0f, t);
            hashSet.Add(t.id);

            Vector2 closest = Vector2.NaN;

            float lowestKey = float.PositiveInfinity;
            float sqrSearchDistance = 4f * radius * radius;

            int solutionCount = 0;
            while (queue.Count > 0)
            {
                if (queue.PeekKey() > lowestKey)
                    break;

                // start with the triangle that is closest (d0)
                t = queue.Pop();

                // for all neighbors
                for (int j = 0; j < 3; j++)
                {
                    Vector2 A = t.vertices[(j + 1) % 3].point;
                    Vector2 B = t.vertices[(j + 2) % 3].point;

                    // if the distance from the point to the edge of t is lower than the best found so far
                    float d = (float)Geometry.Point.SquareDistanceToSegment(localPoint, A, B);
                    if (d < lowestKey)
                    {
                        // then queue for checking point
                        Triangle t1 = t.neighbors[j];
                        if (t1 != null && !hashSet.Contains(t1.id))
                        {
                            queue.Add(d, t1);
                            hashSet.Add(t1.id);
                        }

                        if (t.walkable)
                        {
                            // check if triangle is not walkable
                            if ((t1 == null || !t1.walkable))
                            {
                                    finder.Setup(A, B, radius, localPoint);

                                    triangleList.Clear();
                                    triangleHashSet.Clear();

                                    triangleHashSet.Add(t);

                                    // for the remaining of the walkable triangles
                                    for (int e = 0; e < 3; e++)
                                    {
                                        if (e == j)
                                            continue;

                                        t1 = t.neighbors[e];

                                        if (t1 == null || !t1.walkable)
                                        {
                                            if (!finder.AddStadiumConstraint(t.vertices[(e + 1) % 3].point, t.vertices[(e + 2) % 3].point))
                                                break;
                                        }
                                        else
                                        {
                                            triangleList.Add(t1);
                                            triangleHashSet.Add(t1);
                                        }
                                    }

                                    // BFS: d cannot exceed
                                    while (triangleList.count > 0)
                                    {
                                        if (!finder.HasSolution)
                                            break;

                                        t2 = triangleList.Pop();

                                        for (int k = 0; k < 3; k++)
                                        {
                                            t1 = t2.neighbors[k];
                                            if (t1 != null && triangleHashSet.Contains(t1))
                                                continue;

                                            Vector2 C = t2.vertices[(k + 1) % 3].point;
                                            Vector2 D = t2.vertices[(k + 2) % 3].point;

                                            float sqrDist = (float)Geometry.Segment.SegmentSquareDistance(A, B, C, D);
                                            if (sqrDist <= sqrSearchDistance)
                                            {
                                                if (t1 == null || !t1.walkable)
                                                {
                                                    if (!finder.AddStadiumConstraint(C, D))
                                                        break;
                                                }
                                                else
                                                {
                                                    triangleList.Add(t1);
                                                    triangleHashSet.Add(t1);
                                                }
                                            }

                                        }
                                    }

                                if (finder.HasSolution)
                                {
                                    Vector2 solution = finder.Result;
                                    float dSolution = Vector2.Distance(solution, localPoint) + radius;
                                    dSolution *= dSolution;

                                    if (dSolution < lowestKey)
                                    {
                                        lowestKey = dSolution;
                                        closest = solution;
                                    }

                                    solutionCount++;
                                }

                                if (solutionCount > 2)
                                {
                                    // The reported triangle is located from scratch for the chosen
                                    // point.
                                    resultTriangle = QueryTriangle(closest);
                                    return closest;
                                }
                            }
                        }
                    }
                }
            }

            resultTriangle = QueryTriangle(closest);
            return closest;
        }

        /// <summary>
        /// Variant of QueryPoint restricted to one connected walkable region. The input point is
        /// kept only when it is free and its triangle belongs to component. Candidate points are
        /// seeded only from edges of walkable triangles in that component, although the best-first
        /// search itself passes through triangles of any component.
        /// </summary>
        public Vector2 QueryPointAtComponent(Vector2 localPoint, float radius, int component, TriangulationWorker worker = null)
        {
            // First, make sure the given point is inside the domain
            localPoint = InboundPoint(localPoint);
            radius = Math.Max(radius * 1.01f, 0.0001f);

            Triangle t;
            Triangle t2;

            // Check if point/radius is colliding on the triangle given by default search
            bool collision = IsPointColliding(localPoint, radius, out t, worker);

            // If not colliding on the first, it will not be colliding anywhere, because
            // even constraints are outlined by triangles
            if (!collision && t.component == component)
                return localPoint;


            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryPoint from outside the main thread.");

                worker = this;
            }


            SortedQueue<float, Triangle> queue = worker.SortedQueue;
            FastSet<int> hashSet = worker.IntHashSet;

            PointFinder finder = worker.PointFinder;

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;

            queue.Add(0f, t);
            hashSet.Add(t.id);

            Vector2 closest = Vector2.NaN;

            float lowestKey = float.PositiveInfinity;
            float sqrSearchDistance = 4f * radius * radius;

            int solutionCount = 0;
            while (queue.Count > 0)
            {
                if (queue.PeekKey() > lowestKey)
                    break;

                // start with the triangle that is closest (d0)
                t = queue.Pop();

                // for all neighbors
                for (int j = 0; j < 3; j++)
                {
                    Vector2 A = t.vertices[(j + 1) % 3].point;
                    Vector2 B = t.vertices[(j + 2) % 3].point;

                    // if the distance from the point to the edge of t is lower than the best found so far
                    float d = (float)Geometry.Point.SquareDistanceToSegment(localPoint, A, B);
                    if (d < lowestKey)
                    {
                        // then queue for checking point
                        Triangle t1 = t.neighbors[j];
                        if (t1 != null && !hashSet.Contains(t1.id))
                        {
                            queue.Add(d, t1);
                            hashSet.Add(t1.id);
                        }

                        // Seeds are limited to the requested component, but the flood that gathers
                        // constraints around a seed expands into any walkable neighbor.
                        if (t.walkable && t.component == component)
                        {
                            // check if triangle is not walkable
                            if ((t1 == null || !t1.walkable))
                            {
                                    finder.Setup(A, B, radius, localPoint);

                                    triangleList.Clear();
                                    triangleHashSet.Clear();

                                    triangleHashSet.Add(t);

                                    // for the remaining of the walkable triangles
                                    for (int e = 0; e < 3; e++)
                                    {
                                        if (e == j)
                                            continue;

                                        t1 = t.neighbors[e];

                                        if (t1 == null || !t1.walkable)
                                        {
                                            if (!finder.AddStadiumConstraint(t.vertices[(e + 1) % 3].point, t.vertices[(e + 2) % 3].point))
                                                break;
                                        }
                                        else
                                        {
                                            triangleList.Add(t1);
                                            triangleHashSet.Add(t1);
                                        }
                                    }

                                    // BFS: d cannot exceed
                                    while (triangleList.count > 0)
                                    {
                                        if (!finder.HasSolution)
                                            break;

                                        t2 = triangleList.Pop();

                                        for (int k = 0; k < 3; k++)
                                        {
                                            t1 = t2.neighbors[k];
                                            if (t1 != null && triangleHashSet.Contains(t1))
                                                continue;

                                            Vector2 C = t2.vertices[(k + 1) % 3].point;
                                            Vector2 D = t2.vertices[(k + 2) % 3].point;

                                            float sqrDist = (float)Geometry.Segment.SegmentSquareDistance(A, B, C, D);
                                            if (sqrDist <= sqrSearchDistance)
                                            {
                                                if (t1 == null || !t1.walkable)
                                                {
                                                    if (!finder.AddStadiumConstraint(C, D))
                                                        break;
                                                }
                                                else
                                                {
                                                    triangleList.Add(t1);
                                                    triangleHashSet.Add(t1);
                                                }
                                            }

                                        }
                                    }

                                if (finder.HasSolution)
                                {
                                    Vector2 solution = finder.Result;
                                    float dSolution = Vector2.Distance(solution, localPoint) + radius;
                                    dSolution *= dSolution;

                                    if (dSolution < lowestKey)
                                    {
                                        lowestKey = dSolution;
                                        closest = solution;
                                    }

                                    solutionCount++;
                                }

                                if (solutionCount > 2)
                                    return closest;
                            }
                        }
                    }
                }
            }

            return closest;
        }
        
        /// <summary>
        /// Combines the component restriction of the overload above with the triangle reporting of
        /// the out overload of QueryPoint.
        /// </summary>
        public Vector2 QueryPointAtComponent(Vector2 localPoint, float radius, int component, out Triangle resultTriangle, TriangulationWorker worker = null)
        {
            // First, make sure the given point is inside the domain
            localPoint = InboundPoint(localPoint);
            radius = Math.Max(radius * 1.01f, 0.0001f);

            Triangle t;
            Triangle t2;

            // Check if point/radius is colliding on the triangle given by default search
            bool collision = IsPointColliding(localPoint, radius, out t, worker);

            // If not colliding on the first, it will not be colliding anywhere, because
            // even constraints are outlined by triangles
            if (!collision && t.component == component)
            {
                resultTriangle = t;
                return localPoint;
            }


            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryPoint from outside the main thread.");

                worker = this;
            }


            SortedQueue<float, Triangle> queue = worker.SortedQueue;
            FastSet<int> hashSet = worker.IntHashSet;

            PointFinder finder = worker.PointFinder;

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;

            queue.Add(0f, t);
            hashSet.Add(t.id);

            Vector2 closest = Vector2.NaN;

            float lowestKey = float.PositiveInfinity;
            float sqrSearchDistance = 4f * radius * radius;

            int solutionCount = 0;
            while (queue.Count > 0)
            {
                if (queue.PeekKey() > lowestKey)
                    break;

                // start with the triangle that is closest (d0)
                t = queue.Pop();

                // for all neighbors
                for (int j = 0; j < 3; j++)
                {
                    Vector2 A = t.vertices[(j + 1) % 3].point;
                    Vector2 B = t.vertices[(j + 2) % 3].point;

                    // if the distance from the point to the edge of t is lower than the best found so far
                    float d = (float)Geometry.Point.SquareDistanceToSegment(localPoint, A, B);
                    if (d < lowestKey)
                    {
                        // then queue for checking point
                        Triangle t1 = t.neighbors[j];
                        if (t1 != null && !hashSet.Contains(t1.id))
                        {
                            queue.Add(d, t1);
                            hashSet.Add(t1.id);
                        }

                        if (t.walkable && t.component == component)
                        {
                            // check if triangle is not walkable
                            if ((t1 == null || !t1.walkable))
                            {
                                    finder.Setup(A, B, radius, localPoint);

                                    triangleList.Clear();
                                    triangleHashSet.Clear();

                                    triangleHashSet.Add(t);

                                    // for the remaining of the walkable triangles
                                    for (int e = 0; e < 3; e++)
                                    {
                                        if (e == j)
                                            continue;

                                        t1 = t.neighbors[e];

                                        if (t1 == null || !t1.walkable)
                                        {
                                            if (!finder.AddStadiumConstraint(t.vertices[(e + 1) % 3].point, t.vertices[(e + 2) % 3].point))
                                                break;
                                        }
                                        else
                                        {
                                            triangleList.Add(t1);
                                            triangleHashSet.Add(t1);
                                        }
                                    }

                                    // BFS: d cannot exceed
                                    while (triangleList.count > 0)
                                    {
                                        if (!finder.HasSolution)
                                            break;

                                        t2 = triangleList.Pop();

                                        for (int k = 0; k < 3; k++)
                                        {
                                            t1 = t2.neighbors[k];
                                            if (t1 != null && triangleHashSet.Contains(t1))
                                                continue;

                                            Vector2 C = t2.vertices[(k + 1) % 3].point;
                                            Vector2 D = t2.vertices[(k + 2) % 3].point;

                                            float sqrDist = (float)Geometry.Segment.SegmentSquareDistance(A, B, C, D);
                                            if (sqrDist <= sqrSearchDistance)
                                            {
                                                if (t1 == null || !t1.walkable)
                                                {
                                                    if (!finder.AddStadiumConstraint(C, D))
                                                        break;
                                                }
                                                else
                                                {
                                                    triangleList.Add(t1);
                                                    triangleHashSet.Add(t1);
                                                }
                                            }

                                        }
                                    }

                                if (finder.HasSolution)
                                {
                                    Vector2 solution = finder.Result;
                                    float dSolution = Vector2.Distance(solution, localPoint) + radius;
                                    dSolution *= dSolution;

                                    if (dSolution < lowestKey)
                                    {
                                        lowestKey = dSolution;
                                        closest = solution;
                                    }

                                    solutionCount++;
                                }

                                if (solutionCount > 2)
                                {
                                    resultTriangle = QueryTriangle(closest);
                                    return closest;
                                }
                            }
                        }
                    }
                }
            }

            resultTriangle = QueryTriangle(closest);
            return closest;
        }

        /*
        * Gets if any straight line between the 2 given points intersects a non-walkable triangle. 
        */
        public bool QueryVisibility(Vector2 A, Vector2 B, TriangulationWorker worker = null)
        {
            // Equal endpoints count as visible. An endpoint outside the domain, or a start in an
            // unwalkable triangle, counts as blocked.
            if (A == B)
                return true;

            if (!IsPointInbound(A) || !IsPointInbound(B))
                return false;

            Triangle t = QueryTriangle(A);
            if (!t.walkable)
                return false;

            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryVisibility from outside the main thread.");

                worker = this;
            }

            // The flood starts at A's triangle and spreads only through edges that segment AB
            // crosses, so it follows the chain of triangles lying under the segment.
            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;
            triangleList.Add(t);
            triangleHashSet.Add(t);

            Vector2 AB = B - A;
            while (triangleList.count > 0)
            {
                t = triangleList.Pop();

                for (int i = 0; i < 3; i++)
                {
                    Vector2 C = (Vector2)t.vertices[(i + 2) % 3];
                    Vector2 D = (Vector2)t.vertices[(i + 1) % 3];
                    Vector2 CD = D - C;

                    // ACD and BCD place A and B against edge CD, and CAB and DAB place C and D
                    // against AB. An edge counts as crossed when both pairs are on opposite sides
                    // or touching. The sign pattern is fixed, so a crossing is accepted in only
                    // one direction. The edge the flood entered by is therefore rejected from the
                    // new triangle unless an endpoint lies on its line.
                    float ACD = Vector2.Det(A - C, CD);
                    float BCD = Vector2.Det(B - C, CD);

                    if (ACD < 0 || BCD > 0)
                        continue;

                    float CAB = Vector2.Det(C - A, AB);
                    float DAB = Vector2.Det(D - A, AB);

                    if (CAB > 0 || DAB < 0)
                        continue;

                    Triangle t1 = t.neighbors[i];
                    if (t1 == null || !t1.walkable)
                        return false;

                    if (!triangleHashSet.Contains(t1))
                    {
                        triangleList.Add(t1);
                        triangleHashSet.Add(t1);
                    }
                }
            }

            // The flood ran out without meeting a crossed edge that borders the outside or an
            // unwalkable triangle.
            return true;
        }

        /// <summary>
        /// Checks a swept corridor rather than a line. Starting from A's triangle, the flood
        /// spreads across every edge within radius of segment AB, measured segment to segment, and
        /// fails when such an edge borders the outside or an unwalkable triangle. With radius 0,
        /// only edges touching the segment take part.
        /// </summary>
        public bool QueryFullVisibility(Vector2 A, Vector2 B, float radius, TriangulationWorker worker = null)
        {
            if (A == B)
                return true;

            if (!IsPointInbound(A) || !IsPointInbound(B))
                return false;

            Triangle t = QueryTriangle(A);
            if (!t.walkable)
                return false;

            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for QueryVisibility from outside the main thread.");

                worker = this;
            }

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;
            triangleList.Add(t);
            triangleHashSet.Add(t);

            // Squared once, so the loop compares squared distances without taking roots.
            double r2 = radius * radius;
            while (triangleList.count > 0)
            {
                t = triangleList.Pop();

                for (int i = 0; i < 3; i++)
                {
                    Vector2 C = (Vector2)t.vertices[(i + 2) % 3];
                    Vector2 D = (Vector2)t.vertices[(i + 1) % 3];
                    
                    // The comparison is ≤, so an edge at exactly radius distance still takes part.
                    if (Geometry.Segment.SegmentSquareDistance(A, B, C, D) <= r2)
                    {
                        Triangle t1 = t.neighbors[i];
                        if (t1 == null || !t1.walkable)
                            return false;

                        if (!triangleHashSet.Contains(t1))
                        {
                            triangleList.Add(t1);
                            triangleHashSet.Add(t1);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reports whether a disc of the given radius around the point reaches the domain border or
        /// an unwalkable triangle. It floods outward from the point's triangle across edges
        /// strictly closer than radius. An out-of-domain point collides at once.
        /// </summary>
        public bool IsPointColliding(Vector2 localPoint, float radius, TriangulationWorker worker = null)
        {
            if (!IsPointInbound(localPoint))
                return true;

            Triangle t = QueryTriangle(localPoint);

            // With radius zero or less, the walkability of the containing triangle alone decides.
            if (radius <= 0f)
                return !t.walkable;

            float r2 = radius * radius;
            if (t == null || !t.walkable)
                return true;

            if (radius <= 0f)
                return false;

            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for IsPointColliding from outside the main thread.");

                worker = this;
            }

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;
            triangleList.Add(t);
            triangleHashSet.Add(t);

            while (triangleList.count > 0)
            {
                t = triangleList.Pop();

                for (int i = 0; i < 3; i++)
                {
                    // The comparison is strict. With radius 1 (r2 = 1), an edge 0.9 away (0.81
                    // squared) is crossed or reported as a collision, while an edge exactly 1.0
                    // away is ignored.
                    if (Geometry.Point.SquareDistanceToSegment(localPoint, t.vertices[(i + 1) % 3].point, t.vertices[(i + 2) % 3].point) < r2)
                    {
                        Triangle t1 = t.neighbors[i];
                        if (t1 == null || !t1.walkable)
                            return true;

                        if (!triangleHashSet.Contains(t1))
                        {
                            triangleList.Add(t1);
                            triangleHashSet.Add(t1);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as the overload above. It also hands back the containing triangle through t0,
        /// or null when the point is outside the domain, and QueryPoint uses that triangle as its
        /// search seed.
        /// </summary>
        public bool IsPointColliding(Vector2 localPoint, float radius, out Triangle t0, TriangulationWorker worker = null)
        {
            if (!IsPointInbound(localPoint))
            {
                t0 = null;
                return true;
            }

            t0 = QueryTriangle(localPoint);

            if (radius <= 0f)
                return !t0.walkable;

            float r2 = radius * radius;
            if (t0 == null || !t0.walkable)
                return true;

            if (radius <= 0f)
                return false;

            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for IsPointColliding from outside the main thread.");

                worker = this;
            }

            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;
            triangleList.Add(t0);
            triangleHashSet.Add(t0);

            while (triangleList.count > 0)
            {
                Triangle t = triangleList.Pop();

                for (int i = 0; i < 3; i++)
                {
                    if (Geometry.Point.SquareDistanceToSegment(localPoint, t.vertices[(i + 1) % 3].point, t.vertices[(i + 2) % 3].point) < r2)
                    {
                        Triangle t1 = t.neighbors[i];
                        if (t1 == null || !t1.walkable)
                            return true;

                        if (!triangleHashSet.Contains(t1))
                        {
                            triangleList.Add(t1);
                            triangleHashSet.Add(t1);
                        }
                    }
                }
            }

            return false;
        }



        /*
        * Gets the list of obstacles in within a range.
        */
        public void GetObstaclesInRange(Vector2 localPoint, float radius, IList<IObstacle> obstacles, TriangulationWorker worker = null)
        {
            // Collects segment obstacles within radius of the point. It floods from the point's
            // triangle across edges within radius (≤). Border edges, and edges leading from a
            // walkable into an unwalkable triangle, are appended to the caller's list, which is
            // not cleared first. Unwalkable neighbors are not entered.
            float r2 = radius * radius;

            // This is the default main thread worker
            if (worker == null)
            {
                if (Thread.CurrentThread != NavigationWorld.MainThread)
                    throw new Exception("Triangulation Error: Cannot use default worker for GetObstacles from outside the main thread.");

                worker = this;
            }


            FastList<Triangle> triangleList = worker.TriangleList;
            FastSet<Triangle> triangleHashSet = worker.TriangleHashSet;

            // The point is clamped into the domain only for the triangle lookup; the distance
            // tests below use the unclamped point.
            triangleList.Add(QueryTriangle(InboundPoint(localPoint)));

            triangleHashSet.Add(triangleList.Last);

            while (triangleList.count > 0)
            {
                Triangle t = triangleList.Pop();

                for (int i = 0; i < 3; i++)
                {
                    Triangle t1 = t.neighbors[i];

                    Vector2 C = (Vector2)t.vertices[(i + 2) % 3];
                    Vector2 D = (Vector2)t.vertices[(i + 1) % 3];

                    if (Geometry.Point.SquareDistanceToSegment(localPoint, C, D) <= r2)
                    {
                        if (t1 == null)
                        {
                            obstacles.Add(new SegmentObstacle(C, D));
                        }
                        else
                        {
                            if (t.walkable && !t1.walkable)
                            {
                                obstacles.Add(new SegmentObstacle(C, D));
                            }

                            if (!t1.walkable)
                                continue;

                            if (triangleHashSet.Contains(t1))
                                continue;

                            triangleList.Add(t1);
                            triangleHashSet.Add(t1);
                        }
                    }
                }
            }
        }
        #endregion

        /*=======================================
        *             PRIVATE METHODS      
        =======================================*/
        #region "PRIVATE METHODS"
        internal int InsertConstraint(IList<Vector2> constraint)
        {
            // Inserts a closed polygon as constrained edges. The polygon is clipped to the domain,
            // each corner is inserted or reused, and each side, including the closing one, is
            // threaded through the mesh by ScoutSegment with count -1. Returns -1 without changing
            // the mesh when fewer than three corners are given or survive clipping, and 1
            // otherwise.
            int n = constraint.Count;

            if (n < 3)
                return -1;

            FastList<Long2> polygon = InboundPolygon(constraint);
            if (polygon.count < 3)
                return -1;

            Vertex initialVertex = InsertVertex(polygon[0]);
            Vertex A = initialVertex;
            Vertex B;
            for (int i = 1; i < polygon.count; i++)
            {
                B = InsertVertex(polygon[i]);
                // Each side is scouted from the newer corner back to the previous one. That
                // direction, together with the count -1, decides which side of the edge receives
                // which signed count in InsertSegment, and so how walkability changes across it.
                ScoutSegment(B, A, -1);
                A = B;
            }

            // Closing side, from the first corner back to the last one inserted.
            ScoutSegment(initialVertex, A, -1);

            return 1;
        }

        /// <summary>
        /// Same as the overload above for polygons already in integer coordinates; InboundPolygon
        /// still clips them to 0..RESOLUTION.
        /// </summary>
        internal int InsertConstraint(IList<Long2> constraint)
        {
            int n = constraint.Count;

            if (n < 3)
                return -1;

            FastList<Long2> polygon = InboundPolygon(constraint);

            if (polygon.count < 3)
                return -1;

            Vertex initialVertex = InsertVertex(polygon[0]);
            Vertex A = initialVertex;
            Vertex B;
            for (int i = 1; i < polygon.count; i++)
            {
                B = InsertVertex(polygon[i]);
                ScoutSegment(B, A, -1);
                A = B;
            }

            ScoutSegment(initialVertex, A, -1);

            return 1;
        }

        /// <summary>
        /// Finishes a build in a fixed order: walkability flooding, then the lookup grid, then
        /// clearance. Clearance skips unwalkable triangles, so it needs the flood done first.
        /// Clearance is computed when zone is null or zone.clearanceMesh is set.
        /// </summary>
        internal void Process(NavigationZone zone)
        {
            DefineWalkableTriangles();
            BuildGrid();
            CalculateProperties((zone == null ? true : zone.clearanceMesh));

            ready = true; // !!!
        }

        /*
         * Some methods rely on the 3d data (mesh.heightmap). 
         * This method is used to safely apply after workload has finished from a parallel process.
         */
        internal void PostProcess(NavigationZone zone, Mesh mesh)
        {
            // Returns at once when Load or an earlier call has already set postProcessed.
            if (postProcessed)
                return;

            if (zone.heightMesh)
            {
                // Maps integer coordinates onto heightmap samples by integer division. With a
                // heightmap resolution of 257 the multiplier is 32768 / 256 = 128, so coordinate
                // 16384 reads sample 128 and the far border 32769 reads sample 256.
                long heightmapMultiplier = 32768 / (mesh.heightmap.Resolution - 1);

                foreach (Vertex vertex in vertices.Values)
                    vertex.height = mesh.heightmap.GetRawHeight((int)(vertex.coordinate.i / heightmapMultiplier), (int)(vertex.coordinate.j / heightmapMultiplier));
            }

            postProcessed = true;
        }

        /*
        * Gets the polygon that represents the intersection of the given polygon with this domain.
        * !Assert vertexInbound(polygon[i])
        * !Assert polygon.count >= 3
        */
        private FastList<Long2> InboundPolygon(IList<Vector2> localPolygon)
        {
            // Clips the polygon to the domain square in four passes, one per half-plane: i ≤
            // RESOLUTION, j ≤ RESOLUTION, i ≥ 0, j ≥ 0. Each pass walks the edges from the
            // previous vertex P0 to the current P1. An inside P1 is kept, preceded by the crossing
            // point when P0 was outside; an outside P1 after an inside P0 adds only the crossing
            // point. If fewer than three vertices remain after a pass, clipping ends with an empty
            // result.
            long2List_2.Clear();
            FastList<Long2> result = long2List_2; // output list

            long2List_1.Clear();
            FastList<Long2> polygon = long2List_1; // input list

            for (int i = 0; i < localPolygon.Count; i++)
            {
                Vector2 localPoint = localPolygon[i];
                // Local points are rounded to the nearest coordinate step. With size.x = 100, x =
                // 25 gives 25 / (100 / 32769) ≈ 8192.25, stored as 8192.
                Long2 coordinate = new Long2((long)System.Math.Round(localPoint.x / dx), (long)System.Math.Round(localPoint.y / dy));

                polygon.Add(coordinate);
            }

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            Long2 P0 = polygon.Last;
            // A and AB give the clip line as a point and a direction; here it is the vertical line
            // i = RESOLUTION.
            Long2 A = new Long2(RESOLUTION, 0);
            Long2 AB = new Long2(0, 1);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.i <= RESOLUTION)
                {
                    // Worked case: P0 = (32869, 100) outside and P1 = (32669, 100) inside give t =
                    // 0.5 in IntersectionPoint, so (32769, 100) is added before P1.
                    if (P0.i > RESOLUTION)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.i <= RESOLUTION)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }

            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            // Second pass: clips against the horizontal line j = RESOLUTION.
            A = new Long2(RESOLUTION, RESOLUTION);
            AB = new Long2(1, 0);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.j <= RESOLUTION)
                {
                    if (P0.j > RESOLUTION)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.j <= RESOLUTION)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }

            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            // Third pass: clips against the line i = 0, keeping points with i ≥ 0.
            A = new Long2(0, RESOLUTION);
            AB = new Long2(0, 1);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.i >= 0)
                {
                    if (P0.i < 0)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.i >= 0)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }


            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            // Fourth pass: clips against the line j = 0.
            A = new Long2(0, 0);
            AB = new Long2(1, 0);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.j >= 0)
                {
                    if (P0.j < 0)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.j >= 0)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }


            // The returned list is the shared long2List_2 buffer, not a new list.
            return result;
        }

        /*
        * Gets the polygon that represents the intersection of the given polygon with this domain.
        * !Assert vertexInbound(polygon[i])
        * !Assert polygon.count >= 3
        */
        private FastList<Long2> InboundPolygon(IList<Long2> localPolygon)
        {
            // Same four clipping passes for polygons already in integer coordinates. The input is
            // copied into the buffer first, so the caller's list is left unchanged.
            long2List_2.Clear();
            FastList<Long2> polygon = long2List_1; // input list

            long2List_1.Clear();
            FastList<Long2> result = long2List_2; // output list

            for (int i = 0; i < localPolygon.Count; i++)
            {
                polygon.Add(localPolygon[i]);
            }

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            Long2 P0 = polygon.Last;
            Long2 A = new Long2(RESOLUTION, 0);
            Long2 AB = new Long2(0, 1);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.i <= RESOLUTION)
                {
                    if (P0.i > RESOLUTION)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.i <= RESOLUTION)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }

            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            A = new Long2(RESOLUTION, RESOLUTION);
            AB = new Long2(1, 0);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.j <= RESOLUTION)
                {
                    if (P0.j > RESOLUTION)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.j <= RESOLUTION)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }

            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            A = new Long2(0, RESOLUTION);
            AB = new Long2(0, 1);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.i >= 0)
                {
                    if (P0.i < 0)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.i >= 0)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }


            polygon.Clear();
            polygon.Add(result);
            result.Clear();

            if (polygon.count < 3)
            {
                result.Clear();
                return result;
            }

            P0 = polygon.Last;
            A = new Long2(0, 0);
            AB = new Long2(1, 0);

            for (int i = 0; i < polygon.count; i++)
            {
                Long2 P1 = polygon[i];

                if (P1.j >= 0)
                {
                    if (P0.j < 0)
                        result.Add(IntersectionPoint(P0, P1, A, AB));

                    result.Add(P1);
                }
                else if (P0.j >= 0)
                {
                    result.Add(IntersectionPoint(P0, P1, A, AB));
                }

                P0 = P1;
            }


            return result;
        }

        /// <summary>
        /// Intersects line A→B with the line through C in direction CD, as A + t·(B − A) with t =
        /// Det(CD, A − C) / Det(B − A, CD), rounding each component. The lines must not be
        /// parallel. InboundPolygon calls it only for edges whose endpoints lie on opposite sides
        /// of the clip line, so they can't be.
        /// </summary>
        private Long2 IntersectionPoint(Long2 A, Long2 B, Long2 C, Long2 CD)
        {
            Long2 AB = B - A;
            long det = Long2.Det(AB, CD);
            long det1 = Long2.Det(CD, A - C);
            double t = (double)det1 / (double)det;

            return A + new Long2((long)System.Math.Round(AB.i * t), (long)System.Math.Round(AB.j * t));
        }

        /// <summary>
        /// Shoelace sum. Adding Det over consecutive vertex pairs, starting with the closing pair
        /// (last, first), gives twice the signed area. For the square (0,0), (2,0), (2,2), (0,2)
        /// its magnitude is 8.
        /// </summary>
        private long PolygonAreaX2(IList<Long2> polygon)
        {
            long area = 0L;

            int n = polygon.Count;
            int i1 = n - 1;
            int i2 = 0;

            while (i2 < n)
            {
                area += Long2.Det(polygon[i1], polygon[i2]);
                i1 = i2++;
            }

            return area;
        }

        /*
        * Gets an address to an existing vertex or creates a new one if coordinate is new
        */
        private Vertex InsertVertex(Long2 P)
        {
            // Inserts a coordinate into the mesh, or returns the existing vertex when that
            // coordinate is already present. A new vertex is located by a walk starting at refID,
            // and refID moves to the triangle found. If the vertex lies on the line of one of that
            // triangle's edges, that edge and the triangle across it are split by
            // InsertEdgeVertex. Otherwise the triangle is split in three, and both paths then
            // check the new edges with FlipEdge.
            long key = GetVertexHash(P);

            if (vertices.ContainsKey(key))
                return vertices[key];

            Vertex vertex = EnlistVertex(P);

            Triangle t = FindTriangle(P, refID);
            refID = t.id;

            Long2 A = t.vertices[0];
            Long2 B = t.vertices[1];
            Long2 C = t.vertices[2];
            // A zero determinant means P is collinear with AB. P was found inside or on this
            // triangle, so it lies on that edge, which is opposite vertex 2.
            if (Long2.Det(P - A, B - A) == 0L)
            {
                InsertEdgeVertex(vertex, t, 2);
            }
            else if (Long2.Det(P - B, C - B) == 0L)
            {
                InsertEdgeVertex(vertex, t, 0);
            }
            else if (Long2.Det(P - C, A - C) == 0L)
            {
                InsertEdgeVertex(vertex, t, 1);
            }
            else
            {
                InsertFaceVertex(vertex, t);
            }

            return vertex;
        }

        /// <summary>
        /// Splits t into three triangles that each have the new vertex at index 0. In each piece
        /// the old outer edge is edge 0 and keeps t's neighbor and count across it. t1 reuses t's
        /// id and list slot while t2 and t3 are appended, so ids stay equal to positions.
        /// </summary>
        private void InsertFaceVertex(Vertex vertex, Triangle t)
        {
            // the trick is to construct the algorithm maintaining t and e0 values
            // in a way that the case can be 3

            Vertex p0 = t.vertices[0];
            Vertex p1 = t.vertices[1];
            Vertex p2 = t.vertices[2];

            Triangle t1 = factory.NewTriangle(vertex, p1, p2);
            Triangle t2 = factory.NewTriangle(vertex, p2, p0);
            Triangle t3 = factory.NewTriangle(vertex, p0, p1);

            t1.neighbors[0] = t.neighbors[0];
            t1.neighbors[1] = t2;
            t1.neighbors[2] = t3;

            Triangle nb = t1.neighbors[0];
            // The outer neighbor's back link is found with IndexOf(t), which is why t is disposed
            // only after all three outer neighbors have been repointed.
            if (nb != null)
                nb.neighbors[nb.IndexOf(t)] = t1;

            t2.neighbors[0] = t.neighbors[1];
            t2.neighbors[1] = t3;
            t2.neighbors[2] = t1;
            nb = t2.neighbors[0];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t)] = t2;

            t3.neighbors[0] = t.neighbors[2];
            t3.neighbors[1] = t1;
            t3.neighbors[2] = t2;
            nb = t3.neighbors[0];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t)] = t3;

            // Only the outer edges carry counts over; the three new inner edges stay as the
            // factory created them.
            t1.constraints[0] = t.constraints[0];
            t2.constraints[0] = t.constraints[1];
            t3.constraints[0] = t.constraints[2];

            t1.id = t.id;
            t2.id = triangles.Count;
            t3.id = triangles.Count + 1;

            triangles[t1.id] = t1;
            triangles.Add(t2);
            triangles.Add(t3);

            factory.Dispose(t);

            // Flipping edge 0 of each piece tests the old outer edges against the new vertex, and
            // FlipEdge recurses outward from there.
            FlipEdge(t1, 0);
            FlipEdge(t2, 0);
            FlipEdge(t3, 0);
        }

        /// <summary>
        /// Inserts v on edge e0 of t, the edge opposite vertex e0. When triangle t1 lies across
        /// that edge, both are replaced by four triangles fanned around v: t2 and t3 on t's side,
        /// t4 and t5 on t1's side, each with v at index 0 and its outer edge as edge 0. On the
        /// domain border only t's side exists, and it is split in two, with null neighbors on the
        /// border halves.
        /// </summary>
        private void InsertEdgeVertex(Vertex v, Triangle t, int e0)
        {
            Triangle t1 = t.neighbors[e0];

            if (t1 != null)
            {
                int e1 = (e0 + 1) % 3;
                int e2 = (e0 + 2) % 3;

                Vertex p0 = t.vertices[e1];
                Vertex p1 = t.vertices[e2];
                Vertex p2 = t.vertices[e0];

                // k is the slot of t in t1, so q0 is t1's corner opposite the shared edge.
                int k = t1.IndexOf(t);
                int ke1 = (k + 1) % 3;
                int ke2 = (k + 2) % 3;
                Vertex q0 = t1.vertices[k];

                Triangle t2 = factory.NewTriangle(v, p2, p0);
                Triangle t3 = factory.NewTriangle(v, p1, p2);
                Triangle t4 = factory.NewTriangle(v, p0, q0);
                Triangle t5 = factory.NewTriangle(v, q0, p1);

                t2.neighbors[0] = t.neighbors[e2];
                t2.neighbors[1] = t4;
                t2.neighbors[2] = t3;

                Triangle nb = t2.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t)] = t2;

                t3.neighbors[0] = t.neighbors[e1];
                t3.neighbors[1] = t2;
                t3.neighbors[2] = t5;

                nb = t3.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t)] = t3;

                t4.neighbors[0] = t1.neighbors[ke1];
                t4.neighbors[1] = t5;
                t4.neighbors[2] = t2;

                nb = t4.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t1)] = t4;

                t5.neighbors[0] = t1.neighbors[ke2];
                t5.neighbors[1] = t3;
                t5.neighbors[2] = t4;

                nb = t5.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t1)] = t5;

                // Besides the outer edges, the two halves of the split edge inherit its count: t2
                // and t3 from t.constraints[e0], t4 and t5 from t1.constraints[k]. A constrained
                // edge therefore stays constrained along its whole length after the split.
                t2.constraints[0] = t.constraints[e2];
                t2.constraints[1] = t.constraints[e0];

                t3.constraints[0] = t.constraints[e1];
                t3.constraints[2] = t.constraints[e0];

                t4.constraints[0] = t1.constraints[ke1];
                t4.constraints[2] = t1.constraints[k];

                t5.constraints[0] = t1.constraints[ke2];
                t5.constraints[1] = t1.constraints[k];

                // The four replacements take the two freed slots, t's and t1's ids, plus two
                // appended positions.
                t2.id = t.id;
                t3.id = t1.id;
                t4.id = triangles.Count;
                t5.id = triangles.Count + 1;

                triangles[t2.id] = t2;
                triangles[t3.id] = t3;
                triangles.Add(t4);
                triangles.Add(t5);

                factory.Dispose(t);
                factory.Dispose(t1);

                FlipEdge(t2, 0);
                FlipEdge(t3, 0);
                FlipEdge(t4, 0);
                FlipEdge(t5, 0);
            }
            else
            {
                // Border case: the split edge has no triangle across it, so only two replacements
                // are made and one of them is appended.
                int e1 = (e0 + 1) % 3;
                int e2 = (e0 + 2) % 3;

                Vertex p0 = t.vertices[e1];
                Vertex p1 = t.vertices[e2];
                Vertex p2 = t.vertices[e0];

                Triangle t2 = factory.NewTriangle(v, p2, p0);
                Triangle t3 = factory.NewTriangle(v, p1, p2);

                t2.neighbors[0] = t.neighbors[e2];
                t2.neighbors[1] = null;
                t2.neighbors[2] = t3;

                Triangle nb = t2.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t)] = t2;

                t3.neighbors[0] = t.neighbors[e1];
                t3.neighbors[1] = t2;
                t3.neighbors[2] = null;

                nb = t3.neighbors[0];
                if (nb != null)
                    nb.neighbors[nb.IndexOf(t)] = t3;

                t2.constraints[0] = t.constraints[e2];
                t2.constraints[1] = t.constraints[e0];

                t3.constraints[0] = t.constraints[e1];
                t3.constraints[2] = t.constraints[e0];

                t2.id = t.id;
                t3.id = triangles.Count;

                triangles[t2.id] = t2;
                triangles.Add(t3);

                factory.Dispose(t);

                FlipEdge(t2, 0);
                FlipEdge(t3, 0);
            }
        }

        /*
        * Creates a new vertex and inserts it into the vertex dictionary based on its coordinate
        */
        private Vertex EnlistVertex(Long2 coordinate)
        {
            // Registers a vertex without touching any triangle. Dictionary.Add throws for a key
            // already present, so callers check for an existing vertex first, as InsertVertex
            // does.
            Vertex result = factory.NewVertex(coordinate, LocalCoordinateToLocalPoint(coordinate));
            vertices.Add(GetVertexHash(coordinate), result);

            return result;
        }

        /*
        * Gets the key for the vertex-coordinate dictionary
        */
        public static long GetVertexHash(Long2 coordinate)
        {
            // Packs (i, j) into one long as i + j·(RESOLUTION + 1). Within the domain i never
            // exceeds RESOLUTION, so distinct coordinates give distinct keys. Example: (5, 2)
            // gives 5 + 2·32770 = 65545.
            return coordinate.i + coordinate.j * (RESOLUTION + 1);
        }

        /// <summary>
        /// Threads a constrained segment from vertexA to vertexB through the mesh with count crep.
        /// It first finds the triangle at vertexA whose corner opens toward B. It then walks across
        /// the edges the segment crosses, collecting them in otriPath, and hands the path to
        /// InsertSegment once B is reached. A segment passing exactly through a vertex is split
        /// there and the rest is scouted recursively. A crossing with an existing constrained edge
        /// gets a vertex of its own first.
        /// </summary>
        private void ScoutSegment(Vertex vertexA, Vertex vertexB, int crep)
        {
            if (vertexA == vertexB)
                return;

            // The walk starts at refID's triangle when that triangle already touches vertexA,
            // avoiding a point location.
            Triangle t = triangles[this.refID];

            if (!t.HasVertex(vertexA))
                t = FindTriangle((Long2)vertexA, this.refID);

            Long2 A = (Long2)vertexA;
            Long2 B = (Long2)vertexB;
            Long2 AB = B - A;

            OTri initialTriangle = GetScoutTriangle(t, vertexA, AB);

            // otriList_1 is shared with the recursive calls. Each call either hands the path to
            // InsertSegment, which clears it, or returns right after recursing, so no caller reads
            // the path after it has been reused.
            otriList_1.Clear();
            FastList<OTri> otriPath = otriList_1;
            otriPath.Add(initialTriangle);
            t = initialTriangle.triangle;

            if (t.HasVertex(vertexB))
            {
                InsertSegment(vertexA, vertexB, otriPath, crep);
                return;
            }

            // From here on, e0 is the edge through which the segment leaves the current triangle,
            // and p0, p1 are its endpoints.
            int e0 = initialTriangle.e;
            int p = 0;
            while (true)
            {
                // The number of steps is capped at the triangle count, and exceeding it throws.
                if (p++ > triangles.count)
                    throw new Exception("Internal triangulation error.");

                int e1 = (e0 + 1) % 3;
                int e2 = (e0 + 2) % 3;

                Vertex p0 = t.vertices[e1];
                Vertex p1 = t.vertices[e2];

                // !Assert p0 != V0
                // !Assert p1 != V0

                if (Long2.Det((Long2)p0 - A, AB) == 0L)
                {
                    // p0 lies on the segment's line, so the segment is inserted up to p0 and the
                    // remainder from p0 to B is scouted anew.
                    InsertSegment(vertexA, p0, otriPath, crep);
                    ScoutSegment(p0, vertexB, crep);
                    return;
                }

                if (Long2.Det((Long2)p1 - A, AB) == 0L)
                {
                    InsertSegment(vertexA, p1, otriPath, crep);
                    ScoutSegment(p1, vertexB, crep);
                    return;
                }

                // The exit edge is already constrained, so the two constraints must meet at a
                // shared vertex at their crossing.
                if (t.Constraint(e0))
                {
                    Long2 E0E1 = p1 - p0;
                    Long2 AE0 = A - (Long2)p0;
                    long A1 = Long2.Det(AB, E0E1);
                    long A2 = Long2.Det(E0E1, AE0);
                    // The crossing of AB with the edge line is A + AB·(A2 / A1), computed in
                    // doubles, then clamped to the domain and rounded to the grid. Example: A =
                    // (0,0), B = (10,10) and an edge from (0,10) to (10,0) give A1 = -200 and A2 =
                    // -100, so the crossing is (5, 5).
                    Vector2d point = new Vector2d(
                        A.i + A2 * (AB.i / (double)A1),
                        A.j + A2 * (AB.j / (double)A1)
                    );

                    point.x = Math.Clamp(point.x, 0.0, RESOLUTION);
                    point.y = Math.Clamp(point.y, 0.0, RESOLUTION);

                    Long2 coord = new Long2((long)System.Math.Round(point.x), (long)System.Math.Round(point.y));

                    refID = t.id;

                    Vertex vertex;
                    // Rounding may land on an edge endpoint, in which case that vertex is reused.
                    // It may land exactly on the edge line, in which case the edge is split in
                    // place. Otherwise it lands off the edge.
                    if (coord == (Long2)p0)
                    {
                        vertex = p0;
                    }
                    else if (coord == (Long2)p1)
                    {
                        vertex = p1;
                    }
                    else if (Long2.Det(coord - (Long2)p0, E0E1) == 0L)
                    {
                        vertex = EnlistVertex(coord);
                        InsertEdgeVertex(vertex, t, e0);
                    }
                    else
                    {
                        // Off the edge: the old constraint is removed from both sides, the edge
                        // may flip, and the rounded point is inserted as an ordinary vertex. The
                        // old constraint is then rebuilt as two segments from that vertex to p0
                        // and to p1. The two halves run in opposite directions from the new
                        // vertex, hence the opposite signs of crep_.
                        int crep_ = t.constraints[e0];

                        t.constraints[e0] = int.MinValue;
                        Triangle nb = t.neighbors[e0];
                        if (nb != null)
                            nb.constraints[nb.IndexOf(t)] = int.MinValue;

                        refID = t.id;
                        FlipEdge(t, e0);

                        vertex = InsertVertex(coord);
                        ScoutSegment(vertex, p0, crep_);
                        ScoutSegment(vertex, p1, -crep_);
                    }

                    // Both parts of the original segment are scouted from the crossing vertex.
                    ScoutSegment(vertex, vertexB, crep);
                    ScoutSegment(vertexA, vertex, crep);

                    return;
                }

                // Steps into the triangle across the exit edge; its entry edge index is found from
                // the triangle just left.
                Triangle t1 = t;
                t = t.neighbors[e0];
                e0 = t.IndexOf(t1);

                otriPath.Add(new OTri(t, e0));
                Vertex p2 = t.vertices[e0];

                // p2, the new triangle's corner opposite the entry edge, decides the next step. On
                // the segment's line it ends this part of the segment. On one side the segment
                // leaves through edge e0+1, and on the other through edge e0+2.
                long val = Long2.Det((Long2)p2 - A, AB);

                if (val == 0L)
                {
                    InsertSegment(vertexA, p2, otriPath, crep);

                    if (p2 != vertexB)
                        ScoutSegment(p2, vertexB, crep);

                    return;
                }

                if (val < 0L)
                    e0 = (e0 + 1) % 3;
                else //(value > 0)
                    e0 = (e0 + 2) % 3;
            }
        }

        /// <summary>
        /// Makes segment A→B a constrained edge. If the path holds one triangle, A→B is already an
        /// edge and only its signed counts change: one side by -crep, the other by +crep, starting
        /// fresh when a slot is int.MinValue. Otherwise the crossed triangles form a cavity split
        /// by A→B into a right chain R and a left chain L. Each chain is retriangulated and linked
        /// across the new edge, the new triangles fill the freed ids, and the old ones are
        /// disposed.
        /// </summary>
        private void InsertSegment(Vertex A, Vertex B, FastList<OTri> otriPath, int crep)
        {
            Long2 AB = B - A;

            // Case 2 1 Triangulation with 1 element
            OTri otri = otriPath[0];
            Triangle t = otri.triangle;
            int e0 = otri.e;
            int e1 = (e0 + 1) % 3;
            int e2 = (e0 + 2) % 3;

            if (otriPath.count == 1)
            {
                if (t.vertices[e1] == B)
                {
                    // Example with crep = -1 and an uncounted edge: B at e1 sets t's slot e2 to 1
                    // and the neighbor's matching slot to -1. Inserting the same segment again
                    // makes them 2 and -2.
                    t.constraints[e2] = t.constraints[e2] == int.MinValue ? -crep : t.constraints[e2] - crep;

                    Triangle t1 = t.neighbors[e2];
                    if (t1 != null)
                    {
                        int k = t1.IndexOf(t);
                        t1.constraints[k] = t1.constraints[k] == int.MinValue ? crep : t1.constraints[k] + crep;
                    }
                }
                else
                {
                    // B at e2 means the segment lies on the edge opposite e1, and the signs are
                    // mirrored relative to the branch above.
                    t.constraints[e1] = t.constraints[e1] == int.MinValue ? crep : t.constraints[e1] + crep;

                    Triangle t1 = t.neighbors[e1];
                    if (t1 != null)
                    {
                        int k = t1.IndexOf(t);
                        t1.constraints[k] = t1.constraints[k] == int.MinValue ? -crep : t1.constraints[k] - crep;
                    }
                }

                // The touched triangle becomes the next starting point for later walks.
                refID = t.id;
                otriPath.Clear();
                return;
            }

            // Case 2 2 Triangulation with N > 1 elements
            // Part 1: build the 2 polygons
            edgeList_1.Clear();
            FastList<Edge> R = edgeList_1; // right list
            edgeList_2.Clear();
            FastList<Edge> L = edgeList_2; // left list

            // The first triangle contributes its two edges at A: the one opposite e1 goes to R and
            // the one opposite e2 goes to L. Each carries its outside neighbor and count.
            R.Add(new Edge(t.vertices[e2], A, t.neighbors[e1], t.constraints[e1]));
            L.Add(new Edge(A, t.vertices[e1], t.neighbors[e2], t.constraints[e2]));

            for (int i = 1; i < otriPath.count - 1; i++)
            {
                otri = otriPath[i];
                t = otri.triangle;
                e0 = otri.e;
                e1 = (e0 + 1) % 3;
                e2 = (e0 + 2) % 3;

                Vertex pj = t.vertices[e0]; //vertexj

                // Each middle triangle adds the edge at its far corner pj to the chain on pj's
                // side of AB, chosen by the sign of Det(pj − A, AB).
                if (Long2.Det(pj - A, AB) < 0L)
                {
                    Edge edge = new Edge(pj, t.vertices[e1], t.neighbors[e2], t.constraints[e2]);
                    Edge last = R.Last;

                    // When the new edge reverses the chain's last edge, both drop their neighbor
                    // link. The modified last edge is a copy, so it is written back through Last.
                    if (edge.A == last.B && edge.B == last.A)
                    {
                        edge.neighbor = null;
                        last.neighbor = null;
                        R.Last = last;
                    }

                    R.Add(edge);
                }
                else
                {
                    Edge edge = new Edge(t.vertices[e2], pj, t.neighbors[e1], t.constraints[e1]);
                    Edge last = L.Last;

                    if (edge.A == last.B && edge.B == last.A)
                    {
                        edge.neighbor = null;
                        last.neighbor = null;
                        L.Last = last;
                    }

                    L.Add(edge);
                }
            }

            otri = otriPath.Last;
            t = otri.triangle;
            e0 = otri.e;
            e1 = (e0 + 1) % 3;
            e2 = (e0 + 2) % 3;

            // R is closed with the new edge A→B, which has no outside neighbor and count -crep. L
            // still lacks its closing edge.
            R.Add(new Edge(B, t.vertices[e1], t.neighbors[e2], t.constraints[e2]));
            R.Add(new Edge(A, B, null, -crep));
            L.Add(new Edge(t.vertices[e2], B, t.neighbors[e1], t.constraints[e1]));

            // Part 2: triangulate and adjust properties
            R.Reverse();

            triangleList_1.Clear();
            FastList<Triangle> polygonTriangles = triangleList_1;

            // R is triangulated first, after the reversal above. Both chains' triangles are
            // collected in the same list.
            TriangulatePolygon(R, polygonTriangles);

            // The top triangle is the one from R's triangulation that contains both A and B. L is
            // then closed with edge B→A pointing at it with count crep, so L's triangulation links
            // across the new constrained edge and its two sides hold opposite counts.
            Triangle topTriangle = null;
            for (int i = 0; i < polygonTriangles.count; i++)
            {
                t = polygonTriangles[i];
                bool top = false;

                if (t.vertices[0] == A)
                {
                    if (t.vertices[1] == B || t.vertices[2] == B)
                        top = true;
                }
                else if (t.vertices[1] == A)
                {
                    if (t.vertices[2] == B || t.vertices[0] == B)
                        top = true;
                }
                else if (t.vertices[2] == A)
                {
                    if (t.vertices[0] == B || t.vertices[1] == B)
                        top = true;
                }

                if (!top)
                    continue;

                L.Add(new Edge(B, A, t, crep));
                topTriangle = t;
                break;
            }

            TriangulatePolygon(L, polygonTriangles);

            // Triangles are popped from the end of the shared list and take the ids of the removed
            // path triangles first. A cavity crossed by k triangles has k + 2 corners, so a plain
            // triangulation of it has k triangles, and the following loop normally finds nothing
            // left to append.
            for (int i = 0; i < otriPath.count; i++)
            {
                t = polygonTriangles.Pop();
                t.id = otriPath[i].triangle.id;
                triangles[t.id] = t;
            }

            while (polygonTriangles.count > 0)
            {
                t = polygonTriangles.Pop();
                t.id = triangles.count;
                triangles.Add(t);
            }

            // Check result
            refID = topTriangle.id;

            // Part 3: memory sync
            R.Clear();
            L.Clear();

            // Old triangles are disposed only now, after TriangulatePolygon has repointed their
            // outside neighbors to the new triangles.
            for (int i = 0; i < otriPath.count; i++)
                factory.Dispose(otriPath[i].triangle);

            otriPath.Clear();
        }

        /// <summary>
        /// Rotates around vertex A, starting at t, until it finds the triangle whose corner at A
        /// opens toward direction AB. A corner vertex on the wrong side of AB moves the search to
        /// the neighbor across the edge joining A to that vertex. The returned OTri holds that
        /// triangle and A's index in it. Throws after more steps than there are triangles.
        /// </summary>
        private OTri GetScoutTriangle(Triangle t, Vertex A, Long2 AB)
        {
            int p = 0;
            while (true)
            {
                int e0 = t.IndexOf(A);
                int e1 = (e0 + 1) % 3;
                int e2 = (e0 + 2) % 3;

                if (Long2.Det(t.vertices[e1] - A, AB) < 0L)
                {
                    t = t.neighbors[e2];
                }
                else if (Long2.Det(t.vertices[e2] - A, AB) > 0L)
                {
                    t = t.neighbors[e1];
                }
                else
                {
                    return new OTri(t, e0);
                }

                if (p++ > triangles.count)
                    throw new Exception("Internal triangulation error: Could not locate triangle.");
            }
        }

        /*
        * Pass 01
        */
        private void DefineWalkableTriangles()
        {
            // First, we find any triangle on the outer boundary
            Vertex vertexA = vertices[GetVertexHash(new Long2(0, 0))];
            // Seeds the flood from a border triangle at corner (0,0). It takes a triangle holding
            // that corner, then rotates around the corner until the edge from the corner opposite
            // vertex e0+1 has no neighbor, that is, until the edge lies on the domain border.
            Triangle t = FindTriangle((Long2)vertexA, 0);
            int e0 = t.IndexOf(vertexA);

            Triangle tnb = t.neighbors[(e0 + 1) % 3];
            while (tnb != null)
            {
                t = tnb;
                e0 = t.IndexOf(vertexA);
                tnb = t.neighbors[(e0 + 1) % 3];
            }

            int crep0 = t.constraints[(e0 + 1) % 3];
            // The region outside the domain counts as 1. An uncounted border edge seeds 1, and a
            // border edge with count c seeds 1 − c, e.g. 2 for c = -1. A value of 0 or less is
            // walkable, so with no constraints at all the flood makes the whole mesh unwalkable.
            int inside = crep0 == int.MinValue ? 1 : 1 - crep0;

            // A fresh mark tags the triangles this flood visits. Component numbering starts at 1
            // and grows when a walkable region is entered across a constraint.
            int mark = currentMark++;
            int component = 1;

            t.mark = mark;
            t.walkability = inside;
            t.walkable = t.walkability <= 0;
            t.component = component;

            FloodWalkability(t, inside, mark, ref component);
        }

        /// <summary>
        /// Fills one region and then its neighbors. An iterative DFS copies t0's walkability,
        /// walkable flag and component to the triangles reachable without crossing a constrained
        /// edge, and records each constrained crossing as a (triangle, neighbor) pair. Afterwards,
        /// each recorded neighbor not yet marked starts a region whose value is inside plus the
        /// count on the crossed edge on the side being left. That region is filled by a recursive
        /// call, and a walkable one gets the next component number.
        /// </summary>
        private void FloodWalkability(Triangle t0, int inside, int mark, ref int component)
        {
            // Iterative DFS
            FastList<Triangle> segT = factory.NewTriangleList();
            // Scratch lists come from the factory and are returned at the end. Recursion depth
            // grows with how deeply regions nest.
            FastList<Triangle> segTNb = factory.NewTriangleList();
            FastList<Triangle> stack = factory.NewTriangleList();
            stack.Add(t0);

            while (stack.count > 0)
            {
                Triangle t = stack.Pop();

                for (int i = 0; i < 3; i++)
                {
                    Triangle tnb = t.neighbors[i];

                    if (tnb == null || tnb.mark == mark)
                        continue;

                    if (t.Constraint(i))
                    {
                        // register find seg
                        segT.Add(t);
                        segTNb.Add(tnb);
                    }
                    else
                    {
                        // Marking on push keeps a triangle from being pushed twice.
                        tnb.mark = mark;
                        tnb.walkability = t0.walkability;
                        tnb.walkable = t0.walkable;
                        tnb.component = t0.component;
                        stack.Add(tnb);
                    }
                }
            }

            factory.Dispose(stack);

            for (int i = 0; i < segT.count; i++)
            {
                Triangle t = segT[i];
                Triangle tnb = segTNb[i];
                // A neighbor may already have been reached from another crossing or by a nested
                // region's flood; it is then skipped.
                if (tnb.mark == mark)
                    continue;

                // Example: in a region of value 1, crossing an edge whose count on this side is -1
                // gives 0, so the region beyond is walkable and, if it is the first such region,
                // becomes component 2.
                int crep = inside + t.constraints[t.IndexOf(tnb)];
                tnb.mark = mark;
                tnb.walkability = crep;
                tnb.walkable = tnb.walkability <= 0;

                if (tnb.walkable)
                    tnb.component = ++component;

                FloodWalkability(tnb, crep, mark, ref component);
            }

            factory.Dispose(segT);
            factory.Dispose(segTNb);

            return;
        }

        /*
        *  Pass 02
        */
        private void BuildGrid()
        {
            // Fills triangleGrid by locating one sample coordinate per cell. Here n = 32769 / 16 =
            // 2048, and cell (i, j) is sampled at (2048·(i+1), 2048·(j+1)), its upper corner in
            // coordinate space: (2048, 2048) for cell (0,0) and (32768, 32768) for cell (15,15).
            // Each column is walked upward from the previous cell's triangle, which keeps the
            // searches short.
            long n = RESOLUTION / (long)GRID_RESOLUTION;
            Long2 first = new Long2(n, n);

            for (int i = 0; i < GRID_RESOLUTION; i++)
            {
                Long2 coordinate = first + new Long2((long)i, 0L) * n;
                Triangle t = FindTriangle(coordinate, refID);
                refID = t.id;
                triangleGrid[i] = refID;
                int id0 = refID;

                for (int j = 1; j < GRID_RESOLUTION; j++)
                {
                    coordinate = first + new Long2((long)i, (long)j) * n;

                    Triangle st = FindTriangle(coordinate, refID);
                    refID = st.id;

                    triangleGrid[i + j * GRID_RESOLUTION] = refID;
                }

                // Restored so that the next column's first search starts from this column's bottom
                // cell.
                refID = id0;
            }
        }

        /*
        * Pass 03
        */
        private void CalculateProperties(bool clearance)
        {
            // For each walkable triangle, computes per corner k a squared clearance
            // sqrClearance[k] and the point realizing it, chokePoints[k]. If the angle at an
            // endpoint of the opposite edge is obtuse, the value is that endpoint's adjacent edge
            // length squared. Otherwise, if the opposite edge borders the outside or an unwalkable
            // triangle, it is the squared distance from corner k to that edge. Otherwise
            // SearchWidth runs across the opposite edge. With clearance off, walkable triangles
            // get infinity in all three slots.
            for (int i = 0; i < triangles.count; i++)
            {
                Triangle t = triangles[i];

                if (!t.walkable)
                    continue;

                if (!clearance)
                {
                    t.sqrClearance[0] = float.PositiveInfinity;
                    t.sqrClearance[1] = float.PositiveInfinity;
                    t.sqrClearance[2] = float.PositiveInfinity;

                    continue;
                }

                Vector2 A = (Vector2)t.vertices[0];
                Vector2 B = (Vector2)t.vertices[1];
                Vector2 C = (Vector2)t.vertices[2];

                float BC2 = Vector2.SquareDistance(B, C);
                float CA2 = Vector2.SquareDistance(C, A);
                float AB2 = Vector2.SquareDistance(A, B);

                // An angle of exactly 90° counts as obtuse here, because the dot product test uses
                // ≤ 0.
                bool obtuseA = Vector2.Dot(C - A, B - A) <= 0f;
                bool obtuseB = Vector2.Dot(A - B, C - B) <= 0f;
                bool obtuseC = Vector2.Dot(B - C, A - C) <= 0f;

                Triangle t0 = t.neighbors[0];
                Triangle t1 = t.neighbors[1];
                Triangle t2 = t.neighbors[2];

                Vector2 chokePoint;
                float W1;
                if (obtuseB)
                {
                    chokePoint = B;
                    W1 = AB2;
                }
                else if (obtuseC)
                {
                    chokePoint = C;
                    W1 = CA2;
                }
                else if (t0 == null || !t0.walkable)
                {
                    // Squared distance from A to the point LineClosestPoint returns for A on line
                    // BC.
                    chokePoint = (Vector2)Geometry.Point.LineClosestPoint(A, B, C);
                    W1 = Vector2.SquareDistance(chokePoint, A);
                }
                else
                {
                    int e0 = t0.IndexOf(t);
                    Vertex vertexA = t.vertices[0];
                    float width;
                    if (CA2 < AB2)
                    {
                        width = CA2;
                        chokePoint = C;
                    }
                    else
                    {
                        width = AB2;
                        chokePoint = B;
                    }
                    // SearchWidth continues into t0 through its two far edges. Each call can
                    // shrink the width and move chokePoint, and the inner call's result is the
                    // starting bound of the outer one.
                    W1 = SearchWidth(t0, vertexA, (e0 + 1) % 3, SearchWidth(t0, vertexA, (e0 + 2) % 3, width, ref chokePoint), ref chokePoint);
                }

                Vector2 chokePoint1;
                float W2;
                if (obtuseC)
                {
                    chokePoint1 = C;
                    W2 = BC2;
                }
                else if (obtuseA)
                {
                    chokePoint1 = A;
                    W2 = AB2;
                }
                else if (t1 == null || !t1.walkable)
                {
                    chokePoint1 = (Vector2)Geometry.Point.LineClosestPoint(B, C, A);
                    W2 = Vector2.SquareDistance(chokePoint1, B);
                }
                else
                {
                    int e1 = t1.IndexOf(t);
                    Vertex vertexB = t.vertices[1];
                    float width;
                    if (AB2 < BC2)
                    {
                        chokePoint1 = A;
                        width = AB2;
                    }
                    else
                    {
                        chokePoint1 = C;
                        width = BC2;
                    }
                    W2 = SearchWidth(t1, vertexB, (e1 + 1) % 3, SearchWidth(t1, vertexB, (e1 + 2) % 3, width, ref chokePoint1), ref chokePoint1);
                }

                Vector2 chokePoint2;
                float W3;
                if (obtuseA)
                {
                    chokePoint2 = A;
                    W3 = CA2;
                }
                else if (obtuseB)
                {
                    chokePoint2 = B;
                    W3 = BC2;
                }
                else if (t2 == null || !t2.walkable)
                {
                    chokePoint2 = (Vector2)Geometry.Point.LineClosestPoint(C, A, B);
                    W3 = Vector2.SquareDistance(chokePoint2, C);
                }
                else
                {
                    int e2 = t2.IndexOf(t);
                    Vertex vertexC = t.vertices[2];
                    float width;
                    if (CA2 < BC2)
                    {
                        width = CA2;
                        chokePoint2 = A;
                    }
                    else
                    {
                        width = BC2;
                        chokePoint2 = B;
                    }
                    W3 = SearchWidth(t2, vertexC, (e2 + 1) % 3, SearchWidth(t2, vertexC, (e2 + 2) % 3, width, ref chokePoint2), ref chokePoint2);
                }

                // A choke point equal to one of the triangle's other two corners is stored as NaN,
                // so a stored point marks a place found on a blocking edge rather than an edge
                // endpoint.
                if (!(chokePoint == B || chokePoint == C))
                    t.chokePoints[0] = chokePoint;
                else
                    t.chokePoints[0] = Vector2.NaN;

                if (!(chokePoint1 == C || chokePoint1 == A))
                    t.chokePoints[1] = chokePoint1;
                else
                    t.chokePoints[1] = Vector2.NaN;

                if (!(chokePoint2 == A || chokePoint2 == B))
                    t.chokePoints[2] = chokePoint2;
                else
                    t.chokePoints[2] = Vector2.NaN;

                t.sqrClearance[0] = W1;
                t.sqrClearance[1] = W2;
                t.sqrClearance[2] = W3;
            }
        }

        /// <summary>
        /// Recursively looks for a blocking edge closer to corner C than the current squared width.
        /// In triangle t, the edge opposite index c, with endpoints D and E, is skipped when the
        /// angle at D or E is obtuse. It is pruned when the perpendicular distance already exceeds
        /// width. A blocking edge returns its squared distance and moves chokePoint to the foot F.
        /// A walkable neighbor is searched further with the bound unchanged: with width 4 and F at
        /// 1.5 (2.25 squared), the search continues with 4, not 2.25.
        /// </summary>
        private float SearchWidth(Triangle t, Vertex C, int c, float width, ref Vector2 chokePoint)
        {
            int d = (c + 1) % 3;
            int e = (c + 2) % 3;
            Vertex D = t.vertices[d];
            Vertex E = t.vertices[e];

            if (IsObtuse((Long2)C, (Long2)E, (Long2)D) || IsObtuse((Long2)C, (Long2)D, (Long2)E))
                return width;

            Vector2 F = (Vector2)Geometry.Point.LineClosestPoint(C, D, E);
            float testWidth = Vector2.SquareDistance(F, (Vector2)C);

            if (testWidth > width)
                return width;

            if (t.neighbors[c] == null || !t.neighbors[c].walkable)
            {
                chokePoint = F;
                return testWidth;
            }

            Triangle nbT = t.neighbors[c];
            int g = nbT.IndexOf(t);
            width = SearchWidth(nbT, C, (g + 1) % 3, width, ref chokePoint);
            width = SearchWidth(nbT, C, (g + 2) % 3, width, ref chokePoint);

            return width;
        }

        /// <summary>
        /// Checks the angle at B: a non-positive dot product of B→A and B→C means 90° or more.
        /// </summary>
        private bool IsObtuse(Long2 A, Long2 B, Long2 C)
        {
            // Could the clearance triangle be obtuse?
            // illustration: looking from A, is the angle ABC on the positive side?
            return (Long2.Dot(A - B, C - B) <= 0);
        }

        /// <summary>
        /// Delaunay edge flip. If the neighbor's far corner p3 lies inside the circle through t's
        /// corners, the shared diagonal p0–p1 is replaced by p2–p3. Constrained and border edges
        /// are left as they are. The two new triangles take the old ids, and the check recurses on
        /// the two edges opposite p2, which came from t1. From the vertex insertions,
        /// t.vertices[e0] is the new vertex, so the checks spread outward from it.
        /// </summary>
        private void FlipEdge(Triangle t, int e0)
        {
            if (t.Constraint(e0))
                return; // constraints cannot be flipped

            Triangle t1 = t.neighbors[e0];
            if (t1 == null)
                return; // edge is on bounding frame

            int e1 = (e0 + 1) % 3;
            int e2 = (e0 + 2) % 3;

            int k = t1.IndexOf(t);

            Vertex p0 = t.vertices[e1];
            Vertex p1 = t.vertices[e2];
            Vertex p2 = t.vertices[e0];
            Vertex p3 = t1.vertices[k];

            if (!InCircle(p0, p1, p2, p3))
                return;

            int e3 = (k + 1) % 3;
            int e4 = (k + 2) % 3;

            Triangle t2 = factory.NewTriangle(p1, p2, p3);
            Triangle t3 = factory.NewTriangle(p0, p3, p2);

            t2.neighbors[0] = t3;
            t2.neighbors[1] = t1.neighbors[e4];
            t2.neighbors[2] = t.neighbors[e1];

            Triangle nb = t2.neighbors[1];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t1)] = t2;

            nb = t2.neighbors[2];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t)] = t2;

            t3.neighbors[0] = t2;
            t3.neighbors[1] = t.neighbors[e2];
            t3.neighbors[2] = t1.neighbors[e3];

            nb = t3.neighbors[1];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t)] = t3;

            nb = t3.neighbors[2];
            if (nb != null)
                nb.neighbors[nb.IndexOf(t1)] = t3;

            // The new inner edge between t2 and t3 carries no count, because a constrained edge is
            // never flipped; only the four outer edges carry their counts over.
            t2.constraints[1] = t1.constraints[e4];
            t2.constraints[2] = t.constraints[e1];

            t3.constraints[1] = t.constraints[e2];
            t3.constraints[2] = t1.constraints[e3];

            t2.id = t.id;
            t3.id = t1.id;

            triangles[t2.id] = t2;
            triangles[t3.id] = t3;

            factory.Dispose(t);
            factory.Dispose(t1);

            FlipEdge(t2, 1);
            FlipEdge(t3, 2);
            return;
        }

        /// <summary>
        /// In-circle determinant computed relative to D: the sum over the three points X of |D −
        /// X|² times the 2×2 determinant of the other two differences. A positive value is treated
        /// as D lying inside the circle through A, B and C; the sign depends on A, B, C being in
        /// the orientation the triangles use.
        /// </summary>
        private bool InCircle(Long2 A, Long2 B, Long2 C, Long2 D)
        {
            Long2 p0 = D - A;
            Long2 p1 = D - B;
            Long2 p2 = D - C;

            return
                p0.EuclidianSquareMagnitude * Long2.Det(p1, p2) +
                p1.EuclidianSquareMagnitude * Long2.Det(p2, p0) +
                p2.EuclidianSquareMagnitude * Long2.Det(p0, p1) > 0;
        }

        /*
        * Uses a variation of the Ear Clipping algorithm (no GHI nor GLI checks):
        * -> Verifies 3 vertex "ears" (ie. vertex whose internal triangle is not intersected by the polygon)
        * ---> When found, creates a triangle at the location, space permitting on the triangle vertex array,
        * ---> then removes the vertex from the polygon
        * -> Repeat until the polygon is triangulated
        * 
        * Note: this method will perform poorly on some circumstances, but once the polygon is small enough,
        * if it still fails, a linear search for the ear will be performed. If no ear is found, something is really wrong,
        * (reverting to feedback).
        */
        private void TriangulatePolygon(FastList<Edge> polygonEdges, FastList<Triangle> result)
        {
            // The ring of polygon corners is the sequence of edge start points polygonEdges[k].A.
            // Each edge also carries the triangle outside it and its count. An ear's triangle
            // takes over both wherever its sides coincide with polygon edges, and repoints that
            // outside triangle back to itself.
            int n = polygonEdges.count;
            int p = 0;
            int i = 0;
            while (n > 2)
            {
                // It looks lazy, but will only be examined once by opportunity, and "vertices" are only a little more 
                // than what is needed with Art Gallery Problem optimizations.
                if (p++ > n * 2)
                    throw new Exception("Internal triangularion error: Could not triangulate polygon.");

                // ia, i and ib are consecutive corners, and i advances by one each round. p counts
                // candidates since the last ear was clipped; more than 2n of them, for example 10
                // for a pentagon, throws.
                int ia = i % n;
                i = (i + 1) % n; // percurse one by one
                int ib = (i + 1) % n;

                Vertex pa = polygonEdges[ia].A; // could also be edge j pb, but there is some automatic checking while sorting edges
                Vertex pi = polygonEdges[i].A;
                Vertex pb = polygonEdges[ib].A;

                // A non-negative determinant means the corner at pi is reflex or collinear in the
                // orientation used here, so the candidate is rejected.
                if (Long2.Det(pb - pa, pi - pa) >= 0)
                    // if triangle is not oriented in the correct position, don't bother analysing it
                    continue;

                bool notEar = false; // does another vertex lie within the triangle's circumcircle?

                // The other polygon corners, from after pb round to before pa, are tested against
                // the candidate's circumcircle. A corner inside the triangle is also inside that
                // circle, so this test also rules out ears that overlap the rest of the polygon.
                int ic = (ib + 1) % n;
                while (ic != ia) // if some vertex is within the candidate triangle
                {
                    if (InCircle(pa, pi, pb, polygonEdges[ic].A)) // not an "ear"
                    {
                        notEar = true;
                        break;
                    }

                    ic = (ic + 1) % n;
                }

                if (notEar)
                    continue;

                Triangle t = factory.NewTriangle(pa, pi, pb);
                result.Add(t);

                Vertex vertexA = polygonEdges[ia].B;
                Vertex vertexI = polygonEdges[i].B;
                Vertex vertexB = polygonEdges[ib].B;

                // Slot 0 is opposite pa, the side pi–pb. It inherits edge i's outside triangle and
                // count when edge i really runs from pi to pb.
                if (pb == vertexI)
                {
                    Triangle neighbor = polygonEdges[i].neighbor;
                    t.neighbors[0] = neighbor;
                    if (neighbor != null)
                        neighbor.neighbors[neighbor.IndexOf(pi, vertexI)] = t;

                    t.constraints[0] = polygonEdges[i].crep;
                }

                // Slot 1, side pb–pa, is a polygon edge only when the ring has closed around this
                // triangle, typically when three corners are left.
                if (pa == vertexB)
                {
                    Triangle neighbor = polygonEdges[ib].neighbor;
                    t.neighbors[1] = neighbor;
                    if (neighbor != null)
                        neighbor.neighbors[neighbor.IndexOf(pb, vertexB)] = t;

                    t.constraints[1] = polygonEdges[ib].crep;
                }

                if (pi == vertexA)
                {
                    Triangle neighbor = polygonEdges[ia].neighbor;
                    t.neighbors[2] = neighbor;
                    if (neighbor != null)
                        neighbor.neighbors[neighbor.IndexOf(pa, vertexA)] = t;

                    t.constraints[2] = polygonEdges[ia].crep;
                }

                // The clipped corner is replaced by the diagonal pa→pb, which records t as its
                // outside triangle and no count, so the ear that later uses this side links back
                // to t.
                polygonEdges[ia] = new Edge(pa, pb, t, int.MinValue);
                if (vertexB == pi)
                    polygonEdges[ib] = new Edge(pb, vertexB, t, t.constraints[0]);

                polygonEdges.RemoveAt(i);
                n--;

                // Steps the cursor back two places, wrapping near the start, so that corners near
                // the removed one, whose angles changed, are examined again soon. p restarts
                // because progress was made.
                i = (i < 2 ? n - i : i - 2);
                p = 0;
            }

            return;
        }

        /*
        * Gets the containing triangle of the coordinate by searching the triangle tree
        */
        private Triangle FindTriangle(Long2 coordinate, int id0 = 0)
        {
            // Walks from triangle id0 toward the coordinate, crossing an edge that has the point
            // beyond it. Visited triangles get a fresh mark. If the preferred neighbor was already
            // visited and another edge also has the point beyond it, that other edge is taken
            // instead, which breaks cycles in the walk. Throws after more steps than there are
            // triangles.
            id0 = Math.Clamp(id0, 0, triangles.count);

            Triangle t = triangles[id0]; // enables refID to be passed as reference, receiving less computation on average
            int mark = currentMark++;

            int p = 0;
            while (p++ < triangles.count)
            {
                t.mark = mark;
                Long2 A = (Long2)t.vertices[0];
                Long2 B = (Long2)t.vertices[1];
                Long2 C = (Long2)t.vertices[2];

                // A positive Det(P − A, B − A) is treated as P lying beyond edge AB, which is
                // opposite C, hence neighbors[2]. Zero counts as inside, so a point on a shared
                // edge is accepted by the first of the two triangles the walk reaches.
                bool aOutside = Long2.Det(coordinate - A, B - A) > 0L;
                bool bOutside = Long2.Det(coordinate - B, C - B) > 0L;
                bool cOutside = Long2.Det(coordinate - C, A - C) > 0L;

                if (aOutside)
                {
                    Triangle nbT = t.neighbors[2];

                    if (nbT.mark == mark && (bOutside || cOutside))
                        t = bOutside ? t.neighbors[0] : t.neighbors[1];
                    else
                        t = nbT;
                }
                else if (bOutside)
                {
                    Triangle nbT = t.neighbors[0];

                    if (nbT.mark == mark && cOutside)
                        t = t.neighbors[1];
                    else
                        t = nbT;
                }
                else if (cOutside)
                {
                    t = t.neighbors[1];
                }
                else
                {
                    return t;
                }
            }

            throw new Exception("Internal Triangulation Error: Could not locate triangle.");
        }

        /// <summary>
        /// Finds a triangle holding both vertices by rotating around vertexA from a triangle that
        /// contains it, first one way through neighbors[e1]. On reaching the border, it restarts
        /// from that first triangle and rotates the other way through neighbors[e2]. Returns null
        /// when the second sweep reaches the border without finding vertexB, and throws when a full
        /// circle completes without it.
        /// </summary>
        private Triangle FindTriangle(Vertex vertexA, Vertex vertexB, int id0 = 0)
        {
            // loop until one is found
            Triangle t = triangles[id0];

            if (!t.HasVertex(vertexA))
                t = FindTriangle((Long2)vertexA, id0);

            int p = 0;
            Triangle t0 = t; // Origin
            do
            {
                if (p++ > triangles.count)
                    throw new Exception("Internal Triangulation Error: Could not locate triangle");

                if (t0.HasVertex(vertexB))
                    return t0;

                int e0 = t0.IndexOf(vertexA);
                int e1 = (e0 + 1) % 3;

                Triangle t1 = t0.neighbors[e1];

                if (t1 == null)
                {
                    t0 = t;
                    e0 = t0.IndexOf(vertexA);
                    int e2 = (e0 + 2) % 3;

                    t1 = t0.neighbors[e2];
                    while (t1 != null)
                    {
                        t0 = t1;

                        if (t0.HasVertex(vertexB))
                            return t0;

                        e0 = t0.IndexOf(vertexA);
                        e2 = (e0 + 2) % 3;

                        t1 = t0.neighbors[e2];

                        if (p++ > triangles.count)
                        {
                            Debug.LogError("loop broken");
                            return null;
                        }
                    }
                    return null;
                }

                t0 = t1;
            } while (t0 != t); // Complete loop

            throw new Exception("Internal Triangulation Error: Could not locate triangle.");
        }

        /*
        * Converts coordinates into the point relative to the lower normalized corner of the domain.
        * Because some algorithms use the normalized version, it is faster to keep a dictionary consistent
        * information than performing a product every time.
        */
        private Vector2 LocalCoordinateToLocalPoint(Long2 coordinates)
        {
            // Example: with size = (100, 50), coordinate (16384, 32769) maps to about (49.998,
            // 50).
            return new Vector2(coordinates.i * dx, coordinates.j * dy);
        }
        #endregion

        #region "SERIALIZATION"
        /// <summary>
        /// Flattened form read by Load. Vertices are stored as an array and triangles as
        /// Triangle.Serial records; Load resolves their corners through vertex keys and their
        /// neighbors through array indices.
        /// </summary>
        [Serializable]
        public class Serial
        {
            /*=======================================
            *             ATTRIBUTES      
            =======================================*/
            #region "ATTRIBUTES"
            public float dx;
            public float dy;
            public Vector2 size;

            /// <summary>
            /// Holds the triangulation's own Vertex objects, in dictionary enumeration order; Load
            /// builds fresh vertices from them.
            /// </summary>
            public Vertex[] vertices;

            // I could have done this with 3 arrays instead of n*3 but I'm lazy
            public Triangle.Serial[] triangles;

            public bool ready;
            #endregion

            /*=======================================
            *             CONSTRUCTORS      
            =======================================*/
            #region "CONSTRUCTORS"
            public Serial(Triangulation tri)
            {
                dx = tri.dx;
                dy = tri.dy;
                size = tri.size;

                vertices = new Vertex[tri.vertices.Count];

                int i = 0;
                foreach (Vertex vertex in tri.vertices.Values)
                {
                    vertices[i++] = vertex;
                }

                // Triangles are stored in list order, so array positions equal triangle ids,
                // matching how Load assigns ids when it rebuilds them.
                triangles = new Triangle.Serial[tri.triangles.count];

                for (int j = 0; j < triangles.Length; j++)
                {
                    triangles[j] = new Triangle.Serial(tri.triangles[j]);
                }

                ready = true;
            }
            #endregion
        }
        #endregion
    }
}
