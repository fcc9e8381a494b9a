/*
 * Holds one agent's route through a navigation zone as an indexed list of points in zone-local
 * space and turns it into steering every step. Points alternate between straight runs and arcs of
 * the path's radius around corner centers, and the index at marks the point last passed, so the
 * agent travels from points[at] toward points[at + 1]. Update moves at forward, refreshes a moving
 * target's position and decides when the route has ended, while GetDesiredVelocity reads the same
 * index to choose a straight heading or an orbit around a corner. The remaining-length methods
 * feed the progress check, and Draw renders the unfinished part in world space.
 */
using NavAI.Collections;
using System;
using UnityEngine;

namespace NavAI
{
    public class Path
    {
        /// <summary>
        /// A waypoint: point is where the agent should be, and center is the corner the agent
        /// circles to reach it. For a plain point both are equal, so its normal (point minus
        /// center) is zero.
        /// </summary>
        public struct Point
        {
            public Vector2 point;
            /// <summary>
            /// Center of the arc that ends at point; the arc-progress checks in Update and
            /// GetDesiredVelocity measure distances from here.
            /// </summary>
            public Vector2 center;
            public Type type;
            /// <summary>
            /// Left and Right choose the turning direction around center; Point marks a waypoint
            /// with no arc, such as the goal.
            /// </summary>
            public enum Type
            {
                Left,
                Right,
                Point
            };
            /// <summary>
            /// Plain waypoint: center equals point, so the normal used by the crossing test is
            /// zero.
            /// </summary>
            internal Point(Vector2 point)
            {
                this.point = point;
                this.center = point;
                this.type = Type.Point;
            }

            internal Point(Vector2 point, Vector2 center, Type type)
            {
                this.point = point;
                this.center = center;
                this.type = type;
            }
        }

        internal enum Status
        {
            Empty,
            Processing,
            Invalid,
            Ready
        };

        internal int id;
        internal int requestId;
        internal Status status;
        internal NavigationZone zone;
        /// <summary>
        /// Local-space points; index 0 is the start and the last entry is the goal.
        /// </summary>
        internal FastList<Point> points;
        /// <summary>
        /// When set, Update also finishes the path once another nearby agent occupies the goal.
        /// </summary>
        internal bool flexGoal;
        internal Vector2 goal;
        /// <summary>
        /// A moving agent to follow; while it is active, Update copies its position into goal and
        /// the last point on every call.
        /// </summary>
        internal Agent dynamicTarget;
        internal float stopDistance;
        /// <summary>
        /// Turning radius for arcs; at zero or below, GetDesiredVelocity always steers straight.
        /// </summary>
        internal float radius;
        internal float length;
        /// <summary>
        /// Index of the point last passed. Even values mean a straight run toward points[at + 1];
        /// odd values mean an arc.
        /// </summary>
        internal int at;
        /// <summary>
        /// Only meaningful once Update has returned true: true means the goal was reached, false
        /// means the agent gave up.
        /// </summary>
        internal bool complete;

        /// <summary>
        /// Smallest remaining-length estimate seen so far. Starting at infinity makes the first
        /// measurement always count as progress.
        /// </summary>
        internal float bestProgress = float.PositiveInfinity;
        /// <summary>
        /// Seconds without progress, counted in steps of TimeStep times pfAIFrequency because the
        /// check runs only on the agent's turn.
        /// </summary>
        internal float timeSinceProgress;

        internal Path() => points = new FastList<Point>();

        internal Path(int capacity) => points = new FastList<Point>(capacity);

        public bool IsEmpty => status == Status.Empty;

        public bool IsProcessing => status == Status.Processing;

        public bool IsReady => status == Status.Ready;

        public bool IsInvalid => status == Status.Invalid;

        public bool Complete => complete;

        /// <summary>
        /// A target that has been deactivated stops counting, so the path falls back to its last
        /// stored goal.
        /// </summary>
        public bool HasDynamicGoal => dynamicTarget != null && dynamicTarget.active;

        public Agent Target => dynamicTarget;

        public float StopDistance
        {
            get { return stopDistance; }
            set { stopDistance = value; }
        }

        /// <summary>
        /// Returns the whole route in zone-local space, including points already passed.
        /// </summary>
        public Point[] LocalPoints => points.ToArray();

