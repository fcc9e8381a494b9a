using UnityEngine;

namespace NavAI
{
    public partial class FloatingPlatformController
    {
        /// <summary>
        /// Top speed and acceleration toward the waypoint, in units per second (set in the constructor).
        /// </summary>
        public float speed;
        public float acceleration;

        /// <summary>
        /// The waypoint flown to, the pull toward it, the current velocity, and the seconds left before
        /// a new waypoint is picked anyway.
        /// </summary>
        private Vector3 waypoint;
        private Vector3 force;
        private Vector3 velocity;
        private float timer;
    }
}
