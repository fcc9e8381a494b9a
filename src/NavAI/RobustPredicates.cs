using System.Numerics;

namespace NavAI
{
	/// <summary>
	/// Orientation test with an exact sign for float points. The determinant is evaluated in
	/// double first; when its magnitude is below the rounding error bound the sign is decided by
	/// exact integer arithmetic instead.
	/// </summary>
	internal static class RobustPredicates
	{
		// Half an ulp of 1.0 in double, 2^-53.
		private static double epsilon;
		// Relative error bound of the double evaluation of the 2x2 determinant.
		private static double ccwErrorBoundA;

		static RobustPredicates()
		{
			Initialize();
		}

		/// <summary>
		/// Finds the machine epsilon of double arithmetic by halving until 1 + epsilon rounds to
		/// 1, and derives the error bound of the fast evaluation from it.
		/// </summary>
		public static void Initialize()
		{
			double half = 0.5;
			double eps = 1.0;
			double check = 1.0;
			double lastCheck;

			do
			{
				lastCheck = check;
				eps *= half;
				check = 1.0 + eps;
			} while (check != 1.0 && check != lastCheck);

			epsilon = eps;
			ccwErrorBoundA = (3.0 + 16.0 * epsilon) * epsilon;
		}

		/// <summary>
		/// Positive when p lies to the right of the directed line a→b (clockwise turn a, b, p),
		/// negative when it lies to the left and zero when the three points are collinear. For a
		/// counter-clockwise triangle, a positive value means p is beyond edge a→b. The sign is
		/// exact; the magnitude is twice the area of the triangle when the double evaluation is
		/// certain, otherwise only the sign (±1 or 0) is given.
		/// </summary>
		public static double RightOf(Vector2 a, Vector2 b, Vector2 p)
		{
			double detLeft = ((double)a.y - p.y) * ((double)b.x - p.x);
			double detRight = ((double)a.x - p.x) * ((double)b.y - p.y);
			double det = detLeft - detRight;

			double detSum;
			if (detLeft > 0.0)
			{
				if (detRight <= 0.0)
					return det;
				detSum = detLeft + detRight;
			}
			else if (detLeft < 0.0)
			{
				if (detRight >= 0.0)
					return det;
				detSum = -detLeft - detRight;
			}
			else
			{
				return det;
			}

			double errorBound = ccwErrorBoundA * detSum;
			if (det >= errorBound || -det >= errorBound || double.IsNaN(det))
				return det;

			return ExactRightOf(a, b, p);
		}

		/// <summary>
		/// Every finite float is an integer multiple of 2^-149, so scaling by 2^149 turns the
		/// coordinates into integers and the determinant is computed without rounding.
		/// </summary>
		private static double ExactRightOf(Vector2 a, Vector2 b, Vector2 p)
		{
			BigInteger ax = Scaled(a.x), ay = Scaled(a.y);
			BigInteger bx = Scaled(b.x), by = Scaled(b.y);
			BigInteger px = Scaled(p.x), py = Scaled(p.y);

			BigInteger det = (ay - py) * (bx - px) - (ax - px) * (by - py);
			return det.Sign;
		}

		private static BigInteger Scaled(float value)
		{
			int bits = System.BitConverter.SingleToInt32Bits(value);
			int exponent = (bits >> 23) & 0xFF;
			int fraction = bits & 0x7FFFFF;

			// A subnormal float is fraction * 2^-149; a normal one is (2^23 + fraction) *
			// 2^(exponent - 150).
			BigInteger scaled = exponent == 0
				? new BigInteger(fraction)
				: new BigInteger(fraction | 0x800000) << (exponent - 1);

			return bits < 0 ? -scaled : scaled;
		}
	}
}
