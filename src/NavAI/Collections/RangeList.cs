using System;

namespace NavAI.Collections
{
    /// <summary>
    /// A sorted set of closed ranges [a, b] that never overlap: a range added over others (or
    /// touching one at an end) merges with them into one. Count is the number of boundaries held,
    /// two per range, so PointFinder's two starting ranges ( -inf, 0 ] and [ 1, inf ) give 4 and
    /// a Count of 2 means a single range covers everything between them.
    /// </summary>
    public class RangeList<T> where T : IComparable<T>
    {
        // Range k runs from bounds[2k] to bounds[2k + 1]; the ranges are kept in rising order.
        private T[] bounds = new T[8];
        private int count;

        /// <summary>
        /// The number of boundaries held, twice the number of ranges.
        /// </summary>
        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// Adds the range [a, b] (a not above b), merging it with every range it overlaps or touches.
        /// </summary>
        public void Add( T a, T b )
        {
            int ranges = count / 2;

            // First range that ends at or after a.
            int first = 0;
            while ( first < ranges && bounds[2 * first + 1].CompareTo( a ) < 0 ) { first++; }

            // Last range that starts at or before b.
            int last = first - 1;
            while ( last + 1 < ranges && bounds[2 * ( last + 1 )].CompareTo( b ) <= 0 ) { last++; }

            if ( last < first )
            {
                // Overlaps nothing: opens a place for the new range before range first.
                if ( count + 2 > bounds.Length ) { Array.Resize( ref bounds, bounds.Length * 2 ); }
                Array.Copy( bounds, 2 * first, bounds, 2 * first + 2, count - 2 * first );
                bounds[2 * first] = a;
                bounds[2 * first + 1] = b;
                count += 2;
                return;
            }

            // Ranges first..last become one range that also spans [a, b].
            T start = bounds[2 * first].CompareTo( a ) < 0 ? bounds[2 * first] : a;
            T end = bounds[2 * last + 1].CompareTo( b ) > 0 ? bounds[2 * last + 1] : b;
            int removed = 2 * ( last - first );
            Array.Copy( bounds, 2 * last + 2, bounds, 2 * first + 2, count - 2 * last - 2 );
            count -= removed;
            Array.Clear( bounds, count, removed );
            bounds[2 * first] = start;
            bounds[2 * first + 1] = end;
        }

        /// <summary>
        /// Returns true when t lies in a range (its ends included), giving that range's ends in a
        /// and b; otherwise false with a and b left at their default.
        /// </summary>
        public bool QueryItemBoundaries( T t, out T a, out T b )
        {
            for ( int k = 0; k < count; k += 2 )
            {
                if ( bounds[k].CompareTo( t ) <= 0 && t.CompareTo( bounds[k + 1] ) <= 0 )
                {
                    a = bounds[k];
                    b = bounds[k + 1];
                    return true;
                }
            }
            a = default( T );
            b = default( T );
            return false;
        }

        public void Clear()
        {
            Array.Clear( bounds, 0, count );
            count = 0;
        }
    }
}
