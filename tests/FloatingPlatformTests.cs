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
            FieldInfo pivotField = typeof(FloatingPlatformController).GetField("pivot", BindingFlags.Instance | BindingFlags.NonPublic);
            var pivots = new System.Collections.Generic.HashSet<Vector3>();

            for (int frame = 0; frame < 1800; frame++)
            {
                Vector3 before = platform.transform.position;
                host.Frames(1);
                Vector3 step = platform.transform.position - before;
                Vector3 pivot = (Vector3)pivotField.GetValue(platform);
                pivots.Add(pivot);

                // Whole-number waypoints: x and z in 0..63, y in 5..12.
                Assert.InRange(pivot.x, 0f, 63f);
                Assert.InRange(pivot.y, 5f, 12f);
                Assert.InRange(pivot.z, 0f, 63f);
                Assert.Equal(System.MathF.Round(pivot.x), pivot.x);
                Assert.True(step.magnitude <= platform.speed * Time.deltaTime + 1e-4f);
                Assert.True(Vector3.Angle(platform.transform.forward, step) < 0.5f);
            }

            // 30 s at up to 5 units/s: it reaches waypoints (or times out) and picks new ones.
            Assert.True(pivots.Count >= 3);
        }
    }
}
