using System.Collections.Generic;

namespace NavAI.Collections
{
    /// <summary>
    /// A hash set kept for reuse: Clear keeps its buckets, so refilling it does not allocate.
    /// Items hash by their own GetHashCode (a Triangle by its id).
    /// </summary>
    public class FastSet<T>
    {
        private HashSet<T> set = new HashSet<T>();

        /// <summary>
        /// Returns false when the item was already in the set.
        /// </summary>
        public bool Add( T item )
        {
            return set.Add( item );
        }

        public bool Contains( T item )
        {
            return set.Contains( item );
        }

        public void Clear()
        {
            set.Clear();
        }
    }
}
