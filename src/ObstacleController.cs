/*
 * Makes an obstacle wander: each fixed step adds a random unit nudge to its velocity, caps the
 * speed, and places it on the zone surface at the given height.
 */
using UnityEngine;

public class ObstacleController : MonoBehaviour
{
    private NavAI.Vector2 velocity;
    private NavAI.NavigationZone zone;

    public float speed = 1;
    public float acceleration = 1;
    public float height = 1;

    private void Start ()
    {
        zone = GetComponent<NavAI.Obstacle>().Zone;
    }

    private void Update ()
    {

    }

    private void FixedUpdate ()
    {
        velocity += NavAI.Vector2.RandomNormalized * acceleration * Time.fixedDeltaTime;

        if (velocity.Magnitude > speed)
            velocity = velocity.Normalized * speed;
        
        var position = transform.position + velocity.ToVector3() * Time.fixedDeltaTime;

        // A step that would leave the zone reverses the velocity, bouncing the obstacle back.
        if (!zone.ContainsPoint(position))
        {
            velocity = -velocity;
            position = transform.position + velocity.ToVector3() * Time.fixedDeltaTime;
        }

        transform.position = zone.GetSurfacePoint(position) + Vector3.up * height;
    }
}
