namespace NavAI
{
	/// <summary>
	/// A double precision point in the zone plane, for the geometry that must not lose precision.
	/// </summary>
	[System.Serializable]
	public struct Vector2d
	{
		public double x;
		public double y;

		public Vector2d(double x, double y)
		{
			this.x = x;
			this.y = y;
		}

		public double SquareMagnitude { get { return x * x + y * y; } }

		public static double Dot(Vector2d a, Vector2d b)
		{
			return a.x * b.x + a.y * b.y;
		}

		/// <summary>
		/// The cross product a.x * b.y - a.y * b.x, with the sign of Vector2.Det.
		/// </summary>
		public static double Det(Vector2d a, Vector2d b)
		{
			return a.x * b.y - a.y * b.x;
		}

		public static Vector2d operator +(Vector2d a, Vector2d b)
		{
			return new Vector2d(a.x + b.x, a.y + b.y);
		}

		public static Vector2d operator -(Vector2d a, Vector2d b)
		{
			return new Vector2d(a.x - b.x, a.y - b.y);
		}

		public static Vector2d operator *(Vector2d a, double d)
		{
			return new Vector2d(a.x * d, a.y * d);
		}
	}
}
