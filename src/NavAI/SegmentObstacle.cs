/*
 * Stores an obstacle segment as its two endpoints, A and B.
 */
using System;
using UnityEngine;

namespace NavAI
{
    public struct SegmentObstacle : IObstacle
    {
        public Vector2 A;
        public Vector2 B;

        public SegmentObstacle( Vector2 A, Vector2 B )
        {
            this.A = A;
            this.B = B;
        }

        /// <summary>
        /// Index 2 gives A, and -1 gives B, because -1 % 2 is -1, not 0.
        /// </summary>
        public Vector2 this[Int32 i] => ( i % 2 == 0 ) ? A : B;
    }
}
