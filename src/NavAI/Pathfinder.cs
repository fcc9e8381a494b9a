using System;
using System.Collections.Generic;
using NavAI.Collections;
using Color = UnityEngine.Color;
using UnityEngine;

namespace NavAI
{
	/// <summary>
	/// Provides the <see cref="Pathfinder.FindPath"/> method to find paths between two points in a triangulation.
	/// </summary>
	internal class Pathfinder : TriangulationWorker
	{
		/// <summary>
		/// Factory applied to the agent's radius to correct for numerical errors.
		/// </summary>
		private const float RADIUS_K_EPSILON = 1.01f;

		/// <summary>
		/// A search node located on an edge of a <see cref="Triangle"/>.
		/// </summary>
		private class EdgePointNode : IComparable<EdgePointNode>
		{
			public Triangle triangle;
			
			public Vector2 point;
			
			public EdgePointNode parent;

			public int from;
			
			public int parentEdge;

			public float G = 0, H = 0, F = 0;

			public int index;

			/// <summary>
			/// Initializes a new instance of the <see cref="EdgePointNode"/> class with <paramref name="triangle"/>,
			/// <paramref name="parent"/> and <paramref name="from"/> set to default values and 
			/// <see cref="H"/>, <see cref="G"/> and <see cref="F"/> set to zero.
			/// </summary>
			public EdgePointNode() { }

			/// <summary>
			/// Compares the current EdgePointNode with another EdgePointNode first by their total cost (F).
			/// If they have the same total cost, use the heuristic function (H).
			/// </summary>
			/// <param name="other">The <see cref="EdgePointNode"/> to compare to.</param>
			/// <returns><c>-1</c> if this instance is less than <paramref name="other"/>; <c>1</c> if this instance
			/// is greater than <paramref name="other"/>; otherwise <c>0</c>.</returns>
			public int CompareTo(EdgePointNode other)
			{
				// Nodes are ordered by F. Ties go to the smaller H, so among equal-cost nodes the
				// one closer to the goal is popped first.
				if (this.F < other.F)
					return -1;
				if (this.F > other.F)
					return 1;
				if (this.H < other.H)
					return -1;
				if (this.H > other.H)
					return 1;
				return 0;
			}
		}

		/// <summary>
		/// Implements the "Simple Optimal Funnel Algorithm" to finds the shortest path between two points in a
		/// <see cref="Channel"/>, taking the radius of the agent into account.
		/// </summary>
		private class RFunnel
		{
			/// <summary>
			/// Contains the points of the funnel.
			/// </summary>
			public Deque<Vector2> deque;

			/// <summary>
			/// Contains the path calculated by the funnel.
			/// </summary>
			public Path path;

			/// <summary>
			/// Contains the current apex of the funnel.
			/// </summary>
			public Vector2 apex;

			/// <summary>
			/// Contains the type of the current apex.
			/// </summary>
			private Path.Point.Type apexType;

			/// <summary>
			/// Contains the last left portal point added.
			/// </summary>
			private Vector2 dequeLeft;

			/// <summary>
			/// Initializes a new instance of the <see cref="RFunnel"/> class using default capacities
			/// (should not be used in non-editing code).
			/// </summary>
			public RFunnel() 
			{
				this.deque = new Deque<Vector2>();
				this.path = new Path();
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="RFunnel"/> class using specified capasities.
			/// </summary>
			/// <param name="dequeCapacity">Capasity of <see cref="deque"/>.</param>
			/// <param name="pathCapacity">Capasity of <see cref="path"/>.</param>
			public RFunnel(int dequeCapacity, int pathCapacity) 
			{
				this.deque = new Deque<Vector2>(dequeCapacity);
				this.path = new Path(pathCapacity);
			}

			/// <summary>
			/// Initializes this instance with the specifeid parameters.
			/// </summary>
			/// <param name="start">Start position.</param>
			/// <param name="left">Left portal position.</param>
			/// <param name="right">Right portal position.</param>
			/// <param name="radius">Radius of collision detection.</param>
			public void Initialize(Vector2 start, Vector2 left, Vector2 right, float radius)
			{
				Clear();

				path.radius = radius;
				apex = start;
				apexType = Path.Point.Type.Point;

				// The deque holds the left chain at its left end and the right chain at its right
				// end, with the apex between them. It is seeded as [start, right] so the right
				// portal point is already present.
				deque.AddLeft(right);
				deque.AddLeft(start);

				// Guard against clockwise, left portal vector pointing in the same direction as right portal vector.
				if (Vector2.Dot(left - start, right - start) >= 0)
					Add(left, right, Vector2.NaN, null);
				else
					deque.AddLeft(left);

				// Consecutive portals share one vertex. Remembering the last left point lets Add
				// detect whether the left or the right side changed.
				dequeLeft = left;
			}

			/// <summary>
			/// Tries to add a right or left portal to the deque. 
			/// If the <paramref name="P2"/> is crossing the edge from the apex to the tail of the path
			/// the addition aborts and <c>true</c> is returned.
			/// Otherwise the last edge of the path is removed, the apex is moved back to its previous position and
			/// the deque side given by <paramref name="side"/> is updated with the new apex.
			/// </summary>
			/// <param name="P2">New portal point to add.</param>
			/// <param name="side">The side <paramref name="P2"/> was added to.</param>
			/// <returns>
			/// <c>true</c> if <paramref name="P2"/> is crossing an edge of the funnel; otherwise <c>false</c>.
			/// </returns>
			private bool TryAdd(Vector2 P2, Path.Point.Type side)
			{
				// The check asks whether P2 lies on the side of the last apex→tail segment that
				// still needs that segment. A return of true keeps the path as it is; false undoes
				// the segment and the caller retries.
				float r = path.radius;
				var tail = path.points.Last.point;

				// Handle arrow direction by apex type where either left or right portal line is used.
				if (apexType == Path.Point.Type.Left ?
						Vector2.Det(P2 - apex, tail - apex) < 0 :
						Vector2.Det(P2 - apex, tail - apex) > 0)
					return true;		// P2 is crossing an edge.

				// Remove the last 2 points which form the edge from apex to tail.
				var departure = path.points.SecondLast;
				// Path points are always appended in pairs (the departure point of one corner and
				// the arrival at the next), so undoing a segment removes two.
				path.points.RemoveLast(); path.points.RemoveLast();
				apex = departure.center;
				apexType = departure.type;

				// Remove the vertexes being passed, and replace with the new apex.
				if (side == Path.Point.Type.Left)
				{
					deque.PopLeft();
					deque.AddLeft(apex);
				}
				else
				{
					deque.PopRight();
					deque.AddRight(apex);
				}

				// The subtracted lengths mirror what was added for this segment: the straight
				// tangent plus, for a bend apex, the arc length angle·r.
				var departurePoint = departure.point;

				// Bias path length with the removed edge's length.
				path.length -= Vector2.Distance(tail, departurePoint);

				// If the apex is a circle bend adjust the distance to circle height * angle.
				if (apexType != Path.Point.Type.Point)
					path.length -= Vector2.FastShortAngleNormalized(
						(departurePoint - apex) / r, (path.points.Last.point - apex) / r) * r;

				return false;
			}

			/// <summary>
			/// Adds new right and left portals to the funnel by using the "Simple Optimal Funnel Algorithm" strategy.
			/// This method assumes that alternating portals will be added to and that the portal is supplemented by
			/// the destination when adding the last portal using the <see cref="Close"/> method.
			/// </summary>
			/// <param name="left">Left portal point.</param>
			/// <param name="right">Right portal point.</param>
			/// <param name="goal">The destination.</param>
			/// <param name="goalTriangle">The <see cref="Triangle"/> containing the destination.</param>
			public void Add(
					Vector2 left, Vector2 right, Vector2 goal, Triangle goalTriangle)
			{
				var P2 = left;
				float r = path.radius;

				// If the left portal point is unchanged, only the right point can be new, so the
				// right side is processed.
				if (P2 != dequeLeft)
				{
					#region Left Case

					dequeLeft = P2;

					// Each iteration either pushes P2 and breaks, or emits a corner (or retries
					// after TryAdd) and pops one point from this side.
					while (true)
					{
						// Guard against single item in deque.
						if (deque.Count <= 1)
						{
							deque.AddLeft(P2);
							break;
						}

						// P1 and P0 are the two next points currently in the funnel.
						var P1 = deque.PeekLeft();
						var P0 = deque.PeekLeft(1);

						if (P1 != apex)
						{
							if (P0 == apex)
							{
								if (apexType == Path.Point.Type.Point)
								{
									// Check for a tangent with P0's circle.
									float d; var T0 = RightTangentPoint(P0, P1, r, out d);
									var r0 = T0 - P0;

									// The signed distance of P2 from the tangent line is compared
									// with -r, so P2 must clear the line by a full radius before
									// it narrows the funnel.
									if (Vector2.Det(P2 - P0, r0) / d < -r)
									{
										deque.AddLeft(P2);
										break;
									}
								}
								else if (apexType == Path.Point.Type.Left)
								{
									if (Vector2.Det(P2 - P0, P1 - P0) < 0)
									{
										deque.AddLeft(P2);
										break;
									}
								}
								else
								{
									var p0 = P0 + (P1 - P0) / 2;		// Mid point between the polygon vertexes of P0.
									float d; var T0 = RightTangentPoint(p0, P1, r, out d);
									var r0 = T0 - p0;

									if (Vector2.Det(P2 - p0, r0) / d < -r)
									{
										deque.AddLeft(P2);
										break;
									}
								}
							}
							else if (Vector2.Det(P2 - P0, P1 - P0) < 0)
							{
								deque.AddLeft(P2);
								break;
							}
						}
						else if (apexType == Path.Point.Type.Point)
						{
							#region Apex Is Vertex

							float d; var T1 = LeftTangentPoint(P1, P0, r, out d);
							var r1 = T1 - P1;
							var R = P2 - P1;

							if (Vector2.Det(R, r1) / d < -r)		// Is P2 passed the right portal tangent point?
							{
								deque.AddLeft(P2);
								break;
							}

							// If P2 is closer to P1 than P0 is, the route wraps the apex and heads
							// to P2; otherwise it heads to P0 on the opposite side.
							if (Vector2.SquareDistance(P1, P0) > R.SquareMagnitude)
							{
								float a; var T = RightTangentPoint(apex, P2, r, out a);

								path.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
								path.points.Add(new Path.Point(T, P2, Path.Point.Type.Left));
								path.length += a;

								apexType = Path.Point.Type.Left;
								apex = P2;	// Move apex to P2 to prevent anomalies when adding the next edge.
							}
							else
							{
								path.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
								path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Right));
								path.length += d;

								apexType = Path.Point.Type.Right;
								apex = P0;	// Move apex to P0 to prevent anomalies when adding the next edge.
							}

							#endregion

						}
						else if (apexType == Path.Point.Type.Left)
						{
							#region Apex Is Left Bend

							var p0 = P1 + (P0 - P1) / 2;
							float d; var T1 = LeftTangentPoint(p0, P0, r, out d);
							var r1 = T1 - p0;
							var R = P2 - p0;

							if (Vector2.Det(R, r1) / d < -r)
							{
								deque.AddLeft(P2);
								break;
							}

							var R_ = P2 - P1;
							var R_sqr = R_.SquareMagnitude;

							if (Vector2.SquareDistance(P1, P0) > R_sqr)
							{

								#region Strip Case

								// This is the same-side case: both circles lie on one side, so the
								// outer tangent runs parallel to P1→P2, offset by r, and has
								// length |P2-P1|.
								var R_mag = Math.Sqrt(R_sqr);
								var R_prep = (R_.Perpendicular * r) / R_mag;

								var T = P1 + R_prep;

								if (TryAdd(T, Path.Point.Type.Left))
								{
									path.points.Add(new Path.Point(T, P1, Path.Point.Type.Left));
									path.points.Add(new Path.Point(P2 + R_prep, P2, Path.Point.Type.Left));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(path.points[path.points.count - 3].point - P1) / r, R_prep / r) * r;
									path.length += R_mag;

									apexType = Path.Point.Type.Left;
									apex = P2;
								}
								else
									continue;

								#endregion
								
							}
							else
							{
								// Mirroring the tangent point through p0 gives the crossing
								// tangent between circles on opposite sides. Its length is twice
								// the tangent from the midpoint, hence d*2.
								var T = p0 - r1;

								if (TryAdd(T, Path.Point.Type.Left))
								{
									path.points.Add(new Path.Point(T, P1, Path.Point.Type.Left));
									path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Right));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(path.points[path.points.count - 3].point - P1) / r, (T - P1) / r) * r;
									path.length += d * 2;

									apexType = Path.Point.Type.Right;
									apex = P0;
								}
								else
									continue;
							}

