/*
 * Holds one edge from vertex A to vertex B, together with a neighbor triangle and an integer crep.
 */
namespace NavAI
{
    internal struct Edge
    {
        public Vertex A;       // Starting Vertex
        public Vertex B;       // Ending Vertex
        public Triangle neighbor;
        public int crep;

        public Edge( Vertex A, Vertex B, Triangle neighbor, int crep )
        {
            this.A = A;
            this.B = B;
            this.neighbor = neighbor;
            this.crep = crep;
        }
    }
}