        /// <summary>
        /// Returns only the points still ahead, converted to world space. With count 5 and at 2 the
        /// result holds points 3 and 4.
        /// </summary>
        public Point[] GlobalPoints
        {
            get
            {
                // When at is at the last point or beyond, nothing is ahead, so an empty array is
                // returned.
                if (points.count - at - 1 <= 0) return new Point[0];
                var results = new Point[points.count - at - 1];
                var tr = zone.transform;
                for (int i = at + 1; i < points.count; ++i)
                {
                    var p = points[i];
                    // Both point and center are transformed so callers can rebuild arcs in world
                    // space.
                    results[i - at - 1] = new Point(tr.TransformPoint(p.point), tr.TransformPoint(p.center), p.type);
                }
                return results;
            }
        }

        internal Point PreviousPoint => points[at];

        /// <summary>
        /// After completion the goal stands in for the next point, since points[at + 1] may no
        /// longer exist.
        /// </summary>
        internal Point NextPoint => Complete ? points.Last : points[at + 1];

        internal Vector2 PreviousNormal => points[at].point - points[at].center;

        /// <summary>
        /// Zero when complete, so the crossing tests have no direction to test against.
        /// </summary>
        internal Vector2 NextNormal => Complete ? Vector2.Zero : points[at + 1].point - points[at + 1].center;

        internal Vector2 Start => points[0].point;

        internal Vector2 Goal => goal;

        internal Vector2 FirstPoint => points[0].point;

        internal Vector2 LastPoint => points.Last.point;

        internal int Count => points.count;

        internal float Length
        {
            get { return length; }
            set { length = value; }
        }

        /// <summary>
        /// True when the next point is the final one, which switches steering to the stop-distance
        /// rule.
        /// </summary>
        internal bool AtLastSegment => at == points.count - 2;

        /// <summary>
        /// Returns the path to the Empty state so the object and its point buffer can be reused for
        /// a new request.
        /// </summary>
        internal void Clear()
        {
            status = Status.Empty;
            points.Clear();
            at = 0;
            length = 0;
            complete = false;
            id = 0;
            requestId = 0;
            flexGoal = false;
            // NaN marks an unset goal, so a stale goal cannot pass for a real position.
            goal = Vector2.NaN;
            dynamicTarget = null;
            stopDistance = 0;

            bestProgress = float.PositiveInfinity;
            timeSinceProgress = 0.0f;
        }

        /// <summary>
        /// Returns the velocity the agent wants this step, or zero while the path is not Ready.
        /// </summary>
        internal Vector2 GetDesiredVelocity(Agent agent)
        {
            if (!IsReady)
                return Vector2.Zero;

            float timeStep = zone.TimeStep;
            Vector2 pos = agent.position;
            // Straight runs, or any path with no turning radius, head directly for the next point;
            // odd indices orbit the corner center instead.
            if (at % 2 == 0 || radius <= 0)
            {
                if (AtLastSegment)
                {
                    // For a moving target the gap is counted between the two bodies, so both
                    // collision radii are added to the stop distance.
                    float distance = HasDynamicGoal ? agent.collisionRadius + dynamicTarget.collisionRadius + stopDistance : stopDistance;
                    Vector2 diff = NextPoint.point - pos;
                    float mag = diff.Magnitude;
                    // Distance still left to cover before the stop ring. Epsilon is added only
                    // when a stop distance exists, which makes the test below stop as soon as the
                    // agent reaches the ring itself.
                    float effectiveMag = mag - distance;
                    if (distance > 0)
                        effectiveMag += zone.ZoneSettings.epsilon;
                    // The zero-magnitude check also avoids dividing by zero in the next line.
                    if (mag == 0 || effectiveMag <= zone.ZoneSettings.epsilon)
                        return Vector2.Zero;
                    // Speed is capped at what covers the remaining gap in one step. With
                    // movementSpeed 5, timeStep 0.02 and 0.05 left, the speed is 0.05 / 0.02 =
                    // 2.5, so the agent does not overshoot.
                    return diff * Math.Min(agent.movementSpeed, effectiveMag / timeStep) / mag;
                }
                else
                {
                    var diff = NextPoint.point - pos;
                    float mag = diff.Magnitude;
                    if (mag == 0)
                        return Vector2.Zero;
                    else
                        return diff * agent.movementSpeed / mag;
                }
            }
            else
            {
                // On an arc, the velocity is tangent to the circle through the agent's position,
                // which keeps it orbiting the corner center.
                var nextPoint = NextPoint;
                var diff = pos - nextPoint.center;
                float mag = diff.Magnitude;
                if (mag == 0)
                    return Vector2.Zero;
                diff = diff * agent.movementSpeed / mag;

                // The turning side of the point chooses which perpendicular to use, so Right and
                // Left arcs are walked in opposite directions.
                return nextPoint.type == Point.Type.Right ? diff.Perpendicular : -diff.Perpendicular;
            }
        }

