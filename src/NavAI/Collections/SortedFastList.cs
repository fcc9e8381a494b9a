using System;
using System.Collections.Generic;

namespace NavAI.Collections
{
    /// <summary>
    /// A list of key-value pairs kept in rising key order as they are added; a key added again
    /// goes after the pairs that already hold it.
    /// </summary>
    public class SortedFastList<K, V> where K : IComparable<K>
    {
        private FastList<KeyValuePair<K, V>> pairs = new FastList<KeyValuePair<K, V>>();

        public int Count
        {
            get { return pairs.count; }
        }

        /// <summary>
        /// The pair at index, counted from the smallest key.
        /// </summary>
        public KeyValuePair<K, V> this[int index]
        {
            get { return pairs[index]; }
        }

        public void Add( K key, V value )
        {
            // Binary search for the first pair whose key is greater than key.
            int lo = 0;
            int hi = pairs.count;
            while ( lo < hi )
            {
                int mid = ( lo + hi ) / 2;
                if ( pairs[mid].Key.CompareTo( key ) <= 0 )
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            // Appends, then moves the new pair back to its place.
            pairs.Add( default( KeyValuePair<K, V> ) );
            for ( int i = pairs.count - 1; i > lo; i-- )
            {
                pairs[i] = pairs[i - 1];
            }
            pairs[lo] = new KeyValuePair<K, V>( key, value );
        }
    }
}
