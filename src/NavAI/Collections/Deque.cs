using System;
using System.Collections.Generic;

namespace NavAI.Collections
{
    /// <summary>
    /// A double-ended queue on a ring buffer. Index 0 is the leftmost item; PeekLeft( i ) reads the
    /// same item as this[i], and PeekRight( i ) counts from the right end instead.
    /// </summary>
    public class Deque<T>
    {
        private T[] items;
        private int head; // ring index of the leftmost item
        private int count;

        public Deque() : this( 16 ) { }

        public Deque( int capacity )
        {
            items = new T[capacity > 0 ? capacity : 16];
        }

        public int Count
        {
            get { return count; }
        }

        /// <summary>
        /// The item at index, counted from the left end.
        /// </summary>
        public T this[int index]
        {
            get { return PeekLeft( index ); }
        }

        public void AddLeft( T item )
        {
            if ( count == items.Length ) { Grow(); }
            head = ( head - 1 + items.Length ) % items.Length;
            items[head] = item;
            count++;
        }

        public void AddRight( T item )
        {
            if ( count == items.Length ) { Grow(); }
            items[( head + count ) % items.Length] = item;
            count++;
        }

        /// <summary>
        /// Removes and returns the leftmost item.
        /// </summary>
        public T PopLeft()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The deque is empty." ); }
            T item = items[head];
            items[head] = default( T );
            head = ( head + 1 ) % items.Length;
            count--;
            return item;
        }

        /// <summary>
        /// Removes and returns the rightmost item.
        /// </summary>
        public T PopRight()
        {
            if ( count == 0 ) { throw new InvalidOperationException( "The deque is empty." ); }
            int i = ( head + count - 1 ) % items.Length;
            T item = items[i];
            items[i] = default( T );
            count--;
            return item;
        }

        /// <summary>
        /// The item offset places from the left end (0 is the leftmost).
        /// </summary>
        public T PeekLeft( int offset = 0 )
        {
            if ( (uint)offset >= (uint)count ) { throw new ArgumentOutOfRangeException( "offset" ); }
            return items[( head + offset ) % items.Length];
        }

        /// <summary>
        /// The item offset places from the right end (0 is the rightmost).
        /// </summary>
        public T PeekRight( int offset = 0 )
        {
            if ( (uint)offset >= (uint)count ) { throw new ArgumentOutOfRangeException( "offset" ); }
            return items[( head + count - 1 - offset ) % items.Length];
        }

        /// <summary>
        /// The index from the left end of the first item equal to item, or -1.
        /// </summary>
        public int LeftIndexOf( T item )
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for ( int i = 0; i < count; i++ )
            {
                if ( comparer.Equals( items[( head + i ) % items.Length], item ) ) { return i; }
            }
            return -1;
        }

        public void Clear()
        {
            Array.Clear( items, 0, items.Length );
            head = 0;
            count = 0;
        }

        private void Grow()
        {
            // Unrolls the ring into a larger array with the leftmost item at 0.
            T[] larger = new T[items.Length * 2];
            for ( int i = 0; i < count; i++ )
            {
                larger[i] = items[( head + i ) % items.Length];
            }
            items = larger;
            head = 0;
        }
    }
}