        /// <summary>
        /// Advances along the path and reports whether it has ended. It returns true when the goal
        /// is reached or progress has stalled, with complete telling which, and false while the
        /// agent is still travelling or the path is not Ready.
        /// </summary>
        internal bool Update(Agent agent)
        {
            if (!IsReady)
                return false;

            if (HasDynamicGoal)
            {
                // Update goal, always use latest position
                goal = dynamicTarget.position;
                // The goal slot is overwritten with a plain point, so the last segment always aims
                // at the target's current position.
                points.Last = new Point(goal, goal, Point.Type.Point);
            }
            else if (complete)
                return true;

            Vector2 pos = agent.position;

            // As in the steering code, a dynamic goal's stop distance is measured between the two
            // radii, so the path finishes where the agent stops.
            float effectiveStop = HasDynamicGoal ? stopDistance + agent.collisionRadius + dynamicTarget.collisionRadius : stopDistance;
            effectiveStop += zone.ZoneSettings.epsilon;

            // Has Agent reach the goal.
            float lengthSq = Vector2.SquareDistance(pos, LastPoint);
            // Squared distances avoid a square root. Stop distance 1 plus epsilon 0.01 means
            // finishing within 1.01 units.
            if (lengthSq <= effectiveStop * effectiveStop)
            {
                complete = true;
                return true;
            }
            // Agents are spread across frames by id: with pfAIFrequency 4, an agent with id 6 runs
            // these checks only on frames where FrameCount % 4 == 2.
            if (agent.zone.FrameCount % zone.settings.pfAIFrequency == agent.id % zone.settings.pfAIFrequency) // Run every pfAIFrequency frames / on the desired turn only
            {
                // Has the agent been stuck for too long?
                if (zone.settings.pfGiveUpIfNoProgress && !agent.holdPosition && agent.movementSpeed > 0)
                {
                    // While the target is moving, a lack of progress is expected, so the stall
                    // tracking is reset instead of counted.
                    if (HasDynamicGoal && dynamicTarget.currentSpeed > 0.01f)
                    {
                        bestProgress = float.PositiveInfinity;
                        timeSinceProgress = 0;
                    }
                    else
                    {
                        // Progress counts only if the estimate shrinks by more than epsilon, so
                        // tiny jitter does not reset the timer.
                        float progress = GetEstimatedRemainingLength(pos);
                        if (progress + zone.ZoneSettings.epsilon < bestProgress)
                        {
                            bestProgress = progress;
                            timeSinceProgress = 0;
                        }
                        else
                        {
                            // Each check stands for pfAIFrequency frames. With TimeStep 0.02 and
                            // frequency 5, each stalled check adds 0.1 seconds.
                            timeSinceProgress += zone.TimeStep * zone.settings.pfAIFrequency;
                            if (timeSinceProgress > zone.settings.pfGiveUpTimer)
                            {
                                // Giving up ends the path with complete false, so callers can tell
                                // it apart from reaching the goal.
                                complete = false;
                                return true;
                            }
                        }
                    }
                }

                if (flexGoal)
                {
                    // Agents are examined only within this multiple of the agent's own radius.
                    float searchRadius = zone.settings.pfOccupiedGoalStopDistance * agent.collisionRadius;
                    for (int i = 0; i < agent.nearbyAgents.count; ++i)
                    {
                        var other = agent.nearbyAgents[i].Value;
                        if (other == agent)
                            continue;

                        // Key holds the distance to the neighbour. The agent's own radius is
                        // subtracted so the limit counts from its edge, and the break that follows
                        // assumes keys grow along the list.
                        float distance = agent.nearbyAgents[i].Key - agent.collisionRadius;
                        if (distance > searchRadius)
                            break;

                        float distSum = agent.collisionRadius + other.collisionRadius;
                        // Another agent overlapping the goal within the sum of both radii makes
                        // the goal unreachable, so the path counts as reached.
                        if (Vector2.SquareDistance(other.position, LastPoint) <= distSum * distSum)
                        {
                            complete = true;
                            return true;
                        }
                    }
                }
            }
            // On the final segment, at stays fixed; reaching the goal is handled by the stop check
            // above.
            if (at == Count - 2)
            {
                // Agent is at the last segment of the path
            }
            else if (Vector2.SquareDistance(pos, NextPoint.center) <= radius * radius)
            {
                // Agent has reached the exterior end of his current curve
                at++;
            }
            else if (NextPoint.type == Point.Type.Left)
            {
                // Has agent reached the next given straight point?
                if (Vector2.Det(pos - NextPoint.center, NextNormal) <= 0)
                    at++;
            }
            else
            {
                // Right turns advance when the determinant has the opposite sign to the Left case,
                // since the tangent point lies on the other side of the corner.
                if (Vector2.Det(pos - NextPoint.center, NextNormal) >= 0)
                    at++;
            }
            // Clearing complete here keeps a dynamic-goal path active again if its target moves
            // away after being reached.
            complete = false;
            return false;
        }

