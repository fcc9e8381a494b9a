using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// A point or direction in the zone plane: x is the engine's x and y is the engine's z; the
	/// height (the engine's y) is not kept. The plane is seen from above, so counter-clockwise
	/// turns go from +x towards +y.
	/// </summary>
	[System.Serializable]
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 Zero { get { return new Vector2(0f, 0f); } }
		public static Vector2 Up { get { return new Vector2(0f, 1f); } }
		public static Vector2 Right { get { return new Vector2(1f, 0f); } }
		public static Vector2 NaN { get { return new Vector2(float.NaN, float.NaN); } }

		/// <summary>
		/// A unit vector in a random direction, drawn from the engine's random source.
		/// </summary>
		public static Vector2 RandomNormalized
		{
			get
			{
				float angle = UnityEngine.Random.value * 2f * Math.Pi;
				return new Vector2(Math.Cos(angle), Math.Sin(angle));
			}
		}

		public float Magnitude { get { return Math.Sqrt(x * x + y * y); } }

		public float SquareMagnitude { get { return x * x + y * y; } }

		/// <summary>
		/// The unit vector along this one; the zero vector stays zero.
		/// </summary>
		public Vector2 Normalized
		{
			get
			{
				float magnitude = Magnitude;
				return magnitude > 0f ? new Vector2(x / magnitude, y / magnitude) : Zero;
			}
		}

		/// <summary>
		/// This vector turned a quarter turn clockwise, (y, -x): to the right of the vector, so
		/// Det(v, v.Perpendicular) is negative.
		/// </summary>
		public Vector2 Perpendicular { get { return new Vector2(y, -x); } }

		public bool IsZero { get { return x == 0f && y == 0f; } }

		public bool IsNaN { get { return float.IsNaN(x) || float.IsNaN(y); } }

		/// <summary>
		/// Turns the vector counter-clockwise by angle (radians).
		/// </summary>
		public Vector2 Rotate(float angle)
		{
			return Rotate(Math.Cos(angle), Math.Sin(angle));
		}

		/// <summary>
		/// Turns the vector counter-clockwise by the angle with the given cosine and sine.
		/// </summary>
		public Vector2 Rotate(float cos, float sin)
		{
			return new Vector2(x * cos - y * sin, x * sin + y * cos);
		}

		public Vector3 ToVector3()
		{
			return new Vector3(x, 0f, y);
		}

		public Vector3 ToVector3(float height)
		{
			return new Vector3(x, height, y);
		}

		public static float Dot(Vector2 a, Vector2 b)
		{
			return a.x * b.x + a.y * b.y;
		}

		/// <summary>
		/// The cross product a.x * b.y - a.y * b.x: positive when b lies counter-clockwise (to the
		/// left) of a.
		/// </summary>
		public static float Det(Vector2 a, Vector2 b)
		{
			return a.x * b.y - a.y * b.x;
		}

		public static float Distance(Vector2 a, Vector2 b)
		{
			return (a - b).Magnitude;
		}

		public static float SquareDistance(Vector2 a, Vector2 b)
		{
			return (a - b).SquareMagnitude;
		}

		/// <summary>
		/// The counter-clockwise angle from a to b in [0, 2π).
		/// </summary>
		public static float Angle(Vector2 a, Vector2 b)
		{
			float angle = (float)System.Math.Atan2(Det(a, b), Dot(a, b));
			return angle < 0f ? angle + 2f * Math.Pi : angle;
		}

		/// <summary>
		/// The unsigned angle in [0, π] between two unit vectors.
		/// </summary>
		public static float ShortAngleNormalized(Vector2 a, Vector2 b)
		{
			return (float)System.Math.Acos(Math.Clamp(Dot(a, b), -1f, 1f));
		}

		/// <summary>
		/// ShortAngleNormalized through a polynomial arc cosine (error below 1e-4 radians).
		/// </summary>
		public static float FastShortAngleNormalized(Vector2 a, Vector2 b)
		{
			float c = Math.Clamp(Dot(a, b), -1f, 1f);
			float t = Math.Abs(c);
			// Arc cosine of t in [0, 1] as sqrt(1 - t) times a cubic.
			float acos = Math.Sqrt(1f - t) * (1.5707288f + t * (-0.2121144f + t * (0.0742610f - 0.0187293f * t)));
			return c >= 0f ? acos : Math.Pi - acos;
		}

		public static Vector2 operator +(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x + b.x, a.y + b.y);
		}

		public static Vector2 operator -(Vector2 a, Vector2 b)
		{
			return new Vector2(a.x - b.x, a.y - b.y);
		}

		public static Vector2 operator -(Vector2 a)
		{
			return new Vector2(-a.x, -a.y);
		}

		public static Vector2 operator *(Vector2 a, float d)
		{
			return new Vector2(a.x * d, a.y * d);
		}

		public static Vector2 operator *(float d, Vector2 a)
		{
			return new Vector2(a.x * d, a.y * d);
		}

		public static Vector2 operator /(Vector2 a, float d)
		{
			return new Vector2(a.x / d, a.y / d);
		}

		public static bool operator ==(Vector2 a, Vector2 b)
		{
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(Vector2 a, Vector2 b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Vector2 && this == (Vector2)other;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2);
		}

		/// <summary>
		/// Takes the engine's x and z; the height is dropped.
		/// </summary>
		public static implicit operator Vector2(Vector3 v)
		{
			return new Vector2(v.x, v.z);
		}

		/// <summary>
		/// Gives the engine vector (x, 0, y).
		/// </summary>
		public static implicit operator Vector3(Vector2 v)
		{
			return new Vector3(v.x, 0f, v.y);
		}

		public static implicit operator Vector2d(Vector2 v)
		{
			return new Vector2d(v.x, v.y);
		}

		public static explicit operator Vector2(Vector2d v)
		{
			return new Vector2((float)v.x, (float)v.y);
		}

		public override string ToString()
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
		}
	}
}
