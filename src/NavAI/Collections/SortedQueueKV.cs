using System;

namespace NavAI.Collections
{
    /// <summary>
    /// A priority queue of values ordered by their keys, kept as a binary heap. Pop gives the value
    /// of the smallest key first (the largest first when built with descending = true). Values of
    /// equal keys come out in no set order.
    /// </summary>
    public class SortedQueue<K, V> where K : IComparable<K>
    {
        private K[] keys;
        private V[] values;
        private readonly bool descending;

        /// <summary>
        /// The number of values held; the same value as Count.
        /// </summary>
        public int count;

        public SortedQueue( bool descending )
        {
            keys = new K[16];
            values = new V[16];
            this.descending = descending;
        }

        public int Count
        {
            get { return count; }
        }

        public void Add( K key, V value )
        {
            if ( count == keys.Length )
            {
                Array.Resize( ref keys, count * 2 );
                Array.Resize( ref values, count * 2 );
            }

            // Sift up from the new leaf.
            int i = count++;
            while ( i > 0 )
            {
                int parent = ( i - 1 ) / 2;
                if ( !Before( key, keys[parent] ) ) { break; }
                keys[i] = keys[parent];
                values[i] = values[parent];
                i = parent;
            }
            keys[i] = key;
            values[i] = value;
        }

        /// <summary>
        /// The key that Pop takes next; the queue must not be empty.
        /// </summary>
        public K PeekKey()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The queue is empty." ); }
            return keys[0];
        }

        /// <summary>
        /// Removes and returns the value of the first key.
        /// </summary>
        public V Pop()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The queue is empty." ); }
            V result = values[0];

            // Sift the last entry down from the root.
            count--;
            K key = keys[count];
            V value = values[count];
            keys[count] = default( K );
            values[count] = default( V );

            int i = 0;
            while ( true )
            {
                int child = 2 * i + 1;
                if ( child >= count ) { break; }
                if ( child + 1 < count && Before( keys[child + 1], keys[child] ) ) { child++; }
                if ( !Before( keys[child], key ) ) { break; }
                keys[i] = keys[child];
                values[i] = values[child];
                i = child;
            }
            if ( count > 0 )
            {
                keys[i] = key;
                values[i] = value;
            }
            return result;
        }

        public void Clear()
        {
            Array.Clear( keys, 0, count );
            Array.Clear( values, 0, count );
            count = 0;
        }

        private bool Before( K a, K b )
        {
            int c = a.CompareTo( b );
            return descending ? c > 0 : c < 0;
        }
    }
}