        /// <summary>
        /// Debug drawing of the part not yet passed, raised by y in the zone's frame so it sits
        /// above the ground.
        /// </summary>
        public void Draw(ColorRGB color, Agent agent = null,float y=0.15f)
        {
            if (points.count < 2)
                return;

            Vector3 up = zone.transform.TransformVector(new Vector3(0, y, 0));
            // With an agent given, the first line starts from its live position rather than the
            // last point passed.
            Vector2 initPoint = agent == null ? points[at].point : agent.position;
            if (points.count == 2)
            {
                Vector3 last = zone.LocalToWorld(zone.getVector3(points[1].point)) + up;
                Vector3 first = zone.LocalToWorld(zone.getVector3(initPoint)) + up;
                LineDrawings.DrawArrow(first, last, color);
            }
            else
            {
                // Draw first line
                Vector3 last = zone.LocalToWorld(zone.getVector3(points[at + 1].point)) + up;
                Vector3 first = zone.LocalToWorld(zone.getVector3(initPoint)) + up;
                LineDrawings.DrawLine(last, first, color);

                // Indices stop before the last point, which is drawn separately with an arrow.
                for (int i = at + 2; i < points.count - 1; ++i)
                {
                    // An odd index ends a straight run from the previous point; even indices end
                    // arcs around their center.
                    if (i % 2 == 1)
                    {
                        // Odd points are next destinations on walls
                        Vector3 next = zone.LocalToWorld(zone.getVector3(points[i].point)) + up;
                        Vector3 previous = zone.LocalToWorld(zone.getVector3(points[i - 1].point)) + up;
                        LineDrawings.DrawLine(next, previous, color);
                    }
                    else if (points[i].type == Point.Type.Right)
                    {
                        Vector3 previous = zone.LocalToWorld(zone.getVector3(points[i - 1].point)) + up;
                        Vector3 next = zone.LocalToWorld(zone.getVector3(points[i].point)) + up;
                        Vector3 center = zone.LocalToWorld(zone.getVector3(points[i].center)) + up;

                        // The center takes the height of the arc's start, so the arc is drawn
                        // flat.
                        center.y = previous.y;

                        // The determinant sign orders the endpoints so DrawArc always receives
                        // them in the same rotational order.
                        if (Vector2.Det(next - center, previous - center) <= 0)
                        {
                            LineDrawings.DrawArc(center, previous, next, color);
                        }
                        else
                        {
                            LineDrawings.DrawArc(center, next, previous, color);
                        }
                    }
                    else
                    {
                        Vector3 previous = zone.LocalToWorld(zone.getVector3(points[i - 1].point)) + up;
                        Vector3 next = zone.LocalToWorld(zone.getVector3(points[i].point)) + up;
                        Vector3 center = zone.LocalToWorld(zone.getVector3(points[i].center)) + up;

                        center.y = previous.y;

                        if (Vector2.Det(next - center, previous - center) <= 0)
                        {
                            LineDrawings.DrawArc(center, previous, next, color);
                        }
                        else
                        {
                            LineDrawings.DrawArc(center, next, previous, color);
                        }
                    }
                }
                Vector3 lastPoint = zone.LocalToWorld(zone.getVector3(points.Last.point)) + up;
                Vector3 secondlast = zone.LocalToWorld(zone.getVector3(points.SecondLast.point)) + up;
                LineDrawings.DrawArrow(secondlast, lastPoint, color);
            }
            // The ring shows where stopping begins; for a dynamic goal the target's radius is
            // added to the stop distance.
            float dist = stopDistance;
            if (HasDynamicGoal)
                dist += dynamicTarget.collisionRadius;
            if (dist > 0)
            {
                LineDrawings.DrawCircle(zone.LocalToWorld(zone.getVector3(LastPoint)) + up, dist, color);
            }
        }

