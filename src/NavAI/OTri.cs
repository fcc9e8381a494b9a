namespace NavAI
{
    /// <summary>
    /// An Oriented triangle: includes a reference to a triangle and an orientation.
    /// <br/><br/>The orientation denotes an edge of the triangle. Hence, there are three possible orientations.
    /// <br/><br/>This structure is used for iteration over triangles.
    /// </summary>
    internal struct OTri
    {
        public Triangle triangle; // Pointer to a triangle
        /// <summary>
        /// Edge e is the edge opposite vertices[e], and its neighbor is neighbors[e]; next and prev
        /// step around the triangle by ( e + 1 ) % 3 and ( e + 2 ) % 3.
        /// </summary>
        public int e; // e = orientation, an edge number in range [0, 1, 2]

        public OTri( Triangle triangle, int e )
        {
            this.triangle = triangle;
            this.e = e;
        }

        /// <summary>
        /// The Vertex opposite of the edge e
        /// </summary>
        public Vertex vertex
        {
            get
            {
                return this.triangle.vertices[e];
            }
        }

        public Vertex nextVertex
        {
            get
            {
                // E.g. e = 2 gives vertices[0] here and vertices[1] for prevVertex.
                return this.triangle.vertices[( e + 1 ) % 3];
            }
        }

        public Vertex prevVertex
        {
            get
            {
                return this.triangle.vertices[( e + 2 ) % 3];
            }
        }

        public Triangle neighbor
        {
            get
            {
                return this.triangle.neighbors[e];
            }
        }

        public Triangle nextNeighbor
        {
            get
            {
                return this.triangle.neighbors[( e + 1 ) % 3];
            }
        }

        public Triangle prevNeighbor
        {
            get
            {
                return this.triangle.neighbors[( e + 2 ) % 3];
            }
        }
    }
}
