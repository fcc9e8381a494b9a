// Stand-in for the engine: immediate-mode lines. Nothing is shown; every two vertices given
// between Begin(LINES) and End make one line, recorded with the colour current at its first
// vertex. The lines of a frame are kept as LastFrameLines once the frame ends.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct DrawnLine
    {
        public Vector3 from;
        public Vector3 to;
        public Color color;

        public DrawnLine(Vector3 from, Vector3 to, Color color)
        {
            this.from = from;
            this.to = to;
            this.color = color;
        }
    }

    public static class GL
    {
        public const int LINES = 1;

        private static List<DrawnLine> current = new List<DrawnLine>();
        private static int mode;
        private static bool hasPending;
        private static Vector3 pending;
        private static Color pendingColor;
        private static Color color = UnityEngine.Color.white;

        /// <summary>The lines drawn during the last completed frame.</summary>
        public static IReadOnlyList<DrawnLine> LastFrameLines { get; private set; } = new List<DrawnLine>();

        public static void Begin(int mode)
        {
            GL.mode = mode;
            hasPending = false;
        }

        public static void End()
        {
            mode = 0;
            hasPending = false;
        }

        public static void Color(Color c)
        {
            color = c;
        }

        public static void Vertex(Vector3 v)
        {
            if (mode != LINES)
                return;
            if (!hasPending)
            {
                pending = v;
                pendingColor = color;
                hasPending = true;
            }
            else
            {
                current.Add(new DrawnLine(pending, v, pendingColor));
                hasPending = false;
            }
        }

        /// <summary>End of a frame: its lines become LastFrameLines.</summary>
        internal static void EndFrame()
        {
            LastFrameLines = current;
            current = new List<DrawnLine>();
            mode = 0;
            hasPending = false;
        }

        internal static void Reset()
        {
            current = new List<DrawnLine>();
            LastFrameLines = new List<DrawnLine>();
            mode = 0;
            hasPending = false;
            color = UnityEngine.Color.white;
        }
    }
}
