namespace NavAI
{
	/// <summary>
	/// An integer point of the triangulation grid; i runs along x and j along y.
	/// </summary>
	[System.Serializable]
	public struct Long2
	{
		public long i;
		public long j;

		public Long2(long i, long j)
		{
			this.i = i;
			this.j = j;
		}

		public long EuclidianSquareMagnitude { get { return i * i + j * j; } }

		public static long Dot(Long2 a, Long2 b)
		{
			return a.i * b.i + a.j * b.j;
		}

		/// <summary>
		/// The cross product a.i * b.j - a.j * b.i: positive when b lies counter-clockwise of a.
		/// </summary>
		public static long Det(Long2 a, Long2 b)
		{
			return a.i * b.j - a.j * b.i;
		}

		public static Long2 operator +(Long2 a, Long2 b)
		{
			return new Long2(a.i + b.i, a.j + b.j);
		}

		public static Long2 operator -(Long2 a, Long2 b)
		{
			return new Long2(a.i - b.i, a.j - b.j);
		}

		public static Long2 operator *(Long2 a, long d)
		{
			return new Long2(a.i * d, a.j * d);
		}

		public static bool operator ==(Long2 a, Long2 b)
		{
			return a.i == b.i && a.j == b.j;
		}

		public static bool operator !=(Long2 a, Long2 b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return "(" + i + ", " + j + ")";
		}
	}
}