							#endregion
						}
						else
						{
							#region Apex Is Right Bend

							var R_ = P2 - P1;
							var d_ = P0 - P1;
							var d_mag = d_.Magnitude;

							// Corners on opposite sides need a gap of two radii for the agent to
							// pass between them.
							if (Vector2.Det(R_, d_) / d_mag < -2 * r)
							{
								deque.AddLeft(P2);
								break;
							}

							if (d_mag * d_mag > R_.SquareMagnitude)
							{

								#region Strip Case

								var p1 = P1 + (P2 - P1) / 2;

								float d; var T1 = RightTangentPoint(p1, P2, r, out d);
								// Reflecting T1 through the midpoint p1 gives the matching tangent
								// point on P1's circle, so the crossing tangent runs r1→T1 with
								// length 2d.
								var r1 = 2 * p1 - T1;

								if (TryAdd(r1, Path.Point.Type.Left))
								{
									path.points.Add(new Path.Point(r1, P1, Path.Point.Type.Right));
									path.points.Add(new Path.Point(T1, P2, Path.Point.Type.Left));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(r1 - P1) / r, (path.points[path.points.count - 3].point - P1) / r) * r;
									path.length += d * 2;

									apexType = Path.Point.Type.Left;
									apex = P2;
								}
								else
									continue;

								#endregion

							}
							else
							{
								var R_prep = -d_.Perpendicular * r / d_mag;
								var T = P1 + R_prep;

								if (TryAdd(T, Path.Point.Type.Left))
								{
									path.points.Add(new Path.Point(T, P1, Path.Point.Type.Right));
									path.points.Add(new Path.Point(P0 + R_prep, P0, Path.Point.Type.Right));

									path.length +=
										Vector2.FastShortAngleNormalized(
											R_prep / r, (path.points[path.points.count - 3].point - P1) / r) * r;
									path.length += d_mag;

									apexType = Path.Point.Type.Right;
									apex = P0;
								}
								else
									continue;
							}

