using NavAI;
using NavAI.Geometry;
using Xunit;
using V2 = NavAI.Vector2;

namespace Tests
{
    /// <summary>
    /// The plane geometry the triangulation walks, the clearance pass and the path lengths rest
    /// on. A fault here shows no error: walks loop, corridors come out too narrow or paths too
    /// long.
    /// </summary>
    public class GeometryTests
    {
        [Fact]
        public void RightOfGivesTheExactSideOfNearlyCollinearFloatPoints()
        {
            RobustPredicates.Initialize();

            // Beyond edge a→b of a counter-clockwise triangle is positive, inside negative.
            Assert.True(RobustPredicates.RightOf(new V2(0f, 0f), new V2(1f, 0f), new V2(0.5f, -1f)) > 0);
            Assert.True(RobustPredicates.RightOf(new V2(0f, 0f), new V2(1f, 0f), new V2(0.5f, 1f)) < 0);
            Assert.Equal(0.0, RobustPredicates.RightOf(new V2(0f, 0f), new V2(1f, 1f), new V2(3f, 3f)));

            // 1 - 2^-60 rounds to 1 in double, so a plain double evaluation gives 0 here; p lies
            // just right of a→b.
            float tiny = System.MathF.ScaleB(1f, -60);
            Assert.True(RobustPredicates.RightOf(new V2(1f, 1f), new V2(-1f, -1f), new V2(0f, tiny)) > 0);
            Assert.True(RobustPredicates.RightOf(new V2(-1f, -1f), new V2(1f, 1f), new V2(0f, tiny)) < 0);

            // Here the plain double evaluation even gives the opposite sign (+1.8e-15).
            V2 a = new V2(6.7201304f, -0.8741571f);
            V2 b = new V2(-6.7201304f, 0.8741571f);
            V2 p = new V2(-4.826178E-15f, 6.273394E-16f);
            Assert.True(RobustPredicates.RightOf(a, b, p) < 0);
            Assert.True(RobustPredicates.RightOf(b, a, p) > 0);
        }

        [Fact]
        public void SegmentDistancesMeasureToTheNearestPartAndTouchingCounts()
        {
            // From the interior of the segment, and from beyond either end.
            Assert.Equal(4.0, Point.SquareDistanceToSegment(new V2(1f, 2f), new V2(0f, 0f), new V2(3f, 0f)), 9);
            Assert.Equal(5.0, Point.SquareDistanceToSegment(new V2(-1f, 2f), new V2(0f, 0f), new V2(3f, 0f)), 9);
            Assert.Equal(2.0, Point.SquareDistanceToSegment(new V2(4f, -1f), new V2(0f, 0f), new V2(3f, 0f)), 9);

            // The foot on the line, even outside the segment.
            Vector2d foot = Point.LineClosestPoint(new V2(5f, 2f), new V2(0f, 0f), new V2(1f, 0f));
            Assert.Equal(5.0, foot.x, 9);
            Assert.Equal(0.0, foot.y, 9);

            // Crossing segments are at distance 0; apart, an end to the other segment counts.
            Assert.Equal(0.0, Segment.SegmentSquareDistance(new V2(0f, 0f), new V2(2f, 2f), new V2(0f, 2f), new V2(2f, 0f)));
            Assert.Equal(1.0, Segment.SegmentSquareDistance(new V2(0f, 0f), new V2(4f, 0f), new V2(2f, 1f), new V2(2f, 5f)), 9);
            Assert.Equal(2.0, Segment.SegmentSquareDistance(new V2(0f, 0f), new V2(1f, 0f), new V2(2f, 1f), new V2(3f, 1f)), 9);

            // A shared end and a collinear overlap intersect; collinear but apart, or crossing
            // only the other's line, do not.
            Assert.True(Segment.SegmentIntersects(new Vector2d(0, 0), new Vector2d(2, 0), new Vector2d(2, 0), new Vector2d(3, 5)));
            Assert.True(Segment.SegmentIntersects(new Vector2d(0, 0), new Vector2d(2, 0), new Vector2d(1, 0), new Vector2d(3, 0)));
            Assert.False(Segment.SegmentIntersects(new Vector2d(0, 0), new Vector2d(1, 0), new Vector2d(2, 0), new Vector2d(3, 0)));
            Assert.False(Segment.SegmentIntersects(new Vector2d(0, 0), new Vector2d(1, 0), new Vector2d(2, -1), new Vector2d(2, 1)));
        }

        [Fact]
        public void TangentPointsLieOnTheCircleOnTheirSideWithTheStraightStretchLength()
        {
            // From (2, 0) to the unit circle: the right tangent point (seen looking at the center)
            // is (0.5, 0.866), the left one (0.5, -0.866); the stretch to either is √3.
            Assert.True(Circle.RightTangentPoints(new V2(2f, 0f), new V2(0f, 0f), 1f, out Vector2d right, out double rightLength));
            Assert.Equal(0.5, right.x, 6);
            Assert.Equal(System.Math.Sqrt(3) / 2, right.y, 6);
            Assert.Equal(System.Math.Sqrt(3), rightLength, 6);

            Assert.True(Circle.LeftTangentPoints(new V2(2f, 0f), new V2(0f, 0f), 1f, out Vector2d left, out double leftLength));
            Assert.Equal(0.5, left.x, 6);
            Assert.Equal(-System.Math.Sqrt(3) / 2, left.y, 6);
            Assert.Equal(System.Math.Sqrt(3), leftLength, 6);

            // Off the origin the radius stays perpendicular to the tangent.
            V2 P = new V2(7f, -3f), C = new V2(2f, 1f);
            Assert.True(Circle.RightTangentPoints(P, C, 2f, out Vector2d t, out double length));
            Vector2d radius = t - (Vector2d)C, stretch = (Vector2d)P - t;
            Assert.Equal(4.0, radius.SquareMagnitude, 6);
            Assert.Equal(0.0, Vector2d.Dot(radius, stretch), 6);
            Assert.Equal(length * length, stretch.SquareMagnitude, 6);

            // Inside the circle there is no tangent.
            Assert.False(Circle.LeftTangentPoints(new V2(0.5f, 0f), new V2(0f, 0f), 1f, out _, out _));
            Assert.False(Circle.RightTangentPoints(new V2(0.5f, 0f), new V2(0f, 0f), 1f, out _, out _));
        }
    }
}
