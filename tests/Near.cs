/*
 * Asserts two vectors lie within a tolerance by straight-line distance, showing both vectors in
 * the failure message.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Float comparisons for the engine's vectors.</summary>
    internal static class Near
    {
        internal static void Equal(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).magnitude <= tolerance, "expected " + expected + ", got " + actual);
        }
    }
}
