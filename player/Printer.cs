/*
 * Builds a plain-text snapshot of the running scene. A header gives the frame count, time, screen
 * size and mouse position. A depth-first walk then starts at each root object in
 * Simulation.Objects. Each active object gets a line with its path, position and Euler rotation,
 * followed by one indented line per component with type-specific details. A footer counts the
 * lines drawn last frame. Every number goes through F, so the output is the same under any locale
 * and is fit for comparing runs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Describes the scene as a screen would show it: each active object's path, position and
    /// rotation, what its stand-in components hold, and how many lines the last frame drew.
    /// </summary>
    internal static class Printer
    {
        internal static string Describe()
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "frame {0} time {1:F2}s screen {2}x{3} mouse {4}",
                Time.frameCount, Time.time, Screen.width, Screen.height, V(Input.mousePosition)));
            foreach (GameObject go in Simulation.Objects)
                if (go.transform.parent == null)
                    Describe(go.transform, sb);
            sb.AppendLine("lines drawn " + GL.LastFrameLines.Count);
            return sb.ToString();
        }

        /// <summary>
        /// Joins names from the root down, so a button under "Canvas/Control Panel" reads
        /// "Canvas/Control Panel/Toggle Controls". Host.Click accepts this path as well as the bare
        /// name.
        /// </summary>
        internal static string PathOf(Transform t)
        {
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }

        private static void Describe(Transform t, StringBuilder sb)
        {
            // Returning here also skips the children, so an inactive object hides its whole
            // subtree.
            if (!t.gameObject.activeInHierarchy)
                return;
            sb.AppendLine(PathOf(t) + " pos " + V(t.position) + " rot " + V(t.eulerAngles));
            foreach (Component c in t.gameObject.components)
            {
                // Transforms are left out because the object line already shows their position and
                // rotation.
                if (c is Transform || !c)
                    continue;
                string state = c is Behaviour b && !b.enabled ? " (disabled)" : "";
                // Components with no details get only their type name, with no trailing colon.
                string details = Details(c);
                sb.AppendLine("  " + c.GetType().Name + state + (details.Length > 0 ? ": " + details : ""));
            }
            foreach (Transform child in t)
                Describe(child, sb);
        }

        private static string Details(Component c)
        {
            switch (c)
            {
                case Camera cam:
                    // Only the lens value that applies is shown: the orthographic size, or the
                    // field of view for perspective cameras.
                    return (cam.orthographic ? "orthographic size " + F(cam.orthographicSize) : "perspective fov " + F(cam.fieldOfView))
                        + " rect (" + F(cam.rect.x) + ", " + F(cam.rect.y) + ", " + F(cam.rect.width) + ", " + F(cam.rect.height) + ")";
                case Terrain terrain:
                    return "size " + (terrain.terrainData == null ? "none" : V(terrain.terrainData.size));
                case Rigidbody body:
                    return "force " + V(body.addedForce) + " torque " + V(body.addedTorque);
                case Renderer renderer:
                    return string.Join("; ", renderer.sharedMaterials.Select(Material));
                case Animator animator:
                    return Pairs(animator.Floats.Select(p => p.Key + " " + F(p.Value)));
                case Text text:
                    // Newlines and tabs are flattened so the text stays on its component's single
                    // line.
                    return "color " + C(text.color) + " text \"" + text.text.Replace("\n", "\\n").Replace("\t", " ") + "\"";
                case Image image:
                    return "color " + C(image.color);
                case NavAI.NavigationZone zone:
                    return "triangles " + zone.TriangleCount + " vertices " + zone.VertexCount + " agents " + zone.AgentCount + " obstacles " + zone.ObstacleCount;
                default:
                    return "";
            }
        }

        private static string Material(Material m)
        {
            if (m == null)
                return "none";
            var parts = m.Colors.Select(p => p.Key + " " + C(p.Value)).Concat(m.Floats.Select(p => p.Key + " " + F(p.Value)));
            return m.name + " {" + string.Join(", ", parts) + "}";
        }

        private static string Pairs(IEnumerable<string> parts)
        {
            return string.Join(", ", parts);
        }

        private static string F(float f)
        {
            // Adding zero turns -0 into 0.
            string s = (f + 0f).ToString("F2", CultureInfo.InvariantCulture);
            // Rounding can still produce "-0.00", for example -0.004 formats that way, so the
            // string is corrected as well.
            return s == "-0.00" ? "0.00" : s;
        }

        private static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        private static string C(Color c)
        {
            return "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ", " + F(c.a) + ")";
        }
    }
}
