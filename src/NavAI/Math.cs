namespace NavAI
{
	/// <summary>
	/// Float math for the zone plane. Inside namespace NavAI this class is the one that
	/// <c>Math</c> names, so the overloads for doubles and ints cover the calls that pass them.
	/// </summary>
	public static class Math
	{
		public const float Pi = 3.14159265f;

		public static float Abs(float value)
		{
			return value < 0f ? -value : value;
		}

		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static double Clamp(double value, double min, double max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static float Clamp01(float value)
		{
			return Clamp(value, 0f, 1f);
		}

		public static float Cos(float angle)
		{
			return (float)System.Math.Cos(angle);
		}

		public static float Sin(float angle)
		{
			return (float)System.Math.Sin(angle);
		}

		public static float Tan(float angle)
		{
			return (float)System.Math.Tan(angle);
		}

		public static float Sqrt(float value)
		{
			return (float)System.Math.Sqrt(value);
		}

		public static double Sqrt(double value)
		{
			return System.Math.Sqrt(value);
		}

		public static float Square(float value)
		{
			return value * value;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static float Min(float a, float b, float c, float d)
		{
			return Min(Min(a, b), Min(c, d));
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b, float c, float d)
		{
			return Max(Max(a, b), Max(c, d));
		}
	}
}
