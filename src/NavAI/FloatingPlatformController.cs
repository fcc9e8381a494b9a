/*
 * Moves the platform each frame toward a random waypoint, accelerating along the direction to it
 * and capping velocity at speed; a new waypoint is picked within 10 units or after 15 seconds.
 */
using UnityEngine;

namespace NavAI
{
    public partial class FloatingPlatformController : MonoBehaviour
    {
        public FloatingPlatformController()
        {
            speed = 5.0f;
            acceleration = 2.0f;
        }

        void Start()
        {
            // The waypoint starts at the platform's own position, so the first Update is within range
            // and picks a real one at once.
            waypoint = transform.position;
        }

        void Update()
        {
            Vector3 position = transform.position;
            timer -= Time.deltaTime;

            if (Vector3.Distance(position, waypoint) <= 10f || timer <= 0f)
            {
                // The integer Range overload excludes its maximum, so x and z land in 0 to 63 and
                // y in 5 to 12.
                float destinationX = Random.Range(0, 64);
                float destinationY = Random.Range(5, 13);
                float destinationZ = Random.Range(0, 64);
                waypoint = new Vector3(destinationX, destinationY, destinationZ);
                timer = 15f;
            }

            force = waypoint - position;
            // Only direction counts: from rest, acceleration 2 reaches speed 5 in 2.5 seconds.
            velocity += force.normalized * Time.deltaTime * acceleration;

            if (velocity.magnitude > speed)
            {
                velocity = velocity.normalized * speed;
            }

            transform.position = position + velocity * Time.deltaTime;
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }
}