							#endregion
						}

						// This point is reached only when a corner was emitted, so the consumed
						// point is dropped before this side is tested again.
						deque.PopLeft();
					}

					#endregion

				}
				else
				{
					#region Right Case

					P2 = right;

					while (true)
					{
						if (deque.Count <= 1)
						{
							deque.AddRight(P2);
							break;
						}

						var P1 = deque.PeekRight();
						var P0 = deque.PeekRight(1);

						if (P1 != apex)
						{
							if (P0 == apex)
							{
								if (apexType == Path.Point.Type.Point)
								{
									float d; var T0 = LeftTangentPoint(P0, P1, r, out d);
									var r0 = T0 - P0;

									if (Vector2.Det(P2 - P0, r0) / d > r)
									{
										deque.AddRight(P2);
										break;
									}
								}
								else if (apexType == Path.Point.Type.Left)
								{
									var p0 = P0 + (P1 - P0) / 2;
									float d; var T0 = LeftTangentPoint(p0, P1, r, out d);
									var r0 = T0 - p0;

									if (Vector2.Det(P2 - p0, r0) / d > r)
									{
										deque.AddRight(P2);
										break;
									}
								}
								else if (Vector2.Det(P2 - P0, P1 - P0) > 0)
								{
									deque.AddRight(P2);
									break;
								}
							}
							else if (Vector2.Det(P2 - P0, P1 - P0) > 0)
							{
								deque.AddRight(P2);
								break;
							}
						}
						else if (apexType == Path.Point.Type.Point)
						{
							#region Apex Is Vertex

							float d; var T1 = RightTangentPoint(P1, P0, r, out d);
							var r1 = T1 - P1;
							var R = P2 - P1;

							if (Vector2.Det(R, r1) / d > r)
							{
								deque.AddRight(P2);
								break;
							}

							if (Vector2.SquareDistance(P1, P0) > R.SquareMagnitude)
							{
								float a; var T = LeftTangentPoint(apex, P2, r, out a);

								path.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
								path.points.Add(new Path.Point(T, P2, Path.Point.Type.Right));
								path.length += a;

								apexType = Path.Point.Type.Right;
								apex = P2;
							}
							else
							{
								path.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
								path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Left));
								path.length += d;

								apexType = Path.Point.Type.Left;
								apex = P0;
							}

							#endregion
						}
						else if (apexType == Path.Point.Type.Left)
						{
							#region Apex Is Left Bend

							var R_ = P2 - P1;
							var R_sqr = R_.SquareMagnitude;
							var d_ = P0 - P1;
							var d_sqr = d_.SquareMagnitude;
							var d_mag = Math.Sqrt(d_sqr);

							// d_ is normalized here, so the width test below compares directly
							// against 2r.
							d_ = d_ / d_mag;

							if (Vector2.Det(R_, d_) > 2 * r)
							{
								deque.AddRight(P2);
								break;
							}

							if (d_sqr > R_sqr)
							{
								var p1 = P1 + (P2 - P1) / 2;
								float d; var T1 = LeftTangentPoint(p1, P2, r, out d);
								var r1 = 2 * p1 - T1;

								if (TryAdd(r1, Path.Point.Type.Right))
								{
									path.points.Add(new Path.Point(r1, P1, Path.Point.Type.Left));
									path.points.Add(new Path.Point(T1, P2, Path.Point.Type.Right));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(path.points[path.points.count - 3].point - P1) / r, (r1 - P1) / r) * r;
									path.length += d * 2;

									apexType = Path.Point.Type.Right;
									apex = P2;
								}
								else
									continue;
							}
							else
							{
								#region Strip Case

								var R_prep = d_.Perpendicular * r;
								var T = P1 + R_prep;

								if (TryAdd(T, Path.Point.Type.Right))
								{
									path.points.Add(new Path.Point(T, P1, Path.Point.Type.Left));
									path.points.Add(new Path.Point(P0 + R_prep, P0, Path.Point.Type.Left));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(path.points[path.points.count - 3].point - P1) / r, R_prep / r) * r;
									path.length += d_mag;

									apexType = Path.Point.Type.Left;
									apex = P0;
								}
								else
									continue;

								#endregion
							}

							#endregion
						}
						else
						{
							#region Apex Is Right Bend

							var p0 = P1 + (P0 - P1) / 2;
							float d; var T1 = RightTangentPoint(p0, P0, r, out d);
							var r1 = T1 - p0;
							var R = P2 - p0;

							if (Vector2.Det(R, r1) / d > r)
							{
								deque.AddRight(P2);
								break;
							}

							var R_ = P2 - P1;
							var R_sqr = R_.SquareMagnitude;

							if (Vector2.SquareDistance(P1, P0) > R_sqr)
							{

								#region Strip Case

								var R_mag = Math.Sqrt(R_sqr);
								var R_prep = (-R_.Perpendicular * r) / R_mag;

								var T = P1 + R_prep;

								if (TryAdd(T, Path.Point.Type.Right))
								{
									path.points.Add(new Path.Point(P1 + R_prep, P1, Path.Point.Type.Right));
									path.points.Add(new Path.Point(P2 + R_prep, P2, Path.Point.Type.Right));

									path.length +=
										Vector2.FastShortAngleNormalized(R_prep / r,
											(path.points[path.points.count - 3].point - P1) / r) * r;
									path.length += R_mag;

									apexType = Path.Point.Type.Right;
									apex = P2;
								}
								else
									continue;
								#endregion

							}
							else
							{
								var T = p0 - r1;

								if (TryAdd(T, Path.Point.Type.Right))
								{
									path.points.Add(new Path.Point(T, P1, Path.Point.Type.Right));
									path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Left));

									path.length +=
										Vector2.FastShortAngleNormalized(
											(T - P1) / r, (path.points[path.points.count - 3].point - P1) / r) * r;
									path.length += d * 2;

									apexType = Path.Point.Type.Left;
									apex = P0;
								}
								else
									continue;
							}

							#endregion
						}

						deque.PopRight();
					}

					#endregion
				}
			}

			/// <summary>
			/// Adds final portal and point as destination to the funnel, using the "Simple Optimal Funnel Algorithm" strategy.
			/// </summary>
			public void Close(Vector2 goal)
			{
				// Close treats the goal as an extra left portal point and then walks the remaining
				// funnel down to it.
				float r = path.radius;

				var P2 = goal;
				#region Initialize Funnel With Remaining Points
				while (true)
				{
					// Guard against single item in deque.
					if (deque.Count <= 1)
					{
						deque.AddLeft(P2);
						break;
					}

					// P1 and P0 are the two next points currently in the funnel.
					var P1 = deque.PeekLeft();
					var P0 = deque.PeekLeft(1);

					if (P1 != apex)
					{
						if (P0 == apex)
						{
							if (apexType == Path.Point.Type.Point)
							{
								// Check for a tangent with P0's circle.
								float d; var T0 = RightTangentPoint(P0, P1, r, out d);
								var r0 = T0 - P0;

								// Some branches compare the goal against the tangent line with no
								// radius offset, since the goal is a point and not a corner.
								if (Vector2.Det(P2 - P0, r0) < 0)
								{
									deque.AddLeft(P2);
									break;
								}
							}
							else if (apexType == Path.Point.Type.Left)
							{
								var e = P1 - P0;
								if (Vector2.Det(P2 - P0, e) / e.Magnitude < r)
								{
									deque.AddLeft(P2);
									break;
								}
							}
							else
							{
								var p0 = P0 + (P1 - P0) / 2;		// Mid point between the polygon vertexes of P0.
								float d; var T0 = RightTangentPoint(p0, P1, r, out d);
								var r0 = T0 - p0;

								if (Vector2.Det(P2 - p0, r0) < 0)
								{
									deque.AddLeft(P2);
									break;
								}
							}
						}
						else
						{
							var e = P1 - P0;
							var norm = e.Magnitude;
							if (Vector2.Det(P2 - P0, e) / norm < r)		// Test for width of funnel.
							{
								deque.AddLeft(P2);
								break;
							}
						}
					}
					else if (apexType == Path.Point.Type.Point)
					{
						#region Apex Is Vertex

						float d; var T1 = LeftTangentPoint(P1, P0, r, out d);
						var r1 = T1 - P1;
						var R = P2 - P1;

						if (Vector2.Det(R, r1) < 0)		// Is P2 passed the right portal tangent point?
						{
							deque.AddLeft(P2);
							break;
						}

						// Apex vertex case: the route leaves the apex as a point and wraps P0's
						// circle on the right.
						path.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
						path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Right));
						path.length += d;

						apexType = Path.Point.Type.Right;
						apex = P0;

						#endregion

					}
					else if (apexType == Path.Point.Type.Left)
					{
						var p0 = P1 + (P0 - P1) / 2;
						float d; var T1 = LeftTangentPoint(p0, P0, r, out d);
						var r1 = T1 - p0;
						var R = P2 - p0;

						if (Vector2.Det(R, r1) < 0)
						{
							deque.AddLeft(P2);
							break;
						}

						var P = p0 - r1;

						if (TryAdd(P, Path.Point.Type.Left))
						{
							path.points.Add(new Path.Point(P, P1, Path.Point.Type.Left));
							path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Right));

							path.length += 
								Vector2.FastShortAngleNormalized(
									(path.points[path.points.count - 3].point - P1) / r, (P - P1) / r) * r;
							path.length += d * 2;

							apexType = Path.Point.Type.Right;
							apex = P0;
						}
						else
							continue;
					}
					else
					{
						var R_ = P2 - P1;
						var d_ = P0 - P1;
						var d_mag = d_.Magnitude;

						if (Vector2.Det(R_, d_) / d_mag < -r)
						{
							deque.AddLeft(P2);
							break;
						}

						var R_prep = -d_.Perpendicular * r / d_mag;
						var T = P1 + R_prep;

						if (TryAdd(T, Path.Point.Type.Left))
						{
							path.points.Add(new Path.Point(T, P1, Path.Point.Type.Right));
							path.points.Add(new Path.Point(P0 + R_prep, P0, Path.Point.Type.Right));

							path.length +=
								Vector2.FastShortAngleNormalized(
									R_prep / r, (path.points[path.points.count - 3].point - P1) / r) * r;
							path.length += d_mag;

							apexType = Path.Point.Type.Right;
							apex = P0;
						}
						else
							continue;
					}

					deque.PopLeft();
				}
				#endregion

				#region Dig The Tunnel
				// Right-chain points beyond the apex are discarded; the rest of the route follows
				// the left chain from the apex to the goal.
				while (deque.PeekRight() != apex)
					deque.PopRight();

				while (deque.Count > 1)
				{
					var P1 = deque.PeekRight();
					var P0 = deque.PeekRight(1);

					// With more than two points left, P0 is another corner to wrap. Otherwise P0
					// is the goal and ends as a plain point.
					if (deque.Count > 2)
					{
						if (apexType == Path.Point.Type.Point)
						{
							float d; var T0 = RightTangentPoint(P1, P0, r, out d);

							path.points.Add(new Path.Point(P1, P1, apexType));
							path.points.Add(new Path.Point(T0, P0, Path.Point.Type.Left));
							path.length += d;
						}
						else if (apexType == Path.Point.Type.Left)
						{
							var e = P0 - P1;
							var e_mag = e.Magnitude;
							var normal = e.Perpendicular / e_mag;
							var offset = normal * r;
							var T = P1 + offset;

							if (TryAdd(T, Path.Point.Type.Right))
							{
								path.points.Add(new Path.Point(T, P1, Path.Point.Type.Left));
								path.points.Add(new Path.Point(P0 + offset, P0, Path.Point.Type.Left));

								path.length +=
									Vector2.FastShortAngleNormalized(
										(path.points[path.points.count - 3].point - P1) / r, normal) * r;
								path.length += e_mag;
							}
							else
								continue;
						}
						else
						{
							var e = P0 - P1;
							var p1 = P1 + e / 2;
							float d; var T1 = RightTangentPoint(p1, P0, r, out d);
							var T = 2 * p1 - T1;

							if (TryAdd(T, Path.Point.Type.Right))
							{
								path.points.Add(new Path.Point(T, P1, apexType));
								path.points.Add(new Path.Point(T1, P0, Path.Point.Type.Left));

								path.length +=
									Vector2.FastShortAngleNormalized(
										(T - P1) / r, (path.points[path.points.count - 3].point - P1) / r) * r;
								path.length += 2 * d;
							}
							else
								continue;
						}

						// Every corner in the final pass is wrapped on the left, so the apex
						// advances to P0 with type Left.
						apex = P0;
						apexType = Path.Point.Type.Left;
						deque.PopRight();
					}
					else
					{
						if (apexType == Path.Point.Type.Point)
						{
							// A point apex going directly to the goal is a straight segment, with
							// no arc to add.
							path.points.Add(new Path.Point(P1, P1, Path.Point.Type.Point));
							path.points.Add(new Path.Point(P0, P0, Path.Point.Type.Point));
							path.length += Vector2.Distance(P1, P0);
						}
						else if (apexType == Path.Point.Type.Left)
						{
							float d; var T = LeftTangentPoint(P0, P1, r, out d);

							if (TryAdd(T, Path.Point.Type.Right))
							{
								path.points.Add(new Path.Point(T, P1, apexType));
								path.points.Add(new Path.Point(P0, P0, Path.Point.Type.Point));

								path.length +=
									Vector2.FastShortAngleNormalized(
										(path.points[path.points.count - 3].point - P1) / r, (T - P1) / r) * r;
								path.length += d;
							}
							else
								continue;
						}
						else
						{
							float d; var T = RightTangentPoint(P0, P1, r, out d);

							if (TryAdd(T, Path.Point.Type.Right))
							{
								path.points.Add(new Path.Point(T, P1, apexType));
								path.points.Add(new Path.Point(P0, P0, Path.Point.Type.Point));

								path.length +=
									Vector2.FastShortAngleNormalized(
										(T - P1) / r, (path.points[path.points.count - 3].point - P1) / r) * r;
								path.length += d;
							}
							else
								continue;
						}

						break;
					}
				}
				#endregion
			}

			/// <summary>
			/// Copies the state of this instance to <paramref name="f"/>.
			/// </summary>
			/// <param name="f">The funnel to copy to.</param>
			public void CopyTo(RFunnel f)
			{
				// The target is cleared first so a reused funnel carries no stale points.
				f.Clear();
				for (int j = 0; j < deque.Count; j++)
					f.deque.AddRight(deque[j]);

				f.apex = apex;
				f.apexType = apexType;
				f.path.points.Add(path.points);
				f.path.length = path.length;
				f.path.radius = path.radius;
				f.dequeLeft = dequeLeft;
			}

			/// <summary>
			/// Clears all nodes from this instance.
			/// </summary>
			public void Clear()
			{
				deque.Clear();
				path.Clear();
			}

			#region Tangents Methods

			/// <summary>
			/// Calculates the right tangent point on the circle of radius <paramref name="r"/> around
			/// <paramref name="C"/> as seen from <paramref name="P"/>.
			/// </summary>
			/// <param name="P">Point the tangent passes through.</param>
			/// <param name="C">Circle center.</param>
			/// <param name="r">Radius of circle.</param>
			/// <param name="d">Length of the tangent line between <paramref name="P"/> and the tangent point.</param>
			/// <returns>The tangent point, or <paramref name="P"/> if it lies on or inside the circle.</returns>
			public static Vector2 RightTangentPoint(Vector2d P, Vector2d C, double r, out float d)
			{
				Vector2d r0 = P - C;
				double Sqrd = r0.SquareMagnitude;
				double SqrR = r * r;

				// Exact equality means P lies on the circle, so the tangent has zero length and P
				// itself is the touching point.
				if (Sqrd == SqrR)
				{
					d = 0;
					return (Vector2)P;
				}

				if (Sqrd > SqrR)
				{
					// Tangent point from P to the circle around C, computed in double precision.
					// Worked example: P=(2,0), C=(0,0), r=1 gives Sqrd=4, D=√3≈1.732 and mag=0.25,
					// so the right tangent point is (0.5, 0.866) and d≈1.732. The result lies on
					// the circle because r·r0 and D·r0⊥ are orthogonal and (r²+D²)·r²/Sqrd² = r².
					double mag = r / Sqrd;
					double D = Math.Sqrt(Sqrd - SqrR);
					d = (float)D;
					return new Vector2(
						(float)(C.x + (r * r0.x - D * r0.y) * mag),
						(float)(C.y + (r * r0.y + D * r0.x) * mag));
				}

				// When P is inside the circle no tangent exists; P is returned with d=0, the same
				// as the on-circle case.
				d = 0;
				return (Vector2)P;
			}

			/// <summary>
			/// Calculates the left tangent point on the circle of radius <paramref name="r"/> around
			/// <paramref name="C"/> as seen from <paramref name="P"/>.
			/// </summary>
			/// <param name="P">Point the tangent passes through.</param>
			/// <param name="C">Circle center.</param>
			/// <param name="r">Radius of circle.</param>
			/// <param name="d">Length of the tangent line between <paramref name="P"/> and the tangent point.</param>
			/// <returns>The tangent point, or <paramref name="P"/> if it lies on or inside the circle.</returns>
			public static Vector2 LeftTangentPoint(Vector2d P, Vector2d C, double r, out float d)
			{
				Vector2d r0 = P - C;
				double Sqrd = r0.SquareMagnitude;
				double SqrR = r * r;

				if (Sqrd == SqrR)
				{
					d = 0;
					return (Vector2)P;
				}

				if (Sqrd > SqrR)
				{
					// Mirror of RightTangentPoint with the perpendicular term negated. For
					// P=(2,0), C=(0,0), r=1 the left tangent point is (0.5, -0.866), and d is
					// again √3.
					double mag = r / Sqrd;
					double D = Math.Sqrt(Sqrd - SqrR);

					d = (float)D;
					return new Vector2(
						(float)(C.x + (r * r0.x + D * r0.y) * mag),
						(float)(C.y + (r * r0.y - D * r0.x) * mag));
				}

				d = 0;
				return (Vector2)P;
			}

			#endregion

			#region Debugging

			/// <summary>
			/// Draw the direction of the where <see cref="deque"/> is transversing the <see cref="apex"/> with arrows.
			/// </summary>
			private void Draw()
			{
				var apexIndex = deque.LeftIndexOf(apex);
				for (int j = 1; j < deque.Count; j++)
				{
					var P1 = deque.PeekLeft(j - 1);
					var P2 = deque.PeekLeft(j);

					if (j <= apexIndex)
						// Dir of height.
						LineDrawings.DrawArrow(P2.ToVector3(3), P1.ToVector3(3), ColorRGB.blue);
					else
						LineDrawings.DrawArrow(P1.ToVector3(3), P2.ToVector3(3), ColorRGB.orange);
				}
			}

			#endregion
		}

		/// <summary>
		/// A simple object factory for <see cref="EdgePointNode"/>'s which uses lazy initialization.
		/// </summary>
		private class Factory
		{
			/// <summary>
			/// Contains a pool of <see cref="EdgePointNode"/>'s.
			/// </summary>
			private FastList<EdgePointNode> edgePointNodesPool = new FastList<EdgePointNode>(1 << 7);

			/// <summary>
			/// Contains a stack of <see cref="EdgePointNode"/>'s alrady used.
			/// </summary>
			private FastList<EdgePointNode> edgePointNodesStack = new FastList<EdgePointNode>(1 << 7);

			/// <summary>
			/// Gets a new <see cref="EdgePointNode"/>, from the pool if available; otherwise instantiates a new node.
			/// </summary>
			/// <returns></returns>
			public EdgePointNode NewEdgePointNode()
			{
				// Nodes are reused from the pool. Every node handed out is also recorded in the
				// stack so that DisposeEdgePointNodes can return them all at once. Any node still
				// referenced after disposal will be handed out again with overwritten fields.
				var node = edgePointNodesPool.count > 0 ? edgePointNodesPool.Pop() : new EdgePointNode();
				edgePointNodesStack.Add(node);
				return node;
			}

			/// <summary>
			/// Gets a new <see cref="EdgePointNode"/>, from the pool if available; otherwise instantiates a new node.
			/// </summary>
			/// <param name="triangle">The triangle containing the new node.</param>
			/// <param name="parent">The node's parent node.</param>
			/// <param name="from">The edge that the node is located at.</param>
			/// <param name="parentEdge">The parent triangle's id times 3 plus the edge the parent triangle is connected to.</param>
			/// <param name="radius">The local radius of the new node.</param>
			/// <param name="goal">The destination or goal position.</param>
			/// <returns></returns>
			public EdgePointNode NewEdgePointNode(
				Triangle triangle, EdgePointNode parent, int from, int parentEdge, float radius, Vector2 goal)
			{
				var node = edgePointNodesPool.count > 0 ? edgePointNodesPool.Pop() : new EdgePointNode();
				edgePointNodesStack.Add(node);

				node.triangle = triangle;
				node.parent = parent;
				node.from = from;
				node.parentEdge = parentEdge;
				// index is the depth of the node in its chain; a root node has index 0.
				node.index = parent.index + 1;
				
				Vector2 A = triangle.vertices[(node.from + 1) % 3];
				Vector2 B = triangle.vertices[(node.from + 2) % 3];
				Vector2 H = parent.point;

				var G = goal;
				// r becomes a fraction of the edge length. Worked example: edge length 4 and
				// radius 0.5 give r=0.125, and R is a vector of length 0.5 along the edge. A node
				// point is therefore placed at least one radius from either end vertex.
				var r = radius / Vector2.Distance(A, B);
				var R = (B - A) * r;

				var BA = B - A;
				var GH = G - H;
				var AH = A - H;

				// A zero determinant means the segment from the parent point to the goal runs
				// parallel to this edge. No crossing exists, so the node snaps to a radius inside
				// whichever end vertex is nearer the goal.
				float det0 = Vector2.Det(BA, GH);

				if (det0 == 0)
					node.point = Vector2.SquareDistance(A, goal) <= Vector2.SquareDistance(B, goal) ?
						A + R :
						B - R;
				else
				{

					// t is the parameter along parent→goal at which that line meets the edge line.
					// A negative t means the goal lies behind the parent relative to this edge.
					var t = Vector2.Det(BA, AH) / det0;
					if (t >= 0)
					{
						// u is the parameter along A→B where the straight parent→goal line crosses
						// the edge. It is clamped to [r, 1-r] so the point keeps radius clearance
						// from both vertices. For example, u=0.05 with r=0.125 gives A+R.
						var u = Vector2.Det(GH, AH) / det0;

						if (u < r)
							node.point = A + R;
						else if (u > 1 - r)
							node.point = B - R;
						else
							node.point = A + u * BA;
					}
					else
						node.point = Vector2.SquareDistance(A, goal) <= Vector2.SquareDistance(B, goal) ?
							A + R :
							B - R;
				}

				// G sums the straight hops between edge points from the start, and H is the
				// straight distance to the goal, so F is the usual A* estimate. Nodes are
				// positioned before this, so the costs depend on the clamped point.
				node.G = parent.G + Vector2.Distance(parent.point, node.point);
				node.H = Vector2.Distance(node.point, goal);
				node.F = node.G + node.H;

				return node;
			}

			/// <summary>
			/// Pops all nodes in the stack and adds them to the pool.
			/// </summary>
			public void DisposeEdgePointNodes()
			{
				// Every node issued since the last disposal goes back into the pool, including
				// nodes still sitting in openQueue or narrowNodes.
				for (int j = 0; j < edgePointNodesStack.count; j++)
					edgePointNodesPool.Add(edgePointNodesStack[j]);
				edgePointNodesStack.Clear();
			}
		}

		/// <summary>
		/// Contains a reference to the <see cref="EdgePointNode"/>'s factory.
		/// </summary>
		private Factory factory = new Factory();

		/// <summary>
		/// Contains the <see cref="EdgePointNode"/>'s open set.
		/// </summary>
		private SortedQueue<EdgePointNode> openQueue = new SortedQueue<EdgePointNode>(128, false);

		/// <summary>
		/// Stack of nodes bypassed because the apex triangle has an edge that is shorter than the diameter.
		/// </summary>
		private FastList<EdgePointNode> narrowNodes = new FastList<EdgePointNode>(64);

		/// <summary>
		/// Contains the <see cref="EdgePointNode"/>'s closed set, represented by the triangle's id times 3 plus the edge.
		/// </summary>
		private NavAI.Collections.FastList<int> closedSet = new FastList<int>(128);

		/// <summary>
		/// A funnel for optimizing and adding radii support.
		/// </summary>
		private RFunnel rFunnel = new RFunnel(64, 64);

		/// <summary>
		/// A list that contains vector2 points, used when closing the path in <see cref="FunnelChannel"/>.
		/// </summary>
		private FastList<Vector2> vectorList = new FastList<Vector2>(64);

		#region Cached Variables

		/// <summary>
		/// Contains the initially calculated start point or a substitute if the start point lies
		/// outside of a triangulation components <see cref="Triangle"/>'s apothem or is lying to neigh an edge.
		/// </summary>
		private Vector2 start_;

		/// <summary>
		/// Contains the initially calculated goal position or a substitute of the goals point lies
		/// outside of a triangulation components <see cref="Triangle"/>'s apothem or is lying to neigh an edge.
		/// </summary>
		private Vector2 goal_;

		/// <summary>
		/// Contains the radius of the agent that is to traverse the generated path.
		/// </summary>
		private float radius_;

		/// <summary>
		/// Conatins the square of the agents diameter.
		/// </summary>
		private float sqrDiameter;

		/// <summary>
		/// a reference to the <see cref="Triangle"/> containing <see cref="start_"/>.
		/// </summary>
		private Triangle startTriangle;

		/// <summary>
		/// A reference to the <see cref="Triangle"/> containing <see cref="goal_"/>.
		/// </summary>
		private Triangle goalTriangle;

		/// <summary>
		/// A reference to the <see cref="Path"/> calculated.
		/// </summary>
		private Path path_;

		/// <summary>
		/// Reference to the <see cref="Triangulation"/> containing the channel that the path is found in.
		/// </summary>
		private Triangulation triangulation_;

		#endregion

		/// <summary>
		/// A reference to the <see cref="NavigationZone">owner</see> of this instance.
		/// </summary>
		private NavigationZone zone;

		/// <summary>
		/// Initialize a new instance of the <see cref="Pathfinder"/> class.
		/// </summary>
		/// <param name="zone"><see cref="NavigationZone">Owner</see> of the new <see cref="Pathfinder"/>
		/// instance.</param>
		public Pathfinder(NavigationZone zone)
		{
			this.zone = zone;
		}

		/// <summary>
		/// Tries to find the shortest path between two points in a triangulation.
		/// </summary>
		/// <param name="path">Containing the output of the calculated path.</param>
		/// <param name="start">Start point of agent.</param>
		/// <param name="goal">Destination point.</param>
		/// <param name="radius">Radius of agent to traverse the path.</param>
		/// <param name="triangulation">Triangulation containing the channel holding both queries.</param>
		/// <param name="depth">Depth of recursive searches past narrow channels.</param>
		internal void FindPath(Path path, Vector2 start, Vector2 goal, float radius, Triangulation triangulation, int depth = 0)
		{
			// The radius is clamped to a small positive value because the funnel divides by the
			// radius when measuring arc angles.
			radius = Math.Max(radius, 0.0001f);

			// The caller's path object is reused, so any earlier points and length are cleared
			// before the status is reset.
			if (path.points.count > 0 || path.length != 0)
			{
				path.points.Clear();
				path.length = 0;
			}

			// Set base state of Path for a fresh path structure.
			path.status = Path.Status.Processing;
			path.goal = goal;

			this.path_ = path;
			path_.zone = this.zone;

			#region Early Exit If Start And Goal Are Identical
			// Guard for do loops.
			// Not much has been done to optimize this scenario.
			if (start == goal)
			{
				// With identical endpoints the path is two copies of the same point, and no
				// triangulation lookup is done.
				path.points.Add(new Path.Point(start));
				path.points.Add(new Path.Point(goal));

				path.status = Path.Status.Ready;

				return;
			}
			#endregion

			#region Initialize Search

			// Throw an exception if using a default (null) triangulation object.
			if (triangulation == null)
				throw new Exception("Cannot call FindPath with null triangulation.");

			this.triangulation_ = triangulation;

			// Correct for numerical errors.
			this.radius_ = radius * RADIUS_K_EPSILON;
			// Worked example: radius 0.5 is scaled to radius_=0.505, giving sqrDiameter = 4·0.505²
			// ≈ 1.0201. The value is compared against squared clearances, so no square root is
			// needed.
			sqrDiameter = 4 * radius_ * radius_;

			// Queries for start position.
			this.start_ = triangulation_.QueryPoint(start, radius, out startTriangle, this);

			#region Determine Goal Position

			if (zone.settings.pfSearchImpossiubleGoals)
			{
				// Queries goal position within the same component as that of the start query.
				this.goal_ =
					triangulation_.QueryPointAtComponent(goal, radius, startTriangle.component, out goalTriangle, this);
			}
			else
			{
				// Queries for goal position.
				goal_ = triangulation_.QueryPoint(goal, radius, out goalTriangle, this);

				// Triangles in different components are not connected, so no path can exist and
				// the query ends as Invalid.
				if (goalTriangle.component != startTriangle.component)
				{
					path.status = Path.Status.Invalid;
					return;
				}
			}
			#endregion

			#endregion

			TriangleAStar(depth);
		}

		/// <summary>
		/// An optimized <see cref="Triangle"/> traversing algoithm for finding the shortest path
		/// in a triangulation based on the modified and optimized A* algorithm.
		/// </summary>
		private void TriangleAStar(int depth)
		{
			#region Early Exit If Start And Goal Share A Triangle

			// TrivialPath always writes a two-point straight path and returns true, so a shared
			// triangle always finishes here.
			if (startTriangle == goalTriangle && TrivialPath())
			{
				path_.status = Path.Status.Ready;
				return;
			}
			#endregion

			#region Initialize Search

			// Resuable magic values.
			this.closedSet.Clear();
			this.openQueue.Clear();
			this.narrowNodes.Clear();

			// The root node holds the start point and has no parent. Its from=-1 never matches an
			// edge index, so all three edges of the start triangle are expanded.
			var apex = factory.NewEdgePointNode();
			apex.triangle = startTriangle;
			apex.point = start_;
			apex.parent = null;
			apex.from = -1;
			//Initialize G to 0 for clarity.
			apex.G = 0;
			apex.H = Vector2.Distance(start_, goal_);
			apex.F = apex.H;
			apex.index = 0;

			#region Push Whole First Triangle
			for (int j = 0; j < 3; j++)
			{
				var neighbor = startTriangle.neighbors[j];
				if (neighbor == null || !neighbor.walkable)
					continue;

				if (CheckDeparture(startTriangle, j))
					openQueue.Add(factory.NewEdgePointNode(
						neighbor, apex, neighbor.IndexOf(startTriangle), startTriangle.id * 3 + j, radius_, goal_));
				else
					narrowNodes.Add(factory.NewEdgePointNode(neighbor, apex, neighbor.IndexOf(startTriangle),
						startTriangle.id * 3 + j, 0, goal_));
			}
			#endregion

			#endregion

			#region A* Iteration

			while (openQueue.count > 0)
			{
				var parent = openQueue.Pop();
				var triangle = parent.triangle;

				// Exit condition #1.
				////// Checks refrence not value.
				if (triangle == goalTriangle)
				{
					// A node popped from the goal triangle always has a parent here, because every
					// queued node was created from the root or from another node.
					if (CheckArrival(goalTriangle, goalTriangle.IndexOf(parent.parent.triangle)))
					{
						// TriangleList is a shared working list. The channel is collected from
						// goal back to start and then reversed into start→goal order.
						var channel = TriangleList;
						for (var j = parent; j != null; j = j.parent)
							channel.Add(j.triangle);
						channel.Reverse();

						RFunnelChannel(channel, goal_);

						path_.status = Path.Status.Ready;

						// Return to pool.
						factory.DisposeEdgePointNodes();
						return;
					}
					else
					{
						narrowNodes.Add(parent);
						continue;
					}
				}

				// Closed-set keys are triangle id*3 plus edge index, so each directed crossing of
				// a portal has its own key.
				var edge = triangle.id * 3 + parent.from;

				// Both the entry key and the parent-side key of the same portal are checked, so a
				// portal closed from either side is skipped.
				if (closedSet.Contains(edge) || closedSet.Contains(parent.parentEdge))
					continue;

				// Push this triangle to the closed set.
				closedSet.Add(edge);
				for (int j = 0; j < 3; j++)
				{
					if (j == parent.from)
						continue;

					edge = triangle.id * 3 + j;

					var neighbor = triangle.neighbors[j];
					if (neighbor == null || !neighbor.walkable)
						continue;

					var indexInNeighbor = neighbor.IndexOf(triangle);
					// The same portal has a different key when seen from the neighbor; both forms
					// must be tested.
					var neighborEdge = neighbor.id * 3 + indexInNeighbor;
					if (closedSet.Contains(edge) || closedSet.Contains(neighborEdge))
						continue;

					var node = factory.NewEdgePointNode(
						neighbor, parent, indexInNeighbor, edge, radius_, goal_);

					// Given entry edge parent.from and exit edge j, k ends up as the third index.
					// For example, from=0 and j=1 gives k=2, while from=2 and j=1 first gives 2
					// and then moves to 0. The clearance at k is what the agent squeezes past when
					// turning from the entry edge to the exit edge.
					var k = (j + 1) % 3;
					k = k == parent.from ? (k + 1) % 3 : k;

					// Squared values are compared on both sides, so the required-clearance factor
					// is squared too. Nodes that are too tight are kept in narrowNodes for the
					// fallback search instead of being dropped.
					if (triangle.sqrClearance[k] < sqrDiameter * zone.settings.pfRequiredClearance * zone.settings.pfRequiredClearance)
						narrowNodes.Add(node);
					else
						openQueue.Add(node);
				}

			}
			#endregion

			#region Deal With Channels That Could Not Lead To Goal For Agent Size
			// Without the impossible-clearance setting, an exhausted open set means no route wide
			// enough exists.
			if (!zone.settings.pfSearchImpossibleClearances)
			{
				path_.status = Path.Status.Invalid;

				// Return to pool.
				factory.DisposeEdgePointNodes();
				return;
			}

			// The fallback re-runs FindPath with depth+1, so this bounds the number of nested
			// narrow-passage searches.
			if (depth > 1)
				throw new Exception("NavAI: Unable to find path.");

			// The start triangle's edge-0 key is marked so that the filter below and the boundary
			// test in SerchFailurePoint treat the start triangle as visited.
			closedSet.Add(startTriangle.id * 3);

			for (int n = 0; n < narrowNodes.count; n++)
			{
				var node = narrowNodes[n];
				var triangle = node.triangle;

				// Narrow nodes whose portal was already closed are skipped. A parentEdge that belongs
				// to the start triangle is exempt, because the start key was just added above.
				if (closedSet.Contains(triangle.id * 3 + node.from) ||
					(node.parentEdge != startTriangle.id * 3 && closedSet.Contains(node.parentEdge)))
					continue;


				var channel = TriangleList;
				// At most the last three triangles of the chain leading into the narrow node are
				// kept, which is the window FailurePoint inspects.
				for (var _node = node; _node != null && channel.count < 3; _node = _node.parent)
					channel.Add(_node.triangle);
				channel.Reverse();

				var channelEntry = FailurePoint(channel);

				// FailurePoint yields NaN when no usable entry point was found for this narrow
				// node.
				if (channelEntry.IsNaN)
					continue;

				var narrowNode = factory.NewEdgePointNode();
				narrowNode.triangle = triangulation_.QueryTriangle(channelEntry, node.triangle.id);

				if (narrowNode.triangle == null)
					continue;

				// The entry point becomes a fresh root with G=0, so the second search measures
				// costs from the narrow passage instead of from the start.
				narrowNode.parent = null;
				narrowNode.from = -1;
				narrowNode.parentEdge = -1;
				//Initialize G to 0 for clarity.
				narrowNode.G = 0;
				narrowNode.H = Vector2.Distance(channelEntry, goal_);
				narrowNode.F = narrowNode.H;
				narrowNode.point = channelEntry;
				narrowNode.index = 0;

				var parent = narrowNode;
				var apexedTriangle = narrowNode.triangle;

				for(int j = 0; j < 3; ++j)
				{
					var neighbor = apexedTriangle.neighbors[j];
					if (neighbor == null || !neighbor.walkable)
						continue;

					openQueue.Add(factory.NewEdgePointNode(
						neighbor, parent, neighbor.IndexOf(apexedTriangle),
						apexedTriangle.id * 3 + j, radius_, goal_));
				}
			}

			// Deadlock exit
			closedSet.Clear();

			#region A* For Broken Channel Exits

			while (openQueue.count > 0)
			{
				var parent = openQueue.Pop();
				var triangle = parent.triangle;

				// Exit condition #1.
				////// Checks refrence not value.
				if (triangle == goalTriangle)
				{
					// Walking to the root recovers the narrow-passage entry point this branch grew
					// from.
					while (parent.parent != null)
						parent = parent.parent;
					// If for some reason exit triangle didnt run into any clearance issues !?
					if (parent.point == goal_)
						continue;
					goal_ = parent.point;

					factory.DisposeEdgePointNodes();
					var destination = path_.goal;
					// The radius is divided by RADIUS_K_EPSILON because FindPath applies the
					// factor again; without this the radius would grow on each level. The goal
					// passed in is the narrow entry point, so the returned path ends there.
					FindPath(path_, start_, goal_, radius_ / RADIUS_K_EPSILON, triangulation_, depth: depth + 1);
					// The recursive call overwrote path.goal with the entry point, so the caller's
					// requested destination is restored.
					path_.goal = destination;
					return;
				}

				var edge = triangle.id * 3 + parent.from;

				if (closedSet.Contains(edge) || closedSet.Contains(parent.parentEdge))
					continue;

				// Push this triangle to the closed set.
				closedSet.Add(edge);
				for (int j = 0; j < 3; j++)
				{
					if (j == parent.from)
						continue;

					edge = triangle.id * 3 + j;

					var neighbor = triangle.neighbors[j];
					if (neighbor == null || !neighbor.walkable)
						continue;

					var indexInNeighbor = neighbor.IndexOf(triangle);
					var neighborEdge = neighbor.id * 3 + indexInNeighbor;
					if (closedSet.Contains(edge) || closedSet.Contains(neighborEdge))
						continue;

					// A radius of 0 lets edge points sit anywhere along the edge, up to its
					// vertices, during this fallback search.
					var node = factory.NewEdgePointNode(
						neighbor, parent, indexInNeighbor, edge, 0, goal_);

					openQueue.Add(node);
				}
			}

			#endregion

			#endregion

			// Return to pool.
			factory.DisposeEdgePointNodes();
			path_.status = Path.Status.Invalid;
			return;
		}

		/// <summary>
		/// Pushes a straight path from the start point to the destination.
		/// </summary>
		/// <returns>Always <c>true</c>.</returns>
		private bool TrivialPath()
		{
			path_.points.Add(new Path.Point(start_, start_, Path.Point.Type.Point));
			path_.points.Add(new Path.Point(goal_, goal_, Path.Point.Type.Point));
			path_.Length = Vector2.Distance(start_, goal_);
			path_.radius = radius_;

			return true;
		}

		#region Fixes & Assertions

		/// <summary>
		/// Determines if the given triangle edge does not prevent the agent's departure from the start point.
		/// </summary>
		/// <param name="t">Containing triangle.</param>
		/// <param name="e">Edge of the triangle the agent departs through.</param>
		/// <returns>Always <c>true</c>.</returns>
		private bool CheckDeparture(Triangle t, int e)
		{
			return true;
		}

		/// <summary>
		/// Determines if the agent is able to arrive at the goal from the edge.
		/// </summary>
		/// <param name="t"><see cref="Triangle"/> containing the goal.</param>
		/// <param name="e">The preceding triangle's edge.</param>
		/// <returns>Always <c>true</c>.</returns>
		private bool CheckArrival(Triangle t, int e)
		{
			return true;
		}

		/// <summary>
		/// Attempts to resolve the breakpoint for two <see cref="Triangle"/> edge portals for an agent.
		/// </summary>
		/// <param name="channel">The <see cref="Triangle"/>'s which confirmed for dismissal as a valid channel.</param>
		/// <returns>A <see cref="Vector2"/> as a new entrance from a narrow and isolated channel.</returns>
		private Vector2 FailurePoint(FastList<Triangle> channel)
		{
			if (channel.count == 2)
			{
				var curr = channel[0];
				var portalEdge = curr.IndexOf(channel[1]);
				// This removes the last triangle from the shared channel list, so the list is
				// altered for the caller.
				channel.RemoveLast();

				// rightClearance and the clearance two ahead of it are the two indices other than the
				// portal toward channel[1].
				var rightClearance = (portalEdge + 1) % 3;
				if (curr.sqrClearance[rightClearance] < sqrDiameter &&
					Vector2.Det(start_ - curr.vertices[rightClearance], curr.chokePoints[rightClearance] - curr.vertices[rightClearance]) <= 0)
				{
					var leftClearance = (portalEdge + 2) % 3;
					if (curr.sqrClearance[leftClearance] < curr.sqrClearance[rightClearance] &&
						Vector2.Det(start_ - curr.vertices[leftClearance], curr.chokePoints[leftClearance] - curr.vertices[leftClearance]) >= 0)
						return SerchFailurePoint(curr, curr.chokePoints[leftClearance], curr.vertices[leftClearance]);
					else
						return SerchFailurePoint(curr, curr.vertices[rightClearance], curr.chokePoints[rightClearance]);
				}

				var leftClearance_ = (portalEdge + 2) % 3;
				if (curr.sqrClearance[leftClearance_] < curr.sqrClearance[rightClearance] &&
					Vector2.Det(start_ - curr.vertices[leftClearance_], curr.chokePoints[leftClearance_] - curr.vertices[leftClearance_]) >= 0)
					return SerchFailurePoint(curr, curr.chokePoints[leftClearance_], curr.vertices[leftClearance_]);
				else
					return SerchFailurePoint(curr, curr.vertices[rightClearance], curr.vertices[leftClearance_]);
			}

			var count = channel.count;

			// A -> B -> C
			var C = channel[count - 1];
			var B = channel[count - 2];
			var A = channel[count - 3];

			// Remove C to prepare for next iteration.
			channel.RemoveLast();

			// Starting one past the edge toward C, and stepping once more if that edge faces A,
			// gives a side of B whose neighbor is neither A nor C.
			int apexClearanceEdge = (B.IndexOf(C) + 1) % 3;

			if (B.neighbors[apexClearanceEdge] == A)
				apexClearanceEdge = (apexClearanceEdge + 1) % 3;

			int leftStripClearance = (apexClearanceEdge + 1) % 3;
			float clear = B.sqrClearance[apexClearanceEdge];

			if (B.sqrClearance[apexClearanceEdge] == clear)
			{
				if (A == B.neighbors[leftStripClearance])
					return SerchFailurePoint(B, B.vertices[apexClearanceEdge], B.chokePoints[apexClearanceEdge]);
				else
					return SerchFailurePoint(B, B.chokePoints[apexClearanceEdge], B.vertices[apexClearanceEdge]);
			}
			else if (B.sqrClearance[leftStripClearance] == clear)
			{
				if (A == B.neighbors[leftStripClearance])
					return SerchFailurePoint(B, B.chokePoints[leftStripClearance], B.vertices[leftStripClearance]);
				else
					return SerchFailurePoint(B, B.vertices[leftStripClearance], B.chokePoints[leftStripClearance]);
			}

			int rightStripClearance = (apexClearanceEdge + 2) % 3;
			if (B.sqrClearance[rightStripClearance] == clear)
			{
				if (A == B.neighbors[leftStripClearance])
					return SerchFailurePoint(B, B.chokePoints[rightStripClearance], B.vertices[rightStripClearance]);
				else
					return SerchFailurePoint(B, B.vertices[rightStripClearance], B.chokePoints[rightStripClearance]);
			}
			else if (Vector2.SquareDistance(B.vertices[apexClearanceEdge], B.vertices[rightStripClearance]) == clear)
			{
				if (A == B.neighbors[leftStripClearance])
					return SerchFailurePoint(B, B.vertices[apexClearanceEdge], B.vertices[rightStripClearance]);
				else
					return SerchFailurePoint(B, B.vertices[rightStripClearance], B.vertices[apexClearanceEdge]);
			}

			if (A == B.neighbors[leftStripClearance])
				return SerchFailurePoint(B, B.vertices[apexClearanceEdge], B.vertices[leftStripClearance]);
			else
				return SerchFailurePoint(B, B.vertices[leftStripClearance], B.vertices[apexClearanceEdge]);
		}

		/// <summary>
		/// Breadth first search for failure point within distance to origin.
		/// <para>Note that diverting tangentials for <paramref name="chokeA"/> and <paramref name="chokeB"/> are rejected.</para>
		/// </summary>
		/// <param name="t">Triangle asserted to contain a failure point.</param>
		/// <param name="chokeA">A vertex on t with equal or lesser clearance than any other vertex on t.</param>
		/// <param name="chokeB">Any more diversing tangential to <paramref name="chokeA"/> located on a neighbourhood triangle of t.</param>
		/// <returns><c>NaN</c> if serach failed; a failure point vector.</returns>
		private Vector2 SerchFailurePoint(Triangle t, Vector2 chokeA, Vector2 chokeB)
		{
			var radiusBuffer = radius_ * RADIUS_K_EPSILON;
			// The midpoint of the choke segment is the reference point; both the search distance
			// and the scoring of candidates are measured from it.
			var midpoint = chokeA + (chokeB - chokeA) / 2;

			var sortedOpenQueue = SortedQueue;
			var nodeHash = IntHashSet;
			var constraint = PointFinder;

			var tempList = TriangleList;
			var tempSet = TriangleHashSet;
			
			sortedOpenQueue.Clear();
			nodeHash.Clear();
			nodeHash.Add(t.id);
			sortedOpenQueue.Add(0, t);

			var bestPoint = Vector2.NaN;
			var bestScore = float.PositiveInfinity;
			// maxSqrDistance is the squared diameter built from radiusBuffer, which is radius_ scaled by
			// the factor a second time. Boundary segments farther than this from the candidate
			// edge cannot constrain the agent.
			var maxSqrDistance = 4 * radiusBuffer * radiusBuffer;

			int solutions = 0;
			while (sortedOpenQueue.Count > 0)
			{
				// Triangles are popped in order of their squared distance to the midpoint. Once
				// the nearest one is farther than the best score, no better point remains.
				if (sortedOpenQueue.PeekKey() > bestScore)
					break;

				t = sortedOpenQueue.Pop();
				for (int j = 0; j < 3; j++)
				{
					var start = t.vertices[(j + 1) % 3].point;
					var end = t.vertices[(j + 2) % 3].point;

					float sqrDistance = (float)Geometry.Point.SquareDistanceToSegment(midpoint, start, end);
					if (sqrDistance < bestScore)
					{
						var neighbor = t.neighbors[j];
						if (neighbor != null && !nodeHash.Contains(neighbor.id))
						{
							sortedOpenQueue.Add(sqrDistance, neighbor);
							nodeHash.Add(neighbor.id);
						}

						if (t.walkable &&
							((neighbor == null || !neighbor.walkable) && closedSet.Contains(t.id * 3)) ||
							(closedSet.Contains(t.id * 3 + 1) || closedSet.Contains(t.id * 3 + 2)))
						{
							constraint.Setup(start, end, radiusBuffer, midpoint);
							constraint.AddLineConstraint(chokeA, chokeB);

							if (!constraint.HasSolution)
								continue;

							tempList.Clear();
							tempSet.Clear();

							tempSet.Add(t);
							for (int k = 0; k < 3; k++)
							{
								if (k != j)
								{
									neighbor = t.neighbors[k];
									if (neighbor == null || !neighbor.walkable)
									{
										if (!constraint.AddStadiumConstraint(
											t.vertices[(k + 1) % 3].point, t.vertices[(k + 2) % 3].point))
										{
											// A failed stadium constraint ends the neighbor scan;
											// HasSolution is then false and the candidate is
											// dropped below.
											break;
										}
									}
									else
									{
										tempList.Add(neighbor);
										tempSet.Add(neighbor);
									}
								}
							}

							while (tempList.count > 0)
							{
								// Exit if no more solution exist due to boundry constraints.
								if (!constraint.HasSolution)
									break;

								var u = tempList.Pop();
								for (int k = 0; k < 3; k++)
								{
									neighbor = u.neighbors[k];
									if (neighbor != null && tempSet.Contains(neighbor))
										continue;

									var start_ = u.vertices[(k + 1) % 3].point;
									var end_ = u.vertices[(k + 2) % 3].point;

									float distance =
										(float)Geometry.Segment.SegmentSquareDistance(start, end, start_, end_);
									if (distance > maxSqrDistance)
										continue;

									if (neighbor == null || !neighbor.walkable)
									{
										if (!constraint.AddStadiumConstraint(start_, end_))
										{
											break;
										}
									}
									else
									{
										tempList.Add(neighbor);
										tempSet.Add(neighbor);
									}
								}
							}

							if (constraint.HasSolution)
							{
								var Pr = constraint.Result;
								// The score is the distance from the midpoint plus the buffered
								// radius, squared so it is comparable with the squared queue keys.
								// For example, a distance of 1 and a buffer of 0.5 give 2.25.
								var error = Vector2.Distance(Pr, midpoint) + radiusBuffer;
								error *= error;

								if (error < bestScore)
								{
									bestScore = error;
									bestPoint = Pr;
								}
								solutions++;
							}

							// The search stops after three candidates have produced a solution and
							// returns the best of them.
							if (solutions > 2)
								return bestPoint;
						}
					}
				}
			}

			// NaN is returned when no candidate satisfied the constraints.
			return bestPoint;
		}

		#endregion

		#region Path Finding
		/// <summary>
		/// Implements an "open" version of the "Simple Optimal Funnel Algorithm" to finds the shortest path between
		/// two points in a channel, using the radius <see cref="radius_"/> of the agent.
		/// </summary>
		/// <param name="channel">The channel of triangles from start to goal.</param>
		/// <param name="G">Destination point of funnel.</param>
		private void RFunnelChannel(FastList<Triangle> channel, Vector2 G)
		{
			if (radius_ <= 0)
			{
				FunnelChannel(channel, start_, G);
				return;
			}

			// Add initial funnel points.
			var apex = channel[0];
			var apexEdge = apex.IndexOf(channel[1]);
			rFunnel.Initialize(start_, apex.vertices[(apexEdge + 2) % 3], apex.vertices[(apexEdge + 1) % 3], radius_);

			// Each interior triangle contributes the portal toward the next triangle. Vertex
			// (idx+2) is the left side and vertex (idx+1) is the right side.
			for (var j = 1; j < channel.count - 1; ++j)
			{
				var triangle = channel[j];
				var currIndex = triangle.IndexOf(channel[j + 1]);

				rFunnel.Add(
					triangle.vertices[(currIndex + 2) % 3],
					triangle.vertices[(currIndex + 1) % 3], G, 
					channel.Last);
			}

			rFunnel.Close(G);

			// Points are appended, because path_ was cleared in FindPath before the search.
			path_.points.Add(rFunnel.path.points);
			path_.length = rFunnel.path.length;
			path_.radius = radius_;

			return;
		}

		/// <summary>
		/// Finds the shortest path between two points in a triangulation using the funnel algorithm.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="S">Start point.</param>
		/// <param name="G">Goal point.</param>
		private void FunnelChannel(FastList<Triangle> channel, Vector2 S, Vector2 G)
		{
			// lastIndex is the index of the last triangle; 0 means start and goal share one triangle.
			var lastIndex = channel.count - 1;

			// If start & goal is in same Triangle; push start & goal points.
			if (lastIndex == 0)
			{
				path_.points.Add(new Path.Point(S, S, Path.Point.Type.Point));
				path_.points.Add(new Path.Point(G, G, Path.Point.Type.Point));

				path_.length = Vector2.Distance(S, G);
				path_.radius = 0f;
				return;
			}

			rFunnel.Clear();
			var funnel = rFunnel.deque;

			float length = 0;

			var apex = S;

			// Add initial funnel points to queue.
			var initTri = channel[0];
			var indexOfEdgePointInNextTriangle = initTri.IndexOf(channel[1]);

			// Same layout as RFunnel: the left chain at the left end, the right chain at the right
			// end, and the start as the apex.
			funnel.AddLeft(apex);
			funnel.AddLeft(initTri.vertices[(indexOfEdgePointInNextTriangle + 2) % 3].point);
			funnel.AddRight(initTri.vertices[(indexOfEdgePointInNextTriangle + 1) % 3].point);

			for (int j = 1; j < lastIndex; ++j)
			{
				var triangle = channel[j];
				var indexOfEdgePoint = triangle.IndexOf(channel[j + 1]);
				var P2 = triangle.vertices[(indexOfEdgePoint + 2) % 3].point;

				if (P2 != funnel.PeekLeft())
					while (true)
					{
						if (funnel.Count <= 1)
						{
							funnel.AddLeft(P2);
							break;
						}

						var P1 = funnel.PeekLeft();
						var P0 = funnel.PeekLeft(1);

						var isApex = P1 == apex;
						// At the apex the test is taken about P1; elsewhere it is about P0, so the
						// orientation of the determinant stays consistent.
						var det = isApex ?
							Vector2.Det(P2 - P1, P0 - P1) :
							Vector2.Det(P2 - P0, P1 - P0);

						if (det < 0)
						{
							funnel.AddLeft(P2);
							break;
						}

						if (isApex)
						{
							// When the funnel collapses past the apex, the apex becomes a fixed
							// path corner and the apex moves to the next point.
							path_.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
							apex = P0;
						}

						funnel.PopLeft();
					}
				else
				{
					P2 = triangle.vertices[(indexOfEdgePoint + 1) % 3].point;

					while (true)
					{
						if (funnel.Count <= 1)
						{
							funnel.AddRight(P2);
							break;
						}

						var P1 = funnel.PeekRight();
						var P0 = funnel.PeekRight(1);

						var isApex = P1 == apex;
						var det = isApex ?
							Vector2.Det(P2 - P1, P0 - P1) :
							Vector2.Det(P2 - P0, P1 - P0);

						if (det > 0)
						{
							funnel.AddRight(P2);
							break;
						}

						if (isApex)
						{
							path_.points.Add(new Path.Point(apex, apex, Path.Point.Type.Point));
							apex = P0;
						}

						funnel.PopRight();
					}
				}
			}

			// Close path.
			// Reassures that the Last points of the funnel are set to the destination
			// compared to the previous transversal.
			vectorList.Clear();

			#region Last Portal

			var peekIdx = 0;
			var peek = funnel.PeekLeft();
			// The left chain is scanned for the first segment the goal lies left of; the points
			// from there back to the apex become the final corners.
			while (peek != apex)
			{
				var currPeek = funnel.PeekLeft(peekIdx + 1);

				// Zero is too fail if the goal is parallel to the apex and center of the two arcs.
				if (Vector2.Det(G - currPeek, peek - currPeek) < 0)
				{
					var currPeek_ = peek;
					while (currPeek_ != apex)
					{
						vectorList.Add(currPeek_);

						currPeek_ = funnel.PeekLeft(++peekIdx);
					}

					vectorList.Add(apex);
					// Points were collected from the funnel end toward the apex, so they are
					// reversed into travel order.
					vectorList.Reverse();
					break;
				}

				peek = funnel.PeekLeft(++peekIdx);
			}
			#endregion

			#region Slim To None Caseness
			// Cases where the first left portals isnt left of the first right portal
			// indication that the true answer is to the right not left.
			// Should respect order.
			if (vectorList.count == 0)
			{
				// If no left corner applies, the right chain is checked the same way, so the route
				// may bend right instead.
				peek = funnel.PeekRight();
				peekIdx = 0;
				while (peek != apex)
				{
					var currPeek = funnel.PeekRight(peekIdx + 1);

					if (Vector2.Det(G - currPeek, peek - currPeek) > 0)
					{
						var currPeek_ = peek;
						while (currPeek_ != apex)
						{
							vectorList.Add(currPeek_);

							currPeek_ = funnel.PeekRight(++peekIdx);
						}

						vectorList.Add(apex);
						vectorList.Reverse();
						break;
					}

					peek = funnel.PeekRight(++peekIdx);
				}
			}
			#endregion

			#region Push results

			// Push results.
			for (int j = 0; j < vectorList.count; j++)
				path_.points.Add(new Path.Point(vectorList[j], vectorList[j], Path.Point.Type.Point));

			// If no corner was emitted at all, the route starts from S directly.
			if (path_.points.count == 0)
				path_.points.Add(new Path.Point(S, S, Path.Point.Type.Point));
			path_.points.Add(new Path.Point(G, G, Path.Point.Type.Point));

			// The length is the sum of the straight segments between consecutive corners, since
			// this funnel has no radius.
			for (int j = 1; j < path_.points.count; j++)
				length += Vector2.Distance(path_.points[j - 1].point, path_.points[j].point);

			path_.Length = length;
			return;
			#endregion
		}

		#endregion
	}
}
