/*
 * Keeps one reusable instance each of a sorted queue, triangle list, triangle set, int set and
 * point finder. Each property clears its container before returning it, so every read gives an
 * empty container and no new allocation.
 */
using NavAI.Collections;

namespace NavAI
{
    public class TriangulationWorker
    {
        /// <summary>
        /// The false argument is passed straight to the SortedQueue constructor.
        /// </summary>
        private SortedQueue<float, Triangle> sq = new SortedQueue<float, Triangle>(false);
        private FastList<Triangle> list = new FastList<Triangle>();
        private FastSet<Triangle> triSet = new FastSet<Triangle>();
        private FastSet<int> intSet = new FastSet<int>();

        private PointFinder pf = new PointFinder();

        internal SortedQueue<float, Triangle> SortedQueue
        {
            get
            {
                // Clearing here wipes anything an earlier caller still holds from this property,
                // so two users of the same property cannot overlap.
                sq.Clear();
                return sq;
            }
        }

        internal FastList<Triangle> TriangleList
        {
            get
            {
                list.Clear();
                return list;
            }
        }

        internal FastSet<Triangle> TriangleHashSet
        {
            get
            {
                triSet.Clear();
                return triSet;
            }
        }

        internal FastSet<int> IntHashSet
        {
            get
            {
                intSet.Clear();
                return intSet;
            }
        }

        internal PointFinder PointFinder
        {
            get
            {
                pf.Clear();
                return pf;
            }
        }
    }
}
