using NavAI;
using Xunit;
using V2 = NavAI.Vector2;

namespace Tests
{
    /// <summary>
    /// The linear program every agent's avoidance rests on. A wrong side or a soft obstacle line
    /// shows as agents walking into walls or each other, with no error.
    /// </summary>
    public class OrcaSolverTests
    {
        /// <summary>
        /// A line as PRVO2 builds it: the permitted side is the one push points to, and the
        /// direction is -push.Perpendicular.
        /// </summary>
        private static void AddLine(OrcaSolver solver, V2 point, V2 push, bool collision = false)
        {
            solver.AddLine(point, -push.Perpendicular, collision);
        }

        /// <summary>
        /// How far v lies on the forbidden side of line i (negative when it satisfies the line).
        /// </summary>
        private static float Violation(OrcaSolver solver, int i, V2 v)
        {
            var line = solver.lines[i];
            return V2.Dot(line.point - v, line.direction.Perpendicular);
        }

        [Fact]
        public void ResultKeepsToTheLinesTheSpeedLimitAndTheObstacleLines()
        {
            OrcaSolver solver = new OrcaSolver();

            // A wall at x = 1 pushing back: the preferred (3, 2) moves onto it, to (1, 2).
            solver.Initialize(new V2(3f, 2f), 5f, false);
            AddLine(solver, new V2(1f, 0f), new V2(-1f, 0f));
            V2 result = solver.ComputeResult();
            Assert.Equal(1f, result.x, 4);
            Assert.Equal(2f, result.y, 4);

            // With no lines the preferred velocity is cut to the speed limit.
            solver.Initialize(new V2(3f, 4f), 1f, false);
            result = solver.ComputeResult();
            Assert.Equal(0.6f, result.x, 4);
            Assert.Equal(0.8f, result.y, 4);

            // Obstacle x <= 1; an agent in collision pushes to x >= 2, another to y >= 0.5. No
            // velocity keeps all three: the obstacle line holds and the agent lines are broken
            // by no more than 1, the least possible.
            solver.Initialize(new V2(3f, 0f), 5f, false);
            AddLine(solver, new V2(1f, 0f), new V2(-1f, 0f));
            solver.obstCount = solver.lines.count;
            solver.collisionCount = solver.obstCount;
            AddLine(solver, new V2(0f, 0.5f), new V2(0f, 1f));
            AddLine(solver, new V2(2f, 0f), new V2(1f, 0f), true);
            result = solver.ComputeResult();

            Assert.True(result.Magnitude <= 5f + 1e-4f);
            Assert.True(Violation(solver, 0, result) <= 1e-4f);
            Assert.True(Violation(solver, 1, result) <= 1f + 1e-4f);
            Assert.True(Violation(solver, 2, result) <= 1f + 1e-4f);
        }
    }
}
