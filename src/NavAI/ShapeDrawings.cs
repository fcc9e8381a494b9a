using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// Immediate-mode drawings of surfaces, made of lines like LineDrawings.
	/// </summary>
	internal static class ShapeDrawings
	{
		// Share of the way each corner moves towards the centroid for the inner triangle.
		private const float INSET = 0.1f;

		/// <summary>
		/// Draws the outline of the triangle shrunk towards its centroid, so it shows inside the
		/// edges drawn around it.
		/// </summary>
		public static void DrawInnerTriangle(Vector3 a, Vector3 b, Vector3 c, Color color)
		{
			Vector3 centroid = (a + b + c) / 3f;
			Vector3 a1 = a + (centroid - a) * INSET;
			Vector3 b1 = b + (centroid - b) * INSET;
			Vector3 c1 = c + (centroid - c) * INSET;

			GL.Begin(GL.LINES);
			GL.Color(color);
			GL.Vertex(a1);
			GL.Vertex(b1);
			GL.Vertex(b1);
			GL.Vertex(c1);
			GL.Vertex(c1);
			GL.Vertex(a1);
			GL.End();
		}
	}
}
