using NavAI;
using NavAI.Collections;
using Xunit;
using V2 = NavAI.Vector2;

namespace Tests
{
    /// <summary>
    /// RangeList as PointFinder reads it: the blocked parts of an edge or arc, where Count > 2
    /// means some part between ( -inf, 0 ] and [ 1, inf ) is still open. A fault here lets agents
    /// stand in blocked places or gives up free ones, with no error shown.
    /// </summary>
    public class CollectionsTests
    {
        [Fact]
        public void PointFinderCutsMergeIntoTheEndsAndClosingTheLastGapLeavesNoSolution()
        {
            // Edge from (0, 0) to (10, 0) with radius 1: the free edge runs along y = 1.
            PointFinder pf = new PointFinder();
            pf.Setup(new V2(0f, 0f), new V2(10f, 0f), 1f, new V2(8f, 5f));

            // A line crossing the edge at t = 0.56 blocks the part towards B: [0.56, 1] merges
            // into [1, inf), two ranges stay and the edge is still open.
            Assert.True(pf.AddLineConstraint(new V2(5f, -5f), new V2(6f, 5f)));
            Assert.True(pf.hasSolutionAB);
            Assert.Equal(4, pf.rangeAB.Count);

            // P's projection 0.8 lies in the blocked range, so the result moves to its near end.
            V2 result = pf.Result;
            Assert.Equal(5.6f, result.x, 3);
            Assert.Equal(1f, result.y, 3);

            // A line blocking [0, 0.66] joins both ends into one range: nothing is left.
            pf.AddLineConstraint(new V2(7f, 5f), new V2(6f, -5f));
            Assert.Equal(2, pf.rangeAB.Count);
            Assert.False(pf.hasSolutionAB);
            Assert.True(pf.Result.IsNaN);

            pf.Clear();
            Assert.Equal(4, pf.rangeAB.Count);

            // A parallel capsule whose far side lies on the free edge blocks it from x = 3 to 8
            // only, so P's own foot stays free.
            pf.Setup(new V2(0f, 0f), new V2(10f, 0f), 1f, new V2(1f, 1.5f));
            Assert.True(pf.AddStadiumConstraint(new V2(3f, 2f), new V2(8f, 2f)));
            Assert.Equal(new V2(1f, 1f), pf.Result);
        }

        [Fact]
        public void RangesBetweenTheEndsMergeWhenTheyOverlapOrTouch()
        {
            RangeList<float> ranges = new RangeList<float>();
            ranges.Add(float.NegativeInfinity, 0f);
            ranges.Add(1f, float.PositiveInfinity);

            ranges.Add(0.6f, 0.7f);
            ranges.Add(0.2f, 0.3f);
            Assert.Equal(8, ranges.Count);
            Assert.False(ranges.QueryItemBoundaries(0.5f, out float a, out float b));

            // Touching at 0.3 merges; the ends of a range count as inside it.
            ranges.Add(0.3f, 0.4f);
            Assert.Equal(8, ranges.Count);
            Assert.True(ranges.QueryItemBoundaries(0.4f, out a, out b));
            Assert.Equal(0.2f, a);
            Assert.Equal(0.4f, b);

            // A range over both inner ones swallows them.
            ranges.Add(0.35f, 0.8f);
            Assert.Equal(6, ranges.Count);
            Assert.True(ranges.QueryItemBoundaries(0.65f, out a, out b));
            Assert.Equal(0.2f, a);
            Assert.Equal(0.8f, b);
        }
    }
}
