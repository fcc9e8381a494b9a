namespace NavAI.Geometry
{
	/// <summary>
	/// Tangents from a point to a circle, in double precision. Left and right are as seen from the
	/// point looking at the center: walking to the right tangent point and on along the circle
	/// goes round it counter-clockwise, to the left one clockwise.
	/// </summary>
	public static class Circle
	{
		/// <summary>
		/// The tangent point on the right of the circle of radius <paramref name="r"/> around
		/// <paramref name="C"/> as seen from <paramref name="P"/>, and the length of the straight
		/// stretch from P to it. False, with P and zero, when P lies inside the circle (or on its
		/// center).
		/// </summary>
		public static bool RightTangentPoints(Vector2d P, Vector2d C, double r, out Vector2d tangent, out double length)
		{
			return TangentPoint(P, C, r, 1.0, out tangent, out length);
		}

		/// <summary>
		/// As RightTangentPoints, for the tangent point on the left.
		/// </summary>
		public static bool LeftTangentPoints(Vector2d P, Vector2d C, double r, out Vector2d tangent, out double length)
		{
			return TangentPoint(P, C, r, -1.0, out tangent, out length);
		}

		private static bool TangentPoint(Vector2d P, Vector2d C, double r, double side, out Vector2d tangent, out double length)
		{
			Vector2d r0 = P - C;
			double sqrDistance = r0.SquareMagnitude;
			double sqrRadius = r * r;

			if (sqrDistance < sqrRadius || sqrDistance == 0.0)
			{
				tangent = P;
				length = 0.0;
				return false;
			}

			// The tangent point is C + (r·r0 ± D·r0⊥)·r/|r0|², with r0⊥ = r0 turned counter-clockwise
			// and D the tangent length: r·r0 and D·r0⊥ are orthogonal and (r² + D²)·r²/|r0|⁴ = r².
			double D = System.Math.Sqrt(sqrDistance - sqrRadius);
			double scale = r / sqrDistance;
			tangent = new Vector2d(
				C.x + (r * r0.x - side * D * r0.y) * scale,
				C.y + (r * r0.y + side * D * r0.x) * scale);
			length = D;
			return true;
		}
	}
}
