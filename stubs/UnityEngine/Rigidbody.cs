// Stand-in for the engine: a rigid body. Nothing is simulated; the forces and torques added are
// recorded.
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        /// <summary>Sum of every force added.</summary>
        public Vector3 addedForce;

        /// <summary>Sum of every torque added.</summary>
        public Vector3 addedTorque;

        public void AddForce(Vector3 force)
        {
            addedForce += force;
        }

        public void AddTorque(Vector3 torque)
        {
            addedTorque += torque;
        }
    }
}
