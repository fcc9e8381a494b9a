namespace NavAI.Geometry
{
	/// <summary>
	/// Tests between two closed segments a-b and c-d, in double precision.
	/// </summary>
	public static class Segment
	{
		/// <summary>
		/// Squared distance between the segments: zero when they touch or cross, otherwise the
		/// least squared distance from an endpoint to the other segment.
		/// </summary>
		public static double SegmentSquareDistance(Vector2d a, Vector2d b, Vector2d c, Vector2d d)
		{
			if (SegmentIntersects(a, b, c, d))
				return 0.0;

			double distance = Point.SquareDistanceToSegment(a, c, d);
			distance = System.Math.Min(distance, Point.SquareDistanceToSegment(b, c, d));
			distance = System.Math.Min(distance, Point.SquareDistanceToSegment(c, a, b));
			return System.Math.Min(distance, Point.SquareDistanceToSegment(d, a, b));
		}

		/// <summary>
		/// True when the segments share at least one point, a shared endpoint or a collinear
		/// overlap included.
		/// </summary>
		public static bool SegmentIntersects(Vector2d a, Vector2d b, Vector2d c, Vector2d d)
		{
			double d1 = Vector2d.Det(b - a, c - a);
			double d2 = Vector2d.Det(b - a, d - a);
			double d3 = Vector2d.Det(d - c, a - c);
			double d4 = Vector2d.Det(d - c, b - c);

			if (((d1 > 0.0 && d2 < 0.0) || (d1 < 0.0 && d2 > 0.0)) &&
				((d3 > 0.0 && d4 < 0.0) || (d3 < 0.0 && d4 > 0.0)))
				return true;

			// A point on the line of the other segment touches it when it lies within its box.
			return (d1 == 0.0 && InBox(c, a, b)) ||
				(d2 == 0.0 && InBox(d, a, b)) ||
				(d3 == 0.0 && InBox(a, c, d)) ||
				(d4 == 0.0 && InBox(b, c, d));
		}

		private static bool InBox(Vector2d p, Vector2d a, Vector2d b)
		{
			return p.x >= System.Math.Min(a.x, b.x) && p.x <= System.Math.Max(a.x, b.x) &&
				p.y >= System.Math.Min(a.y, b.y) && p.y <= System.Math.Max(a.y, b.y);
		}
	}
}
