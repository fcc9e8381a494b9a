namespace NavAI.Geometry
{
	/// <summary>
	/// Distances from a point, in double precision.
	/// </summary>
	public static class Point
	{
		/// <summary>
		/// Squared distance from <paramref name="p"/> to the closed segment a-b; a segment of zero
		/// length counts as the point a.
		/// </summary>
		public static double SquareDistanceToSegment(Vector2d p, Vector2d a, Vector2d b)
		{
			Vector2d ab = b - a;
			Vector2d ap = p - a;
			double sqrLength = ab.SquareMagnitude;
			double t = sqrLength > 0.0 ? Vector2d.Dot(ap, ab) / sqrLength : 0.0;

			if (t <= 0.0)
				return ap.SquareMagnitude;
			if (t >= 1.0)
				return (p - b).SquareMagnitude;

			return (ap - ab * t).SquareMagnitude;
		}

		/// <summary>
		/// The foot of the perpendicular from <paramref name="p"/> on the line through a and b,
		/// which may lie outside the segment; a when a and b coincide.
		/// </summary>
		public static Vector2d LineClosestPoint(Vector2d p, Vector2d a, Vector2d b)
		{
			Vector2d ab = b - a;
			double sqrLength = ab.SquareMagnitude;
			if (sqrLength == 0.0)
				return a;

			return a + ab * (Vector2d.Dot(p - a, ab) / sqrLength);
		}
	}
}
