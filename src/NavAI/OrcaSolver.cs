namespace NavAI
{
	using NavAI.Collections;

	/// <summary>
	/// The linear program of optimal reciprocal collision avoidance. Each line is a half-plane of
	/// permitted velocities: a velocity v satisfies the line when Vector2.Det(v - point, direction)
	/// is not negative, i.e. v lies on the side direction.Perpendicular points to. The result is
	/// the velocity within maxSpeed nearest the preferred one that satisfies every line. When no
	/// velocity does, the first obstCount lines (obstacles) stay hard and the velocity that least
	/// violates the worst of the other lines (agents) is taken.
	/// </summary>
	internal class OrcaSolver
	{
		public struct OrcaLine
		{
			public Vector2 point;

			/// <summary>
			/// Unit length, so Det(v - point, direction) is the signed distance of v to the line.
			/// </summary>
			public Vector2 direction;
		}

		private const float EPSILON = 1e-5f;

		/// <summary>
		/// Obstacle lines first, then the lines of agents already in collision, then the other
		/// agent lines.
		/// </summary>
		public FastList<OrcaLine> lines = new FastList<OrcaLine>();

		/// <summary>
		/// The number of obstacle lines at the start of lines; the caller sets it once they are in.
		/// </summary>
		public int obstCount;

		/// <summary>
		/// The end of the collision lines, which follow the obstacle lines; the caller sets it to
		/// obstCount, and every AddLine marked as a collision moves it on by one.
		/// </summary>
		public int collisionCount;

		private Vector2 preferredVelocity;
		private float maxSpeed;
		private bool directionOpt;

		// Scratch list for the projected lines of the fallback program.
		private FastList<OrcaLine> projLines = new FastList<OrcaLine>();

		/// <summary>
		/// Starts a new problem with no lines. With directionOpt the preferred velocity only gives
		/// a direction: the result is the permitted velocity of speed maxSpeed farthest along it.
		/// </summary>
		public void Initialize(Vector2 preferredVelocity, float maxSpeed, bool directionOpt)
		{
			this.preferredVelocity = preferredVelocity;
			this.maxSpeed = maxSpeed;
			this.directionOpt = directionOpt;
			this.lines.Clear();
			this.obstCount = 0;
			this.collisionCount = 0;
		}

		/// <summary>
		/// Adds a line at the end of the list.
		/// </summary>
		public void AddLine(Vector2 point, Vector2 direction)
		{
			this.AddLine(point, direction, false);
		}

		/// <summary>
		/// Adds a line; a line of an agent already in collision goes in at collisionCount, after
		/// the obstacle lines and the earlier collision lines, so the program meets it before the
		/// other agent lines.
		/// </summary>
		public void AddLine(Vector2 point, Vector2 direction, bool collision)
		{
			OrcaLine line;
			line.point = point;
			line.direction = direction.Normalized;

			this.lines.Add(line);

			if (collision)
			{
				for (int i = this.lines.count - 1; i > this.collisionCount; --i)
				{
					this.lines[i] = this.lines[i - 1];
				}

				this.lines[this.collisionCount] = line;
				++this.collisionCount;
			}
		}

		public Vector2 ComputeResult()
		{
			Vector2 optVelocity = this.directionOpt ? this.preferredVelocity.Normalized : this.preferredVelocity;
			Vector2 result = Vector2.Zero;

			int lineFail = LinearProgram2(this.lines, this.maxSpeed, optVelocity, this.directionOpt, ref result);

			if (lineFail < this.lines.count)
			{
				this.LinearProgram3(lineFail, ref result);
			}

			return result;
		}

		/// <summary>
		/// How far v lies on the forbidden side of line; negative when v satisfies it.
		/// </summary>
		private static float Violation(OrcaLine line, Vector2 v)
		{
			return -Vector2.Det(v - line.point, line.direction);
		}

		/// <summary>
		/// Finds the best velocity on line lineNo that stays within radius and satisfies the lines
		/// before it; false when that part of the line is empty.
		/// </summary>
		private static bool LinearProgram1(FastList<OrcaLine> lines, int lineNo, float radius, Vector2 optVelocity, bool directionOpt, ref Vector2 result)
		{
			OrcaLine line = lines[lineNo];

			// The line point + t·direction meets the speed circle where t² + 2t·dot + |point|² = r².
			float dot = Vector2.Dot(line.point, line.direction);
			float discriminant = dot * dot + radius * radius - line.point.SquareMagnitude;

			if (discriminant < 0.0f)
			{	// The speed circle lies wholly on the forbidden side
				return false;
			}

			float sqrtDiscriminant = Math.Sqrt(discriminant);
			float tLeft = -dot - sqrtDiscriminant;
			float tRight = -dot + sqrtDiscriminant;

			for (int i = 0; i < lineNo; ++i)
			{
				// Line i holds for point + t·direction when numerator + t·denominator >= 0.
				float denominator = Vector2.Det(line.direction, lines[i].direction);
				float numerator = Vector2.Det(line.point - lines[i].point, lines[i].direction);

				if (Math.Abs(denominator) <= EPSILON)
				{	// Parallel lines
					if (numerator < 0.0f)
					{
						return false;
					}

					continue;
				}

				float t = -numerator / denominator;

				if (denominator > 0.0f)
				{
					tLeft = Math.Max(tLeft, t);
				}
				else
				{
					tRight = Math.Min(tRight, t);
				}

				if (tLeft > tRight)
				{
					return false;
				}
			}

			if (directionOpt)
			{	// The end of the segment farthest along optVelocity
				result = line.point + (Vector2.Dot(optVelocity, line.direction) > 0.0f ? tRight : tLeft) * line.direction;
			}
			else
			{	// The point of the segment nearest optVelocity
				float t = Vector2.Dot(line.direction, optVelocity - line.point);
				result = line.point + Math.Clamp(t, tLeft, tRight) * line.direction;
			}

			return true;
		}

		/// <summary>
		/// Adds the lines one by one, moving the result onto a line only when it breaks it. Returns
		/// lines.count on success, or the index of the first line no velocity within radius can
		/// satisfy together with the lines before it (result then satisfies those lines).
		/// </summary>
		private static int LinearProgram2(FastList<OrcaLine> lines, float radius, Vector2 optVelocity, bool directionOpt, ref Vector2 result)
		{
			if (directionOpt)
			{	// optVelocity is a unit direction
				result = optVelocity * radius;
			}
			else if (optVelocity.SquareMagnitude > radius * radius)
			{
				result = optVelocity.Normalized * radius;
			}
			else
			{
				result = optVelocity;
			}

			for (int i = 0; i < lines.count; ++i)
			{
				if (Violation(lines[i], result) > 0.0f)
				{
					Vector2 tempResult = result;

					if (!LinearProgram1(lines, i, radius, optVelocity, directionOpt, ref result))
					{
						result = tempResult;
						return i;
					}
				}
			}

			return lines.count;
		}

		/// <summary>
		/// The fallback when the lines leave no velocity: keeps the obstacle lines and minimises the
		/// largest violation of the agent lines, taking them in turn from beginLine. For line i the
		/// earlier agent lines become the lines where their violation equals line i's, and the
		/// velocity is pushed as far as it goes into line i's permitted side.
		/// </summary>
		private void LinearProgram3(int beginLine, ref Vector2 result)
		{
			float distance = 0.0f;

			for (int i = beginLine; i < this.lines.count; ++i)
			{
				OrcaLine line = this.lines[i];

				if (Violation(line, result) <= distance)
				{	// Result does not break line i more than the current worst
					continue;
				}

				this.projLines.Clear();

				for (int j = 0; j < this.obstCount; ++j)
				{
					this.projLines.Add(this.lines[j]);
				}

				for (int j = this.obstCount; j < i; ++j)
				{
					OrcaLine other = this.lines[j];

					if (Math.Abs(Vector2.Det(line.direction, other.direction)) <= EPSILON &&
						Vector2.Dot(line.direction, other.direction) > 0.0f)
					{	// Same direction: the difference of their violations never changes
						continue;
					}

					// Lines j and i are broken equally where Det(v, dj - di) = Det(pj, dj) - Det(pi, di).
					// Its point is taken nearest the origin (Det(u.Perpendicular, u) = 1), which keeps
					// it small when the two lines are nearly parallel.
					Vector2 difference = other.direction - line.direction;
					float length = difference.Magnitude;
					float offset = Vector2.Det(other.point, other.direction) - Vector2.Det(line.point, line.direction);

					OrcaLine projLine;
					projLine.direction = difference / length;
					// On its permitted side line j is broken no more than line i
					projLine.point = projLine.direction.Perpendicular * (offset / length);
					this.projLines.Add(projLine);
				}

				Vector2 tempResult = result;

				if (LinearProgram2(this.projLines, this.maxSpeed, line.direction.Perpendicular, true, ref result) < this.projLines.count)
				{
					// In principle this cannot happen: the result already satisfies these lines,
					// so a failure only comes from rounding, and the last result is kept.
					result = tempResult;
				}

				distance = Violation(line, result);
			}
		}
	}
}
