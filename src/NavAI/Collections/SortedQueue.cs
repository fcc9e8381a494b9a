using System;

namespace NavAI.Collections
{
    /// <summary>
    /// A priority queue of items that compare themselves, kept as a binary heap. Pop gives the
    /// smallest item first (the largest first when built with descending = true).
    /// </summary>
    public class SortedQueue<T> where T : IComparable<T>
    {
        private T[] items;
        private readonly bool descending;

        /// <summary>
        /// The number of items held.
        /// </summary>
        public int count;

        public SortedQueue( int capacity, bool descending )
        {
            items = new T[capacity > 0 ? capacity : 16];
            this.descending = descending;
        }

        public void Add( T item )
        {
            if ( count == items.Length ) { Array.Resize( ref items, count * 2 ); }

            int i = count++;
            while ( i > 0 )
            {
                int parent = ( i - 1 ) / 2;
                if ( !Before( item, items[parent] ) ) { break; }
                items[i] = items[parent];
                i = parent;
            }
            items[i] = item;
        }

        /// <summary>
        /// Removes and returns the first item.
        /// </summary>
        public T Pop()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The queue is empty." ); }
            T result = items[0];

            count--;
            T item = items[count];
            items[count] = default( T );

            int i = 0;
            while ( true )
            {
                int child = 2 * i + 1;
                if ( child >= count ) { break; }
                if ( child + 1 < count && Before( items[child + 1], items[child] ) ) { child++; }
                if ( !Before( items[child], item ) ) { break; }
                items[i] = items[child];
                i = child;
            }
            if ( count > 0 ) { items[i] = item; }
            return result;
        }

        public void Clear()
        {
            Array.Clear( items, 0, count );
            count = 0;
        }

        private bool Before( T a, T b )
        {
            int c = a.CompareTo( b );
            return descending ? c > 0 : c < 0;
        }
    }
}
