/*
 * Recycles navigation mesh objects and scratch collections so they are not allocated again and
 * again. Each New method pops a pooled instance when one exists and otherwise constructs one. Each
 * Dispose overload clears or resets its argument and pushes it back onto the matching pool.
 * Dispose(Triangulation) first returns the triangulation's vertices and triangles, then empties it
 * and pools it. A disposed object must not be used by its former owner, because a later New call
 * may hand the same instance to another caller.
 */
using UnityEngine;

using System;

using NavAI.Collections;

namespace NavAI
{
    internal class Factory
    {
        /// <summary>
        /// Assigned to each triangulation that NewTriangulation returns, whether pooled or new.
        /// </summary>
        public NavigationZone zone;

        // Pools
        private FastList<Triangulation> triangulationPool;
        private FastList<Vertex> vertexPool;
        private FastList<Triangle> trianglePool;

        /// <summary>
        /// Pools of scratch collections; their Dispose overloads clear them before pooling, so a
        /// popped one starts empty.
        /// </summary>
        private FastList<FastList<Triangle>> tListPool;
        private FastList<FastSet<Triangle>> tSetPool;
        private FastList<SortedQueue<float, Triangle>> sqPool;

        // Velocity Pools
        private FastList<PointFinder> pfPool;
        private FastList<FastList<Vector2>> vector2ListPool;

        public Factory( NavigationZone zone )
        {
            this.zone = zone;

            triangulationPool = new FastList<Triangulation>();
            vertexPool = new FastList<Vertex>();
            trianglePool = new FastList<Triangle>();

            tListPool = new FastList<FastList<Triangle>>();
            tSetPool = new FastList<FastSet<Triangle>>();
            sqPool = new FastList<SortedQueue<float, Triangle>>();

            pfPool = new FastList<PointFinder>();
            vector2ListPool = new FastList<FastList<Vector2>>();
        }

        public Triangulation NewTriangulation( Int32 vertexCapacity )
        {
            Triangulation triangulation;
            // vertexCapacity matters only when a new triangulation is built; a pooled one is
            // reused as it is.
            if ( triangulationPool.count > 0 )
            {
                triangulation = triangulationPool.Pop();
            }
            else
            {
                triangulation = new Triangulation( this, vertexCapacity );
            }
            // Set on reuse too, so a pooled triangulation is bound to this factory's current zone.
            triangulation.zone = zone;
            return triangulation;
        }

        public Vertex NewVertex( Long2 coords, Vector2 point )
        {
            // coordinate, point and height are overwritten here, which is why Dispose(Vertex)
            // pools a vertex without resetting them.
            Vertex vertex = ( vertexPool.count > 0 ) ? vertexPool.Pop() : new Vertex();
            vertex.coordinate = coords;
            vertex.point = point;
            vertex.height = 0;
            return vertex;
        }

        public Triangle NewTriangle( Vertex A, Vertex B, Vertex C )
        {
            // Only the vertices are assigned here; a pooled triangle's neighbors, constraints and
            // other data were already reset in Dispose(Triangle).
            Triangle triangle = ( trianglePool.count > 0 ) ? trianglePool.Pop() : new Triangle();
            triangle.vertices[0] = A;
            triangle.vertices[1] = B;
            triangle.vertices[2] = C;
            return triangle;
        }

        public FastList<Triangle> NewTriangleList()
        {
            return ( tListPool.count > 0 ) ? tListPool.Pop() : new FastList<Triangle>();
        }

        public FastSet<Triangle> NewTriangleSet()
        {
            return ( tSetPool.count > 0 ) ? tSetPool.Pop() : new FastSet<Triangle>();
        }

        public SortedQueue<float, Triangle> NewSortedQueue()
        {
            return ( sqPool.count > 0 ) ? sqPool.Pop() : new SortedQueue<float, Triangle>( false );
        }

        // Velocity
        public PointFinder NewPointFinder()
        {
            return ( pfPool.count > 0 ) ? pfPool.Pop() : new PointFinder();
        }

        public FastList<Vector2> NewVector2List()
        {
            return ( vector2ListPool.count > 0 ) ? vector2ListPool.Pop() : new FastList<Vector2>();
        }

        /// <summary>
        /// Call this method to restore collection to its factory.
        /// <br/>This method does not need to be called to let collection get collected from memory.
        /// <br/>It is provided so that the collection does not need to be instantiated.
        /// </summary>
        public void Dispose( Triangulation t )
        {
            // Vertices and triangles go back to their pools before the collections are cleared;
            // clearing first would drop those references, and they could not be reused.
            foreach ( var vertex in t.vertices.Values )
            {
                Dispose( vertex );
            }
            for ( int i = 0; i < t.triangles.count; ++i )
            {
                Dispose( t.triangles[i] );
            }
            t.vertices.Clear();
            t.triangles.Clear();
            triangulationPool.Add( t );
        }

        public void Dispose( Vertex v )
        {
            vertexPool.Add( v );
        }

        public void Dispose( Triangle t )
        {
            // Reset
            t.id = 0;
            // Neighbor links are cleared so a recycled triangle holds no reference into the mesh
            // it came from; constraints go to int.MinValue, component to -1 and choke points to
            // NaN rather than zero.
            t.neighbors[0] = null;
            t.neighbors[1] = null;
            t.neighbors[2] = null;
            t.constraints[0] = int.MinValue;
            t.constraints[1] = int.MinValue;
            t.constraints[2] = int.MinValue;
            t.component = -1;
            t.mark = 0;
            t.walkability = 0;
            t.walkable = false;
            t.sqrClearance[0] = 0f;
            t.sqrClearance[1] = 0f;
            t.sqrClearance[2] = 0f;
            t.chokePoints[0] = Vector2.NaN;
            t.chokePoints[1] = Vector2.NaN;
            t.chokePoints[2] = Vector2.NaN;
            trianglePool.Add( t );
        }

        public void Dispose( FastList<Triangle> list )
        {
            list.Clear();
            tListPool.Add( list );
        }

        public void Dispose( FastSet<Triangle> set )
        {
            set.Clear();
            tSetPool.Add( set );
        }

        public void Dispose( SortedQueue<float, Triangle> sq )
        {
            sq.Clear();
            sqPool.Add( sq );
        }

        public void Dispose( PointFinder pf )
        {
            pf.Clear();
            pfPool.Add( pf );
        }

        public void Dispose( FastList<Vector2> list )
        {
            list.Clear();
            vector2ListPool.Add( list );
        }

        /// <summary>
        /// Drops the pooled objects so the garbage collector can reclaim them; objects currently
        /// handed out are untouched and can still be passed to Dispose later.
        /// </summary>
        public void FlushAll()
        {
            triangulationPool.Clear();
            tSetPool.Clear();
            vertexPool.Clear();
            trianglePool.Clear();
            tListPool.Clear();
            sqPool.Clear();
            pfPool.Clear();
        }
    }
}
