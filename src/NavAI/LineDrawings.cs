using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// Immediate-mode line drawings in world space, meant to be called from OnRenderObject.
	/// Circles and arcs lie in the horizontal plane (x, z) through their center.
	/// </summary>
	public static class LineDrawings
	{
		// Segments of a full circle; arcs use the share of it that their angle covers.
		private const int CIRCLE_SEGMENTS = 32;

		public static void DrawLine(Vector3 from, Vector3 to, Color color)
		{
			GL.Begin(GL.LINES);
			GL.Color(color);
			GL.Vertex(from);
			GL.Vertex(to);
			GL.End();
		}

		public static void DrawCircle(Vector3 center, float radius, Color color)
		{
			GL.Begin(GL.LINES);
			GL.Color(color);
			Vector3 previous = center + new Vector3(radius, 0f, 0f);
			for (int i = 1; i <= CIRCLE_SEGMENTS; i++)
			{
				float angle = 2f * Math.Pi * i / CIRCLE_SEGMENTS;
				Vector3 next = center + new Vector3(radius * Math.Cos(angle), 0f, radius * Math.Sin(angle));
				GL.Vertex(previous);
				GL.Vertex(next);
				previous = next;
			}
			GL.End();
		}

		/// <summary>
		/// Draws the arc around center that turns counter-clockwise (seen from above) from
		/// <paramref name="from"/> to <paramref name="to"/>. The radius is the horizontal distance
		/// of from to the center; the height goes evenly from from's to to's.
		/// </summary>
		public static void DrawArc(Vector3 center, Vector3 from, Vector3 to, Color color)
		{
			Vector2 start = (Vector2)(from - center);
			Vector2 end = (Vector2)(to - center);
			float radius = start.Magnitude;
			float sweep = Vector2.Angle(start, end);
			float startAngle = (float)System.Math.Atan2(start.y, start.x);
			int segments = System.Math.Max(1, (int)System.Math.Ceiling(CIRCLE_SEGMENTS * sweep / (2f * Math.Pi)));

			GL.Begin(GL.LINES);
			GL.Color(color);
			Vector3 previous = from;
			for (int i = 1; i <= segments; i++)
			{
				float t = (float)i / segments;
				float angle = startAngle + sweep * t;
				Vector3 next = new Vector3(
					center.x + radius * Math.Cos(angle),
					from.y + (to.y - from.y) * t,
					center.z + radius * Math.Sin(angle));
				GL.Vertex(previous);
				GL.Vertex(next);
				previous = next;
			}
			GL.End();
		}

		/// <summary>
		/// A line from <paramref name="from"/> to <paramref name="to"/> with a head at to, its two
		/// barbs a fifth of the length long, turned 30 degrees off the line in the horizontal
		/// plane.
		/// </summary>
		public static void DrawArrow(Vector3 from, Vector3 to, Color color)
		{
			Vector2 back = ((Vector2)(from - to)) * 0.2f;
			Vector3 left = to + back.Rotate(0.8660254f, 0.5f).ToVector3();
			Vector3 right = to + back.Rotate(0.8660254f, -0.5f).ToVector3();

			GL.Begin(GL.LINES);
			GL.Color(color);
			GL.Vertex(from);
			GL.Vertex(to);
			GL.Vertex(to);
			GL.Vertex(left);
			GL.Vertex(to);
			GL.Vertex(right);
			GL.End();
		}

		/// <summary>
		/// Draws the closed outline through the points; nothing for fewer than two points.
		/// </summary>
		public static void DrawPolygon(Vector3[] points, Color color)
		{
			if (points == null || points.Length < 2)
				return;

			GL.Begin(GL.LINES);
			GL.Color(color);
			for (int i = 0; i < points.Length; i++)
			{
				GL.Vertex(points[i]);
				GL.Vertex(points[(i + 1) % points.Length]);
			}
			GL.End();
		}
	}
}