        /// <summary> Calculates remaining length, but rounds corners instead of being exact </summary>
        public float GetEstimatedRemainingLength(Vector2 currentPosition)
        {
            // Adds straight distances from the position through every remaining point, so each arc
            // is replaced by its chord and the result is never longer than the true path. From
            // (0,0) to a next point at (3,4) the first term is 5.
            if (Count < 2)
                return 0;
            else if (Count < 3)
                return Vector2.Distance(currentPosition, points[1].point);

            float length = Vector2.Distance(currentPosition, points[at + 1].point);
            for (int i = at + 2; i < points.count; ++i)
            {
                var p1 = points[i - 1].point;
                var p2 = points[i].point;
                length += Vector2.Distance(p1, p2);
            }
            return length;
        }

        /// <summary>
        /// Like the estimate, but it measures arcs as angle times radius and handles an agent that
        /// is still outside or already on the current turning circle.
        /// </summary>
        public float GetExactRemaingLength(Vector2 currentPosition, float radius)
        {
            if (Count < 2)
                return 0;
            else if (Count < 3)
                return Vector2.Distance(currentPosition, points[1].point);

            float length;

            // On a straight run, the first piece is just the distance to the next point.
            if (at % 2 == 0)
            {
                length = Vector2.Distance(currentPosition, points[at + 1].point);
            }
            else
            {
                float sqrDist = Vector2.SquareDistance(currentPosition, points[at].center);
                // At the exact center no angle can be measured, so the straight distance to the
                // next point is used.
                if (sqrDist == 0)
                {
                    length = Vector2.Distance(currentPosition, points[at + 1].point);
                }
                else if (sqrDist <= radius * radius)
                {
                    var p = points[at];
                    // Inside the circle, the remaining arc is the angle from the agent to the
                    // arc's end point. The operand order follows the turning side.
                    if (p.type == Point.Type.Left)
                    {
                        length = Vector2.Angle(currentPosition - p.center, p.point - p.center) * radius;
                    }
                    else
                    {
                        length = Vector2.Angle(p.point - p.center, currentPosition - p.center) * radius;
                    }
                }
                else
                {
                    var p = points[at];
                    if (p.type == Point.Type.Left)
                    {
                        // Outside the circle, the length is the arc from the tangent point to the
                        // end point plus the arc value returned with the tangent. If there is no
                        // tangent, the straight distance is used instead.
                        if (Geometry.Circle.RightTangentPoints(currentPosition, p.center, radius, out Vector2d tangent, out double arc))
                        {
                            length = Vector2.Angle((Vector2)tangent - p.center, p.point - p.center) * radius;
                            length += (float)arc;
                        }
                        else
                        {
                            length = Vector2.Distance(currentPosition, p.point);
                        }
                    }
                    else
                    {
                        Vector2d tangent;
                        double arc;
                        if (Geometry.Circle.LeftTangentPoints(currentPosition, p.center, radius, out tangent, out arc))
                        {
                            length = Vector2.Angle(p.point - p.center, (Vector2)tangent - p.center) * radius;
                            length += (float)arc;
                        }
                        else
                        {
                            length = Vector2.Distance(currentPosition, p.point);
                        }
                    }
                }
            }

            // Remaining pieces: an odd index ends a straight run and adds its chord, and an even
            // index ends an arc and adds angle times radius.
            for (int i = at + 2; i < points.count; ++i)
            {
                var p = points[i];
                if (i % 2 == 1)
                {
                    length += Vector2.Distance(p.point, points[i-1].point);
                }
                else
                {
                    if (points[i].type == Point.Type.Left)
                    {
                        length += Vector2.Angle(points[i - 1].point - p.center, p.point - p.center) * radius;
                    }
                    else
                    {
                        length += Vector2.Angle(p.point - p.center, points[i-1].point - p.center) * radius;
                    }
                }
            }
            return length;
        }
    }
}
