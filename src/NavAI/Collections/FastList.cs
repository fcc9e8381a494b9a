using System;
using System.Collections;
using System.Collections.Generic;

namespace NavAI.Collections
{
    /// <summary>
    /// A growable array whose item count is a public field, so hot loops can read it directly.
    /// Items live in order at indices 0..count-1; only QuickRemoveAt breaks that order.
    /// </summary>
    public class FastList<T> : IList<T>
    {
        private const int DEFAULT_CAPACITY = 8;

        private T[] items;

        /// <summary>
        /// The number of items held; the same value as Count.
        /// </summary>
        public int count;

        public FastList() : this( DEFAULT_CAPACITY ) { }

        public FastList( int capacity )
        {
            items = new T[capacity > 0 ? capacity : DEFAULT_CAPACITY];
            count = 0;
        }

        /// <summary>
        /// Copies the items of an array, a List or another FastList, in their order.
        /// </summary>
        public FastList( IList<T> list ) : this( list.Count )
        {
            Add( list );
        }

        public int Count
        {
            get { return count; }
        }

        public T this[int index]
        {
            get
            {
                if ( (uint)index >= (uint)count ) { throw new ArgumentOutOfRangeException( "index" ); }
                return items[index];
            }
            set
            {
                if ( (uint)index >= (uint)count ) { throw new ArgumentOutOfRangeException( "index" ); }
                items[index] = value;
            }
        }

        /// <summary>
        /// The item at count - 1; the list must not be empty.
        /// </summary>
        public T Last
        {
            get { return this[count - 1]; }
            set { this[count - 1] = value; }
        }

        /// <summary>
        /// The item at count - 2; the list must hold two items at least.
        /// </summary>
        public T SecondLast
        {
            get { return this[count - 2]; }
        }

        public void Add( T item )
        {
            if ( count == items.Length ) { Grow( count + 1 ); }
            items[count++] = item;
        }

        /// <summary>
        /// Appends every item of an array, a List or another FastList, in their order.
        /// </summary>
        public void Add( IList<T> list )
        {
            int n = list.Count;
            if ( count + n > items.Length ) { Grow( count + n ); }
            for ( int i = 0; i < n; i++ )
            {
                items[count + i] = list[i];
            }
            count += n;
        }

        /// <summary>
        /// Removes and returns the last item.
        /// </summary>
        public T Pop()
        {
            T item = Last;
            RemoveLast();
            return item;
        }

        public void RemoveLast()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The list is empty." ); }
            count--;
            items[count] = default( T );
        }

        /// <summary>
        /// Removes the item at index and shifts the later items down, keeping their order.
        /// </summary>
        public void RemoveAt( int index )
        {
            if ( (uint)index >= (uint)count ) { throw new ArgumentOutOfRangeException( "index" ); }
            count--;
            Array.Copy( items, index + 1, items, index, count - index );
            items[count] = default( T );
        }

        /// <summary>
        /// Removes the item at index by moving the last item into its place; the order is not kept.
        /// </summary>
        public void QuickRemoveAt( int index )
        {
            if ( (uint)index >= (uint)count ) { throw new ArgumentOutOfRangeException( "index" ); }
            count--;
            items[index] = items[count];
            items[count] = default( T );
        }

        public bool Contains( T item )
        {
            return IndexOf( item ) >= 0;
        }

        public int IndexOf( T item )
        {
            return Array.IndexOf( items, item, 0, count );
        }

        public void Clear()
        {
            Array.Clear( items, 0, count );
            count = 0;
        }

        /// <summary>
        /// Reverses the order of the items in place.
        /// </summary>
        public void Reverse()
        {
            Array.Reverse( items, 0, count );
        }

        public T[] ToArray()
        {
            T[] array = new T[count];
            Array.Copy( items, array, count );
            return array;
        }

        /// <summary>
        /// Appends the items of this list to the end of other; other's items stay before them.
        /// </summary>
        public void CopyTo( FastList<T> other )
        {
            other.Add( this );
        }

        private void Grow( int min )
        {
            int capacity = items.Length * 2;
            if ( capacity < min ) { capacity = min; }
            Array.Resize( ref items, capacity );
        }

        // What IList<T> asks for beyond the members above.

        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        void IList<T>.Insert( int index, T item )
        {
            if ( (uint)index > (uint)count ) { throw new ArgumentOutOfRangeException( "index" ); }
            if ( count == items.Length ) { Grow( count + 1 ); }
            Array.Copy( items, index, items, index + 1, count - index );
            items[index] = item;
            count++;
        }

        bool ICollection<T>.Remove( T item )
        {
            int index = IndexOf( item );
            if ( index < 0 ) { return false; }
            RemoveAt( index );
            return true;
        }

        void ICollection<T>.CopyTo( T[] array, int arrayIndex )
        {
            Array.Copy( items, 0, array, arrayIndex, count );
        }

        public IEnumerator<T> GetEnumerator()
        {
            for ( int i = 0; i < count; i++ )
            {
                yield return items[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
