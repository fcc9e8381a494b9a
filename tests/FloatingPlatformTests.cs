/*
 * Runs the platforms scene with seed 3 for 1800 frames and checks the floating platform after each
 * frame: its private waypoint, read by reflection, stays in range with a whole-number x, each step
 * is no longer than speed times deltaTime, and it faces the way it moved. The set of waypoints
 * seen shows that it picks new ones.
 */
using System.Reflection;
using NavAI;
using Player;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FloatingPlatformTests
    {
        [Fact]
        public void FliesToWaypointsInRangeAtCappedSpeedFacingItsVelocity()
        {
            Host host = Host.Start("platforms", seed: 3);
            var platform = Object.FindObjectOfType<FloatingPlatformController>();
            // GetField gives null if the private field is renamed, and GetValue then throws.
            FieldInfo waypointField = typeof(FloatingPlatformController).GetField("waypoint", BindingFlags.Instance | BindingFlags.NonPublic);
            var waypoints = new System.Collections.Generic.HashSet<Vector3>();

            for (int frame = 0; frame < 1800; frame++)
            {
                Vector3 before = platform.transform.position;
                host.Frames(1);
                Vector3 step = platform.transform.position - before;
                Vector3 waypoint = (Vector3)waypointField.GetValue(platform);
                waypoints.Add(waypoint);

                // Whole-number waypoints: x and z in 0..63, y in 5..12.
                Assert.InRange(waypoint.x, 0f, 63f);
                Assert.InRange(waypoint.y, 5f, 12f);
                Assert.InRange(waypoint.z, 0f, 63f);
                Assert.Equal(System.MathF.Round(waypoint.x), waypoint.x);
                // The 1e-4 slack covers float rounding in the position difference.
                Assert.True(step.magnitude <= platform.speed * Time.deltaTime + 1e-4f);
                Assert.True(Vector3.Angle(platform.transform.forward, step) < 0.5f);
            }

            // 30 s at up to 5 units/s: it reaches waypoints (or times out) and picks new ones.
            Assert.True(waypoints.Count >= 3);
        }
    }
}
