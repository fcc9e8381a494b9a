namespace NavAI
{
	/// <summary>
	/// A tile index or step on the tile grid; i runs along x and j along y.
	/// </summary>
	public struct Int2
	{
		public int i;
		public int j;

		public Int2(int i, int j)
		{
			this.i = i;
			this.j = j;
		}

		/// <summary>
		/// This step turned a quarter turn clockwise, (j, -i), as Vector2.Perpendicular.
		/// </summary>
		public Int2 Perpendicular { get { return new Int2(j, -i); } }

		public Vector2d Vector2d { get { return new Vector2d(i, j); } }

		/// <summary>
		/// The cross product a.i * b.j - a.j * b.i: positive when b lies counter-clockwise of a.
		/// </summary>
		public static int Det(Int2 a, Int2 b)
		{
			return a.i * b.j - a.j * b.i;
		}

		public static Int2 operator +(Int2 a, Int2 b)
		{
			return new Int2(a.i + b.i, a.j + b.j);
		}

		public static Int2 operator -(Int2 a, Int2 b)
		{
			return new Int2(a.i - b.i, a.j - b.j);
		}

		public static Int2 operator -(Int2 a)
		{
			return new Int2(-a.i, -a.j);
		}

		public override bool Equals(object other)
		{
			return other is Int2 && ((Int2)other).i == i && ((Int2)other).j == j;
		}

		public override int GetHashCode()
		{
			return i * 73856093 ^ j * 19349663;
		}
	}
}
