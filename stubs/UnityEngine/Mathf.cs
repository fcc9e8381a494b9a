// Stand-in for the engine: float math helpers.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Cos(float f) { return MathF.Cos(f); }
        public static float Sin(float f) { return MathF.Sin(f); }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
    }
}
