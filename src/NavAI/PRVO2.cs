/*
 * Computes each frame's steering for one navigation agent. GetNewVelocity takes a desired velocity
 * from external input or the agent's path, and can bend it around stationary agents in
 * BugBehaviour. GetORCALines then adds half-plane constraints from nearby obstacles and agents,
 * and the OrcaSolver picks the final velocity; the facing direction comes from a ring buffer of
 * recent positions. Agents that stay slow draw tickets from a shared static counter, and Update
 * spreads the smallest ticket through nearby agents via a shared static queue, which decides who
 * yields in GetORCALines. Those chain fields are zeroed at the end of LateUpdate, so
 * GetNewVelocity sees a chain only when it runs after Update and before LateUpdate.
 */
namespace NavAI
{
	using System;
	using UnityEngine;

	/// <summary>
	/// One instance belongs to one agent and is bound by Awake. The only state shared across
	/// instances is the two static fields. GetORCALines and both propagation methods cast
	/// neighbours' steering to PRVO2 and read or write their chain fields, so every neighbour's
	/// steering must be a PRVO2 or the cast throws.
	/// </summary>
	internal class PRVO2 : ISteeringBehaviour
	{
		/// <summary>
		/// Shared ticket source for every instance. Interlocked.Increment makes each ticket
		/// distinct and larger than the last, and a smaller ticket wins when chains meet in Update.
		/// The counter starts at 1, so the first ticket handed out is 2 and 0 stays free to mean no
		/// ticket.
		/// </summary>
		private static long crowdPriorityCounter = 1;
		
		/// <summary>
		/// One list serves every agent as a breadth-first work queue with a starting capacity of
		/// 128. It is cleared before each propagation and carries nothing from one propagation to
		/// the next.
		/// </summary>
		private static Collections.FastList<Agent> crowdPriorityPropagationQueue = new Collections.FastList<Agent>(128);

		/// <summary>
		/// Set by Awake; every other member dereferences it, so Awake must run first.
		/// </summary>
		private Agent agent;

		/// <summary>
		/// Receives a fresh Initialize call at each GetNewVelocity, is filled with lines by
		/// GetORCALines, and is then solved.
		/// </summary>
		private OrcaSolver orcaSolver = new OrcaSolver();

		/// <summary>
		/// This agent's own ticket, or 0 when it holds none. LateUpdate sets it after a long enough
		/// spell at low speed and clears it after a long spell at high speed; Reset also clears it.
		/// </summary>
		private long crowdPriority_self;
		/// <summary>
		/// Smallest ticket that reached this agent this frame, either its own or one from a
		/// neighbour's flood. 0 means no chain, and LateUpdate zeroes it at the end of every frame.
		/// </summary>
		private long crowdPriority_chained;
		/// <summary>
		/// Sum of squared hop distances from the chain's initiator, 0 at the initiator itself. In
		/// GetORCALines, the agent with the larger value on the same chain yields to the one nearer
		/// the initiator.
		/// </summary>
		private float crowdPriority_chainedValue;

		/// <summary>
		/// Seconds spent in the low-speed band, clamped to the range from 0 to rvoLowSpeedTimer; it
		/// decays while highSpeedTimer grows.
		/// </summary>
		private float lowSpeedTimer;
		/// <summary>
		/// Seconds spent in the high-speed band, clamped to the range from 0 to rvoHighSpeedTimer;
		/// it decays while lowSpeedTimer grows.
		/// </summary>
		private float highSpeedTimer;

		/// <summary>
		/// Stationary agent currently being circled by BugBehaviour, or null.
		/// </summary>
		private Agent bugPrevAvoided;
		/// <summary>
		/// Side used to circle blockers: -1 is right hand, +1 is left hand, 0 means no side is
		/// held.
		/// </summary>
		private int bugDirection;
		/// <summary>
		/// Counts down from rvoSurroundBehaviorDuration once circling is no longer needed; the side
		/// is dropped only when it reaches zero.
		/// </summary>
		private float bugTimer;

		/// <summary>
		/// Ring buffer of positions, one pushed per LateUpdate, sized by agentAngularStability.
		/// </summary>
		private Vector2[] previousPositions;
		/// <summary>
		/// Index of the newest sample.
		/// </summary>
		private int previousPositionsHead;
		/// <summary>
		/// Index of the oldest sample; it advances only when head catches up to it.
		/// </summary>
		private int previousPositionsTail;

		/// <summary>
		/// True when the last direction came from displacement. It scales the distance threshold by
		/// 0.8 when true and 1.25 when false, so facing does not flicker at the threshold.
		/// </summary>
		private bool facingVel = true;

		public PRVO2() { }
		
		public void Awake(Agent agent) => this.agent = agent;

		public void OnEnable()
		{
			// Reallocate only when the configured size changes, so re-enabling the agent does not
			// create garbage. An agent outside every zone has no size to take.
			if (this.agent.zone != null && (this.previousPositions == null || this.previousPositions.Length != this.agent.zone.settings.agentAngularStability))
			{
				this.previousPositions = new Vector2[this.agent.zone.settings.agentAngularStability];
			}

			// Reset seeds two slots with the current position. GetNewVelocity and LateUpdate read
			// previousPositions.Length, so the buffer must already exist when they run.
			this.Reset();
		}

		/// <summary>
		/// Returns the behaviour to a neutral state: no blocker, no side, empty timers and no
		/// ticket. The chain fields are left alone because LateUpdate zeroes them every frame.
		/// </summary>
		public void Reset()
		{
			this.bugPrevAvoided = null;
			this.bugDirection = 0;
			this.bugTimer = 0;

			this.lowSpeedTimer = 0;
			this.highSpeedTimer = 0;
			
			this.crowdPriority_self = 0;

			// A buffer with fewer than two slots is never used for facing, so head and tail are
			// left as they are.
			if (this.previousPositions != null && this.previousPositions.Length > 1)
			{
				// Tail 0 and head 1 hold the same point, so the first displacement read is zero.
				this.previousPositions[0] = this.agent.position;
				this.previousPositionsTail = 0;
				this.previousPositions[1] = this.agent.position;
				this.previousPositionsHead = 1;
			}

			this.facingVel = true;
		}

		public void Update()
		{
			// When unstuck priority is disabled, no flood starts; tickets may still be taken in
			// LateUpdate.
			if (this.agent.zone.settings.rvoUnstuckPriority)
			{
				if (this.crowdPriority_self > 0)
				{	// Start of new chain
					// A held ticket starts a flood unless a smaller ticket already reached this
					// agent this frame. Example: tickets 5 and 9. If 5 floods first and reaches 9,
					// chained is 5 and 9 does not restart. If 9 floods first, then 5 < 9 and 5
					// floods anew, overwriting 9's chain where the flood reaches.
					if (this.crowdPriority_chained == 0 || this.crowdPriority_self < this.crowdPriority_chained)
					{	// New ID is smaller, reset queue, process priority and
						// continue with new smaller ID
						PRVO2.crowdPriorityPropagationQueue.Clear();
						// The initiator's own value is 0, so every neighbour it reaches gets a
						// larger value than it has.
						this.crowdPriority_chained = this.crowdPriority_self;
						this.crowdPriority_chainedValue = 0.0f;
						this.PropagatePriority(PRVO2.crowdPriorityPropagationQueue);
					}
				}
			}
		}

		public void LateUpdate()
		{
			// A default state, Idle, hold position or a completed path all count as not
			// travelling. Timers and the ticket are cleared, so a stop always ends any stuck
			// state.
			if (this.agent.state == Agent.State.Idle ||
				this.agent.state == default(Agent.State) ||
				this.agent.holdPosition ||
				this.agent.path.Complete)
			{
				this.Reset();
			}
			else
			{
				// All timers advance by the zone's fixed step, not by wall-clock time.
				float ts = this.agent.zone.TimeStep;

				// Low band. Example: movementSpeed 4 and rvoLowSpeed 0.25 give a threshold of 1.
				// Speeds between this band and the high band change neither timer.
				if (this.agent.currentSpeed <= this.agent.zone.settings.rvoLowSpeed * this.agent.movementSpeed)
				{
					// Clamping lets the equality test below fire. Example: limit 1.0 and ts 0.3
					// give 0.3, 0.6, 0.9, then 1.0, which fires on the fourth frame and restarts
					// the count at 0.
					this.lowSpeedTimer = Math.Min(this.agent.zone.settings.rvoLowSpeedTimer, this.lowSpeedTimer + ts);
					this.highSpeedTimer = Math.Max(0, this.highSpeedTimer - ts);

					if (this.lowSpeedTimer == this.agent.zone.settings.rvoLowSpeedTimer)
					{
						this.lowSpeedTimer = 0;

						// Set self priority if not chained already
						if (this.agent.zone.settings.rvoUnstuckPriority)
						{
							// chainedValue is still this frame's value here, because it is zeroed
							// only further down. The agent takes a fresh ticket when it has none,
							// or when it holds one but no one else's chain carried it (value 0).
							// An agent carried by another chain keeps its current ticket.
							if (this.crowdPriority_self == 0 || this.crowdPriority_chainedValue == 0)
							{
								// Only an agent with a ready path that is not on its last segment
								// takes a ticket; one nearing its final point does not.
								if (this.agent.path.IsReady && !this.agent.path.AtLastSegment)
								{
									// Returns the incremented value, so two agents stuck on the
									// same frame still get different tickets.
									this.crowdPriority_self = System.Threading.Interlocked.Increment(
										ref crowdPriorityCounter);
									this.highSpeedTimer = 0;
								}
							}
						}

						// A spell at low speed while circling flips the side, so the agent tries
						// the other way around the blocker.
						if (this.bugDirection != 0)
						{
							// Only flips an existing side; 0 stays 0.
							this.bugDirection = -this.bugDirection;
						}
					}
				}
				else if (this.agent.currentSpeed >= this.agent.zone.settings.rvoHighSpeed * this.agent.movementSpeed)
				{
					// High band: the low timer decays while the high timer fills up to
					// rvoHighSpeedTimer.
					this.lowSpeedTimer = Math.Max(0, this.lowSpeedTimer - ts);
					this.highSpeedTimer = Math.Min(this.agent.zone.settings.rvoHighSpeedTimer, this.highSpeedTimer + ts);

					// Reset self priority
					if (this.crowdPriority_self > 0 && this.highSpeedTimer == this.agent.zone.settings.rvoHighSpeedTimer)
					{
						// The ticket is given up only after a full high-speed spell, not on one
						// fast frame.
						this.crowdPriority_self = 0;
						this.highSpeedTimer = 0;
					}
				}
			}

			// Reset chain for next frame
			this.crowdPriority_chained = 0;
			// Done after the timer logic, which reads this frame's chain value.
			this.crowdPriority_chainedValue = 0;

			// Advances the ring buffer. Example with length 3: after Reset tail is 0 and head is
			// 1; the next push sets head to 2; the push after that wraps head to 0, which equals
			// tail, so tail moves to 1 and the oldest sample is dropped.
			if (this.previousPositions.Length > 1)
			{
				this.previousPositionsHead = (this.previousPositionsHead + 1) % this.previousPositions.Length;

				// When head reaches tail the buffer is full, and the oldest slot is given up
				// before it is overwritten.
				if (this.previousPositionsHead == this.previousPositionsTail)
				{
					this.previousPositionsTail = (this.previousPositionsTail + 1) % this.previousPositions.Length;
				}

				// The position is written after the indices move, so head always points at the
				// newest sample.
				this.previousPositions[this.previousPositionsHead] = this.agent.position;
			}
		}

		public void GetNewVelocity(out Vector2 velocity, out Vector2 direction)
		{
			// External velocity replaces everything: no path, no circling and no ORCA.
			if (!this.agent.externalVelocity.IsZero)
			{	// External control
				velocity = (this.agent.externalVelocity);
				direction = (this.agent.externalDirection);
				return;
			}

			// External implemented control behaviour
			Vector2 desiredVelocity;
			// A holding or speedless agent wants zero velocity but still goes through ORCA, so
			// constraints can push it aside.
			if (this.agent.holdPosition || this.agent.movementSpeed <= 0.0f)
			{
				desiredVelocity = Vector2.Zero;
			}
			else if (!this.agent.externalDesiredVelocity.IsZero)
			{
				desiredVelocity = this.agent.externalDesiredVelocity;
			}
			else
			{
				// Circling applies only to path-driven velocity, never to an external desired
				// velocity.
				desiredVelocity = this.agent.path.GetDesiredVelocity(this.agent);

				if (this.agent.zone.settings.rvoSurroundBehavior)
				{
					this.BugBehaviour(ref desiredVelocity);
				}
			}
			

			// Optimal reciprocal collision avoidance
			this.orcaSolver.Initialize(desiredVelocity,
				this.agent.movementSpeed > 0.0f
					? this.agent.movementSpeed
					: this.agent.zone.ZoneSettings.agentMaxSpeed * 0.5f,
				false);
			// Initialize receives the desired velocity and a speed cap, which is movementSpeed or
			// half of agentMaxSpeed when movementSpeed is zero or less; lines must be added after
			// it and before ComputeResult.
			this.GetORCALines(desiredVelocity);
			velocity = this.orcaSolver.ComputeResult();

			// Sample count for the facing window. While tail is 0 it is head - 1: after Reset that
			// is 0, and after two more pushes head is 3, giving 2. Once tail has moved, the full
			// buffer length is used.
			int usedSamples = this.previousPositionsTail == 0
				? this.previousPositionsHead - this.previousPositionsTail - 1
				: this.previousPositions.Length;

			// Held orientation, or a rotation speed of zero, keeps the current facing whatever the
			// velocity.
			if (this.agent.holdOrientation || this.agent.rotationSpeed == 0.0f)
			{
				direction = this.agent.orientation;
			}
			else
			{
				// With at least two samples, the agent faces its actual displacement over the
				// window rather than the solver output, which smooths out jitter.
				if (this.previousPositions.Length > 1 && usedSamples > 1)
				{
					// Newest minus oldest position is the net movement over the window.
					Vector2 displacement = this.previousPositions[this.previousPositionsHead] -
										this.previousPositions[this.previousPositionsTail];
					float sqMagnitude = displacement.SquareMagnitude;
					// Distance the agent would cover at low speed over the window, with
					// hysteresis. Example: rvoLowSpeed 0.25, speed 4, 5 samples and step 0.02 give
					// 0.1; times 0.8 when already facing movement gives 0.08, which is squared on
					// the next line.
					float sqrMinDistance = this.agent.zone.settings.rvoLowSpeed * this.agent.movementSpeed * usedSamples * this.agent.zone.TimeStep * (this.facingVel ? 0.8f : 1.25f);
					sqrMinDistance *= sqrMinDistance;

					float zeroSpeed = this.agent.zone.settings.rvoZeroSpeed * this.agent.movementSpeed;

					// The positive check keeps the division off zero when the threshold itself is
					// zero.
					if (sqMagnitude >= sqrMinDistance && sqMagnitude > 0.0f)
					{
						direction = displacement / Math.Sqrt(sqMagnitude);
						this.facingVel = true;
					}
					else
					{
						// Too little movement: face the next path point if the solver velocity is
						// near zero; otherwise keep the current orientation.
						if (this.agent.path.IsReady && this.agent.path.NextPoint.point != this.agent.position && velocity.SquareMagnitude <= zeroSpeed * zeroSpeed)
						{
							direction = (this.agent.path.NextPoint.point - this.agent.position).Normalized;
							this.facingVel = false;
						}
						else
						{
							direction = this.agent.orientation;
							this.facingVel = false;
						}
					}
				}
				else
				{
					// Fallback when the window holds fewer than two samples: face the solver
					// velocity if it exceeds the zero-speed threshold.
					float sqMagnitude = velocity.SquareMagnitude;
					float zeroSpeed = this.agent.zone.settings.rvoZeroSpeed * this.agent.movementSpeed;

					if (sqMagnitude > zeroSpeed * zeroSpeed)
					{
						direction = velocity / Math.Sqrt(sqMagnitude);
					}
					else
					{
						// Without a ready path point distinct from the position, the agent keeps
						// its orientation, so the division inside Normalized has a nonzero vector.
						if (this.agent.path.IsReady && this.agent.path.NextPoint.point != this.agent.position && sqMagnitude <= zeroSpeed * zeroSpeed)
						{
							direction = (this.agent.path.NextPoint.point - this.agent.position).Normalized;
						}
						else
						{
							direction = this.agent.orientation;
						}
					}
				}
			}
		}

		/// <summary>
		/// Steers around stationary agents by heading for tangent points on circles widened by this
		/// agent's radius. One side and the last blocker are kept across frames. desiredVelocity is
		/// replaced only while the detour still disagrees with the desired heading; otherwise a
		/// countdown releases the side.
		/// </summary>
		private void BugBehaviour(ref Vector2 desiredVelocity)
		{
			// A zero desired velocity leaves every field, including the held side and timer,
			// untouched.
			if (desiredVelocity == Vector2.Zero)
			{	// Idle
				return;
			}

			if (this.agent.collisionRadius <= 0.0f)
			{
				return;
			}

			Path path = this.agent.path;
			Vector2 position = this.agent.position;
			float radius = this.agent.collisionRadius;
			float speed = this.agent.movementSpeed;

			// Goal is the last path point, or the agent's own position when there is no usable
			// path.
			Vector2 goal = (path.IsReady && path.points.count > 0)
						? path.LastPoint
						: position;

			Vector2 goalVector = goal - position;

			// With a dynamic target, both bodies' radii are added so the stop happens at contact
			// distance plus stopDistance.
			float stopDist = !path.IsReady
							? 0.0f // idle
							: path.HasDynamicGoal
							? path.stopDistance + path.dynamicTarget.collisionRadius + radius
							: path.stopDistance;

			float dist = goalVector.Magnitude;
			// Shortens the goal vector by the stop distance. Example: dist 10 and stopDist 2 give
			// a scale of 0.8, a length of 8.
			if (stopDist > 0.0f && dist > stopDist)
			{
				goalVector = goalVector * ((dist - stopDist) / dist);
			}

			if (this.bugPrevAvoided != null)
			{
				// && binds tighter than ||, so a blocker with no collider is released on its own.
				// Otherwise it is released once it has a non-default state, is not holding, has
				// positive speed, and is either moving faster than the zero-speed threshold or
				// Idle.
				if (this.bugPrevAvoided.state != default(Agent.State) &&
					!this.bugPrevAvoided.holdPosition &&
					this.bugPrevAvoided.movementSpeed > 0 &&
					(this.bugPrevAvoided.currentSpeed > this.bugPrevAvoided.movementSpeed *
								this.agent.zone.settings.rvoZeroSpeed ||
					this.bugPrevAvoided.state == Agent.State.Idle) ||
					this.bugPrevAvoided.collisionRadius <= 0.0f)
				{	// No longer a stationary blocker
					this.bugPrevAvoided = null;
				}
			}

			Vector2 newVelocity;

			// With no held side, the base vector is a displacement that also serves as the probe
			// segment below. On even path indices it is the vector to the next point, or the
			// shortened goal vector on the last segment; on odd indices it is one step of desired
			// velocity.
			if (this.bugDirection == 0 || this.bugPrevAvoided == null)
			{   // Not enforcing circumvention
				if (path.at % 2 == 0)
				{
					newVelocity = path.AtLastSegment
								? goalVector
								: path.NextPoint.point - position; // Avg velocity to pathPoint
				}
				else
				{
					newVelocity = desiredVelocity * this.agent.zone.TimeStep;
				}
			}
			else if (this.bugDirection < 0)
			{	// Right hand
				// Circle around the blocker widened by this agent's radius; its edge is where the
				// two would touch.
				float inflatedRadius = this.bugPrevAvoided.collisionRadius + radius;
				float inflatedSqrRadius = inflatedRadius * inflatedRadius;

				Vector2 vector = position - this.bugPrevAvoided.position;
				float sqrDistance = vector.SquareMagnitude;

				if (sqrDistance <= inflatedSqrRadius)
				{	// We've hit our target
					// Already touching: slide along the perpendicular at full speed, keeping the
					// blocker on the held side.
					newVelocity = vector.Perpendicular * speed / Math.Sqrt(sqrDistance);
				}
				else
				{
					// tangentPoint lies on the circle of radius inflatedRadius around the
					// blocker, and tangentPoint - position has length tangentLength, so dividing by
					// tangentLength and multiplying by speed gives a velocity of magnitude speed.
					float invSqrDistance = inflatedRadius / sqrDistance;
					// Pythagoras gives the tangent length. Example: distance 5 and inflated radius
					// 3 give 4. The point is blocker + (3·v + 4·v⊥)·3/25, where |3·v + 4·v⊥| is
					// 25, so it lies 3 from the blocker centre, on the circle.
					float tangentLength = Math.Sqrt(sqrDistance - inflatedSqrRadius);
					Vector2 tangentPoint = new Vector2(
						this.bugPrevAvoided.position.x + (
							inflatedRadius * vector.x +
							tangentLength * vector.y) * invSqrDistance,

						this.bugPrevAvoided.position.y + (
							inflatedRadius * vector.y -
							tangentLength * vector.x) * invSqrDistance
					);
					newVelocity = (tangentPoint - position) * speed / tangentLength;
				}
			}
			else
			{	// Left hand
				// Mirror of the right-hand case: the tangentLength terms swap sign, which picks
				// the other tangent point.
				float inflatedRadius = this.bugPrevAvoided.collisionRadius + radius;
				float inflatedSqrRadius = inflatedRadius * inflatedRadius;

				Vector2 vector = position - this.bugPrevAvoided.position;
				float sqrDistance = vector.SquareMagnitude;

				if (sqrDistance <= inflatedSqrRadius)
				{	// We've hit our target
					// Opposite perpendicular, so the blocker stays on the left.
					newVelocity = -vector.Perpendicular * speed / Math.Sqrt(sqrDistance);
				}
				else
				{
					float invSqrDistance = inflatedRadius / sqrDistance;
					float tangentLength = Math.Sqrt(sqrDistance - inflatedSqrRadius);
					Vector2 tangentPoint = new Vector2(
						this.bugPrevAvoided.position.x + (
							inflatedRadius * vector.x -
							tangentLength * vector.y) * invSqrDistance,

						this.bugPrevAvoided.position.y + (
							inflatedRadius * vector.y +
							tangentLength * vector.x) * invSqrDistance
					);
					newVelocity = (tangentPoint - position) * speed / tangentLength;
				}
			}

			// Bitmask of neighbour indices already circled in this call, so the restarts below do
			// not pick the same agent twice. C# masks the shift count to five bits, so index 32
			// shares bit 0 with index 0.
			int surroundings = 0;

			// Setting i to -1 further down restarts the scan, so every neighbour is checked again
			// against the newly bent velocity.
			for (int i = 0; i < this.agent.nearbyAgents.count; ++i)
			{
				Agent nearbyAgent = this.agent.nearbyAgents[i].Value;

				if (nearbyAgent == this.agent)
				{
					continue;
				}

				if (nearbyAgent == this.bugPrevAvoided)
				{
					continue;
				}

				if (nearbyAgent.collisionRadius <= 0.0f)
				{
					continue;
				}

				if ((surroundings & (1 << i)) != 0)
				{
					continue;
				}

				// Same moving test as for the remembered blocker; only agents that count as
				// stationary are circled.
				if (nearbyAgent.state != default(Agent.State) &&
					!nearbyAgent.holdPosition &&
					nearbyAgent.movementSpeed > 0 &&
					(nearbyAgent.currentSpeed > nearbyAgent.movementSpeed *
						this.agent.zone.settings.rvoZeroSpeed ||
					nearbyAgent.state == Agent.State.Idle))
				{
					continue;
				}

				// While circling, a second stationary agent near the blocker matters only if it
				// closes the gap past the blocker toward the goal.
				if (this.bugPrevAvoided != null)
				{
					Vector2 bpa = this.bugPrevAvoided.position;
					Vector2 nb = nearbyAgent.position;
					// The early exit below lets through pairs whose surfaces are closer than this
					// agent's diameter. Example: radii 1 and 1 and own radius 0.5 give a limit of
					// 3, so pairs up to 3 apart go on to the gap test.
					float distanceSq = Vector2.SquareDistance(bpa, nb);

					// Early distance exit
					if (distanceSq > Math.Square(
							nearbyAgent.collisionRadius + 2.0f * radius + this.bugPrevAvoided.collisionRadius))
					{
						continue;
					}

					float distance = Math.Sqrt(distanceSq);
					// Unit vector perpendicular to the blocker-to-neighbour line, pointing to the
					// held side.
					Vector2 newVelN = (nb - bpa).Perpendicular * this.bugDirection / distance;

					// Point to stop and circumvent
					Vector2 pointA = goal + newVelN * stopDist;
					// pointA is the goal offset by stopDist along that side. The gap test below
					// runs only when pointA lies ahead of the neighbour and on the held side.
					Vector2 vec = pointA - nb;

					if (Vector2.Dot(vec, newVelN) > 0.0f &&
						Vector2.Det(vec, newVelN) * this.bugDirection > 0.0f)
					{
						float radA = this.bugPrevAvoided.collisionRadius + radius;
						radA *= radA;
						float radN = nearbyAgent.collisionRadius + radius;
						radN *= radN;
						// Circle-circle intersection of the two widened circles: k is the distance
						// from the blocker centre to the common chord, and h is the squared half
						// chord. Example: both widened to 1.5 and 2.5 apart give k = 6.25 / 5 =
						// 1.25 and h = 2.25 - 1.5625 = 0.6875.
						float k = (radA - radN + distanceSq) / (2.0f * distance);
						float h = radA - k * k;

						Vector2 pointB = pointA + newVelN * (dist - stopDist);
						
						// Squared distance from the route segment to the blocker-neighbour
						// segment; at least h means the route passes outside the overlap.
						double distBA = Geometry.Segment.SegmentSquareDistance(
							pointB, pointA, bpa, nb);

						if (distBA >= h)
						{	// The straight line passes clear of the gap
							continue;
						}
					}
				}

				// Circle around the neighbour widened by this agent's radius.
				float surroundRadius = nearbyAgent.collisionRadius + radius;
				float surroundSqrRadius = surroundRadius * surroundRadius;

				Vector2 toCenter = position - nearbyAgent.position;
				float surroundSqrDistance = toCenter.SquareMagnitude;

				// Inside the widened circle: circling this neighbour takes priority over the probe
				// test.
				if (surroundSqrDistance <= surroundSqrRadius)
				{	// We are inside the surrounding radius
					// And will prioritize circumvention of the agent
					if (surroundSqrDistance == 0.0f)
					{	// Just hit a totally stationary object
						// Ignore the collision and wait it out
						continue;
					}

					// Check if both are heading towards each other
					if (Vector2.Dot(newVelocity, toCenter) >= 0.0f)
					{
						// A velocity pointing away from the neighbour's centre needs no detour.
						continue;
					}
					
					// Choose a direction to turn
					if (this.bugDirection == 0)
					{
						// The sign of the cross product chooses the side that needs the smaller
						// turn. The choice is kept, so later blockers are circled the same way.
						this.bugDirection = (Vector2.Det(newVelocity, toCenter) > 0.0f ? -1 : 1);
					}

					if (this.bugDirection < 0)
					{   // Go right around the object
						// Tangential velocity at full speed, normalized by the distance to the
						// centre.
						newVelocity = toCenter.Perpendicular * speed / Math.Sqrt(surroundSqrDistance);
					}
					else
					{
						newVelocity = -toCenter.Perpendicular * speed / Math.Sqrt(surroundSqrDistance);
					}

					// The neighbour becomes the remembered blocker, its bit is set, and the scan
					// restarts.
					this.bugPrevAvoided = nearbyAgent;
					surroundings |= (1 << i);

					i = -1;
				}
				else if (Geometry.Point.SquareDistanceToSegment(
					nearbyAgent.position, position, position + newVelocity) < surroundSqrRadius)
				{	// This agent will block our path
					// Outside the circle but within reach of the probe segment: steer to the
					// tangent point on the held side, using the same tangent construction as
					// above.
					if (this.bugDirection == 0)
					{
						this.bugDirection = (Vector2.Det(newVelocity, toCenter) > 0.0f ? -1 : 1);
					}

					if (this.bugDirection < 0)
					{   // Right
						// Same tangent construction as for the remembered blocker, around this
						// neighbour.
						float invSqrDistance = surroundRadius / surroundSqrDistance;
						float tangentLength = Math.Sqrt(surroundSqrDistance - surroundSqrRadius);

						Vector2 tangentPoint = new Vector2(
							nearbyAgent.position.x + (
								surroundRadius * toCenter.x +
								tangentLength * toCenter.y) * invSqrDistance,

							nearbyAgent.position.y + (
								surroundRadius * toCenter.y -
								tangentLength * toCenter.x) * invSqrDistance
							);

						// Scaled so the detour has length speed.
						newVelocity = (tangentPoint - position) * speed / tangentLength;
					}
					else
					{   // Left
						float invSqrDistance = surroundRadius / surroundSqrDistance;
						float tangentLength = Math.Sqrt(surroundSqrDistance - surroundSqrRadius);

						Vector2 tangentPoint = new Vector2(
							nearbyAgent.position.x + (
								 surroundRadius * toCenter.x -
								 tangentLength * toCenter.y) * invSqrDistance,

							nearbyAgent.position.y + (
								 surroundRadius * toCenter.y +
								 tangentLength * toCenter.x) * invSqrDistance
							);
						
						newVelocity = (tangentPoint - position) * speed / tangentLength;
					}

					// The scan restarts because the new velocity may now hit an agent that was
					// already checked.
					this.bugPrevAvoided = nearbyAgent;
					surroundings |= (1 << i);

					i = -1;
				}
			}

			// Check if there are no agents enforcing circumvention
			// or if we're headed anywhere closer to the desired velocity than currently
			// If so, then release circumvention.
			if ((surroundings == 0 && (this.bugPrevAvoided == null)) ||
				Vector2.Dot(newVelocity, desiredVelocity) > 0.0f &&
				this.bugDirection * Vector2.Det(desiredVelocity, newVelocity) >= 0.0f)
			{
				// Release when nothing was circled and no blocker is held, or when the detour is
				// within 90 degrees of the desired velocity and on the held side of it (&& binds
				// tighter than ||). The side survives until the timer reaches zero, so a blocker
				// that returns soon is circled the same way.
				this.bugPrevAvoided = null;
				this.bugTimer -= this.agent.zone.TimeStep;
				
				// Reset timer and direction
				if (this.bugTimer <= 0)
				{
					// The timer is clamped at 0, so the next release starts from an empty count.
					this.bugTimer = 0;
					this.bugDirection = 0;
				}
			}
			else
			{
				// Still detouring: the countdown is refilled and the detour replaces the desired
				// velocity passed in.
				this.bugTimer = this.agent.zone.settings.rvoSurroundBehaviorDuration;
				desiredVelocity = newVelocity;
			}
		}

		private void GetORCALines(Vector2 desiredVelocity)
		{
			// Without a collider no lines are added, and the solver works only with the desired
			// velocity.
			if (this.agent.collisionRadius <= 0.0f)
			{	// Agents without collider doesn't do RVO
				return;
			}

			Path path = this.agent.path;
			Vector2 position = this.agent.position;
			Vector2 velocity = this.agent.velocity;
			float radius = this.agent.collisionRadius;
			float radiusSqr = radius * radius;
			float movementSpeed = this.agent.movementSpeed;
			float currentSpeed = this.agent.currentSpeed;

			// Same goal rule as BugBehaviour: the last path point, or the own position when there
			// is no path.
			Vector2 goal = (path.IsReady && path.points.count > 0)
						? path.LastPoint
						: position;

			float timeStep = this.agent.zone.TimeStep; // dt
			
			// Time to reach the goal at current speed, or the configured horizon when stopped.
			// Example: goal 6 away at speed 3 gives 2 seconds.
			float timeHorizon = currentSpeed == 0	? this.agent.zone.settings.rvoTimeHorizon
													: Vector2.Distance(position, goal) / currentSpeed;
			
			// While avoiding, the smaller of the goal time and the configured horizon, but never
			// under two steps. Example: step 0.02 and horizon 1.5 give 1.5 for a goal time of 2,
			// and 0.04 for a goal time of 0.01.
			float heuristicTimeHorizon = this.agent.IsAvoidingCollisions
				? Math.Max(2.0f * timeStep, timeHorizon < this.agent.zone.settings.rvoTimeHorizon
					? timeHorizon : this.agent.zone.settings.rvoTimeHorizon)
				: 2.0f * timeStep;
			
			float invTimeHorizon = 1.0f / heuristicTimeHorizon; // TimeHorizon
			// Obstacles, and agents that are already in collision, use a fixed horizon of two
			// steps.
			float timeHorizonObst = 2.0f * timeStep;
			// Despite its name, this is 1 / (2·timeStep); a step of 0.02 gives 25.
			float invTimeStep = 1.0f / timeHorizonObst; // TimeHorizonObst

			// Reach of one step of travel plus the radius. Example: radius 0.5, speed 4 and step
			// 0.02 give 0.58, or 0.3364 squared; edges farther away add no line.
			float sqrObstacleReach = radius + movementSpeed * timeStep;
			sqrObstacleReach *= sqrObstacleReach;

			for (int j = 0; j < this.agent.nearbyObstacles.count; ++j)
			{
				IObstacle currObstacle = this.agent.nearbyObstacles[j];
				System.Type obstacleType = currObstacle.GetType();

				// The types are matched exactly with GetType, so a subclass of these obstacle
				// types matches no branch and adds no lines.
				if (obstacleType == typeof(SegmentObstacle))
				{
					SegmentObstacle currSegmentObstacle = (SegmentObstacle)currObstacle;
					/* Create obstacle ORCA lines. */
					Vector2 pointA = currSegmentObstacle.A;
					Vector2 pointB = currSegmentObstacle.B;
					// Direction of the edge from A to B.
					Vector2 circumvention = pointB - pointA;
					float circumvSq = Vector2.Dot(circumvention, circumvention);
					// Parameter of the closest point on the edge's line. Example: A (0,0), B (4,0)
					// and position (1,1) give 0.25, which clamps to the point (1,0) at a
					// distDsquare of 1.
					float projection = Vector2.Dot(position - pointA, circumvention) / circumvSq;
					float distSq = Vector2.SquareDistance(position,
														  pointA + circumvention * Math.Clamp01(projection));

					if (distSq > sqrObstacleReach)
					{
						/* No interference */
						continue;
					}

					// Vertices relative to the agent; scaled by the inverse horizon below, they
					// become the cutoff points in velocity space.
					Vector2 toA = pointA - position; // A
					Vector2 toB = pointB - position; // B
					Vector2 cutoffA = toA * invTimeStep;
					Vector2 cutoffB = toB * invTimeStep;
					bool alreadyCovered = false;

					// Lines added earlier, from obstacles processed before this one, may already
					// cover this edge. When both cutoff vertices lie at least radius·invTimeStep
					// on the blocked side of one line, the edge adds nothing.
					for (int ix = 0; ix < this.orcaSolver.lines.count; ++ix)
					{
						OrcaSolver.OrcaLine line = this.orcaSolver.lines[ix];
						Vector2 orcaLinePoint = line.point;
						Vector2 orcaLineDir = line.direction;

						if (Vector2.Det(cutoffA - orcaLinePoint, orcaLineDir) <= -radius * invTimeStep &&
							Vector2.Det(cutoffB - orcaLinePoint, orcaLineDir) <= -radius * invTimeStep)
						{
							alreadyCovered = true;
							break;
						}
					}

					if (alreadyCovered)
					{	// OrcaLine already covered
						continue;
					}

					/*
					 * Not yet covered. Check for collisions.
					 */
					bool isLeftLeg = false, isRightLeg = false;
					// Neighbouring segments are found by exact endpoint equality, so segments
					// whose shared vertex differs by rounding are treated as unconnected.
					bool oneNeighborFound = false;
					Vector2 leftNeighborVertexIfValid = Vector2.NaN, // LeftNeighborVertexIfValid
							rightNeighborVertexIfValid = Vector2.NaN; // RightNeighborVertexIfValid

					// Check own global leg convexity
					for (int i = 0; i < this.agent.nearbyObstacles.count; ++i)
					{
						// Scans the other segments for ones joined at A or B to decide whether
						// each end's leg is convex and where a neighbour's far vertex lies.
						if (i == j)
						{
							continue;
						}

						IObstacle otherSegmentObstacle = this.agent.nearbyObstacles[i];

						if (otherSegmentObstacle.GetType() != typeof(SegmentObstacle))
						{
							continue;
						}

						SegmentObstacle otherLine = (SegmentObstacle)otherSegmentObstacle;

						Vector2 otherA = otherLine.A, otherB = otherLine.B; // line1, line2

						// A segment ending at A is the left neighbour. Its far vertex is kept, and
						// the sign of the determinant marks A as convex.
						if (otherB == pointA)
						{	// Segment ending in A
							leftNeighborVertexIfValid = otherA; // LeftNeighborVertexIfValid
							
							// Check if the left leg is convex
							isLeftLeg = (Vector2.Det(pointB - otherA, pointA - otherA) <= 0.0f);

							// Stop once both neighbors are found
							if (oneNeighborFound)
							{
								// The loop breaks at the second shared endpoint found, of either
								// kind.
								break;
							}
							
							oneNeighborFound = true;
						}
						else if (otherA == pointB)
						{	// Segment starting in B
							rightNeighborVertexIfValid = otherB; // RightNeighborVertexIfValid
							
							// Check if the right leg is convex
							isRightLeg = (Vector2.Det(otherB - pointA, circumvention) <= 0.0f);
							
							// Stop once both neighbors are found
							if (oneNeighborFound)
							{
								break;
							}
							
							oneNeighborFound = true;
						}
					}

					// Squared distances to the vertices, reused by the contact tests and the leg
					// formulas.
					float sqrMagToA = toA.SquareMagnitude;
					float sqrMagToB = toB.SquareMagnitude;

					// Already overlapping: before A, beyond B, or within the edge band. Each case
					// adds one line pushing straight out and skips the cone work.
					if (projection < 0.0f)
					{
						/* Project on left vertex. */
						if (sqrMagToA <= radiusSqr)
						{
							/* Collision with left vertex. Ignore all. */
							if (isLeftLeg)
							{
								Vector2 dir = -toA / Math.Sqrt(sqrMagToA);
								// A line through A's cutoff, moved out by one radius per horizon
								// and perpendicular to the direction away from A. It is added only
								// when A is convex; otherwise the neighbouring segment covers it.
								this.orcaSolver.AddLine(cutoffA + dir * radius * invTimeStep, -dir.Perpendicular);
							}

							continue;
						}
					}
					else if (projection > 1.0f)
					{
						/* Project on right vertex */
						if (sqrMagToB <= radiusSqr)
						{
							/* Collision with right vertex. Ignore all. */
							if (isRightLeg)
							{
								Vector2 dir = -toB / Math.Sqrt(sqrMagToB);
								this.orcaSolver.AddLine(cutoffB + dir * radius * invTimeStep, -dir.Perpendicular);
							}

							continue;
						}
					}
					else if (distSq <= radiusSqr)
					{
						/* Project on obstacle points */
						Vector2 dir = circumvention / Math.Sqrt(circumvSq);
						// Overlapping the edge itself: the line runs along the edge, moved one
						// radius per horizon toward the agent.
						this.orcaSolver.AddLine(cutoffA + dir.Perpendicular * radius * invTimeStep, dir);
						continue;
					}

					/*
					 * Project on internal vertices. Default case.
					 * -------
					 * Ignoring cases already covered, or should be covered by the other
					 * segmentobstacle calling this method at a later time.
					 */
					Vector2 leftLegDirection, rightLegDirection;
					bool isobstVertex = false;
					// Distance from the agent to the closest point on the unclamped line through
					// the edge.
					float distFromObstVertex = Vector2.Distance(position, pointA + circumvention * projection);
					
					// Near a vertex, the edge collapses to that single point (pointB = pointA) and
					// both legs are tangents from the agent to a circle of the agent's radius
					// around it.
					if (projection < 0.0f && distFromObstVertex <= radiusSqr)
					{   // Provoking collision with obstacle edge or left vertex
						if (!isLeftLeg)
						{   // No need for collision, as the other segmentObstacle
							// currObstacle already adds this point
							continue;
						}
						/* Project on left vertex. */
						float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
						// Rotates toA by the angle whose sine is radius/|toA| and normalizes.
						// Example: toA (5,0) and radius 3 give a leg length of 4, a left leg of
						// (20,15)/25 = (0.8,0.6) and a right leg of (0.8,-0.6).
						leftLegDirection = new Vector2(toA.x * legLength - toA.y * radius, toA.x * radius + toA.y * legLength) / sqrMagToA;
						rightLegDirection = new Vector2(toA.x * legLength + toA.y * radius, -toA.x * radius + toA.y * legLength) / sqrMagToA;

						// pointB is collapsed onto pointA, so the cutoffs recomputed below
						// describe one point.
						pointB = pointA;
						isobstVertex = true;
					}
					else if (projection > 1.0f && distFromObstVertex <= radiusSqr)
					{	// Provoking collision with obstacle edge or right vertex
						if (!isRightLeg)
						{   // No need for collision, as the other segmentObstacle
							// currObstacle already adds this point
							continue;
						}
						/* Project on right vertex. */
						float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
						leftLegDirection = new Vector2(toB.x * legLength - toB.y * radius, toB.x * radius + toB.y * legLength) / sqrMagToB;
						rightLegDirection = new Vector2(toB.x * legLength + toB.y * radius, -toB.x * radius + toB.y * legLength) / sqrMagToB;
						pointA = pointB;
						isobstVertex = true;
					}
					else
					{   // Perform default case
						/* Project on left leg, right leg, or obstacle edge. */
						if (isLeftLeg)
						{   // Calculate left leg?
							float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
							leftLegDirection = new Vector2(toA.x * legLength - toA.y * radius, toA.x * radius + toA.y * legLength) / sqrMagToA;
						}
						else
						{   // Invert lastleg;
							// A non-convex left end uses the edge itself, reversed, as the leg, so
							// velocities can slide along the wall.
							leftLegDirection = -circumvention / Math.Sqrt(circumvSq);
						}

						if (isRightLeg)
						{   // Calculate right leg?
							float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
							rightLegDirection = new Vector2(toB.x * legLength + toB.y * radius, -toB.x * radius + toB.y * legLength) / sqrMagToB;
						}
						else
						{   // Invert lastleg
							// A non-convex right end uses the edge direction itself as the leg.
							rightLegDirection = circumvention / Math.Sqrt(circumvSq);
						}
					}

					/*
					 * Are there any collisions along the way?
					 */
					bool implicitLeft = false;
					// Set when a leg is replaced by the direction to a neighbour's far vertex. No
					// line is then emitted for that leg, because the neighbour segment's own pass
					// covers it.
					bool implicitRight = false;

					// When the neighbour's far vertex lies outside the tangent leg, the leg swings
					// onto that neighbour edge so the cone does not cut into it.
					if (isLeftLeg && !leftNeighborVertexIfValid.IsNaN &&
						Vector2.Det(leftLegDirection, leftNeighborVertexIfValid - pointA) >= 0.0f)
					{
						leftLegDirection = (leftNeighborVertexIfValid - pointA).Normalized;
						implicitLeft = true;
					}

					if (isRightLeg && !rightNeighborVertexIfValid.IsNaN &&
						Vector2.Det(rightLegDirection, rightNeighborVertexIfValid - pointB) <= 0.0f)
					{
						rightLegDirection = (rightNeighborVertexIfValid - pointB).Normalized;
						implicitRight = true;
					}

					// Execute orca
					cutoffA = (pointA - position) * invTimeStep;
					cutoffB = (pointB - position) * invTimeStep;

					Vector2 diff = cutoffB - cutoffA;

					// Parameter of the current velocity's projection on the cutoff segment. For a
					// single vertex it is fixed at 0.5, so it counts as neither before A nor
					// beyond B.
					float proj0p = isobstVertex ? 0.5f : Vector2.Dot(velocity - cutoffA, diff) / diff.SquareMagnitude; // t
					float proj0Left = Vector2.Dot(velocity - cutoffA, leftLegDirection); // t
					float proj0Right = Vector2.Dot(velocity - cutoffB, rightLegDirection); // t

					// The velocity lies behind both the edge start and the left leg, so the
					// nearest boundary is the cutoff circle around A. The line is tangent to that
					// circle where the velocity points.
					if ((proj0p < 0.0f && proj0Left < 0.0f) ||
						(isobstVertex && proj0Left < 0.0f && proj0Right < 0.0f))
					{   // Project on left vertex.
						Vector2 unitW = (velocity - cutoffA).Normalized;
						Vector2 normal = unitW.Perpendicular;
						
						Vector2 dir = cutoffA + radius * invTimeStep * unitW;
						this.orcaSolver.AddLine(dir, -normal);
					}
					else if (proj0p > 1.0f && proj0Right < 0.0f)
					{   // Project on right vertex.
						// Mirror case: the nearest boundary is the cutoff circle around B.
						Vector2 unitr = (velocity - cutoffB).Normalized;
						Vector2 normal = unitr.Perpendicular;

						Vector2 dir = cutoffB + radius * invTimeStep * unitr;
						this.orcaSolver.AddLine(dir, -normal);
					}
					else
					{
						// Otherwise the nearest of edge, left leg and right leg is chosen.
						// Infinity marks a boundary the velocity cannot project onto, and ties
						// favour the edge, then the left leg.
						float dist0Point = (proj0p < 0.0f || proj0p > 1.0f || isobstVertex)
							? float.PositiveInfinity
							: (velocity - (cutoffA + proj0p * diff)).SquareMagnitude;

						float distSqLeft = proj0Left < 0.0f
										? float.PositiveInfinity
										: (velocity - (cutoffA + proj0Left * leftLegDirection)).SquareMagnitude;

						float distSqRight = proj0Right < 0.0f
										? float.PositiveInfinity
										: (velocity - (cutoffB + proj0Right * rightLegDirection)).SquareMagnitude;

						if (dist0Point <= distSqLeft && dist0Point <= distSqRight)
						{	// Project on default edge
							// Line parallel to the edge, moved in by one radius per horizon.
							Vector2 unitW = -circumvention.Normalized;
							Vector2 dir = cutoffA + radius * invTimeStep * -unitW.Perpendicular;
							this.orcaSolver.AddLine(dir, -unitW);
						}
						else if (distSqLeft <= distSqRight)
						{	// Project on left leg direction
							// An implicit left leg belongs to the neighbour segment, so this
							// segment adds nothing.
							if (implicitLeft)
							{
								continue;
							}

							// Line along the left leg, offset sideways by one radius per horizon.
							Vector2 dir = leftLegDirection;
							Vector2 aprox = cutoffA + radius * invTimeStep * -dir.Perpendicular;
							this.orcaSolver.AddLine(aprox, -dir);
						}
						else
						{   // Project on right leg direction
							if (implicitRight)
							{
								continue;
							}

							// The right leg is reversed so the line's orientation matches the
							// left-leg case.
							Vector2 dir = -rightLegDirection;
							Vector2 aprox = cutoffB + radius * invTimeStep * -dir.Perpendicular;
							this.orcaSolver.AddLine(aprox, -dir);
						}
					}
				}
				else if (obstacleType == typeof(CircleObstacle))
				{
					// A circle obstacle is static, so the relative velocity is the agent's own
					// velocity.
					CircleObstacle currObst = (CircleObstacle)currObstacle;
					Vector2 currObstPosition = currObst.ZonePosition;
					Vector2 relativePosition = currObstPosition - position;
					Vector2 relativeVelocity = velocity; //relativeVelocity
					float distanceSq = relativePosition.SquareMagnitude;
					float combinedRadius = currObst.ZoneRadius + radius;
					float combinedRadiusSq = combinedRadius * combinedRadius;

					bool alreadyCovered = false; // ignore

					for (int ix = 0; ix < this.orcaSolver.lines.count; ++ix)
					{
						OrcaSolver.OrcaLine line = this.orcaSolver.lines[ix];
						Vector2 orcaLinePoint = line.point;
						Vector2 orcaLineDir = line.direction;

						// Skip when an existing line already keeps the velocity at least one
						// combined radius per horizon away from the centre's cutoff point.
						if (Vector2.Det(relativePosition * invTimeStep - orcaLinePoint, orcaLineDir) <= -combinedRadius * invTimeStep)
						{	// orcaLine already covered
							alreadyCovered = true;
							break;
						}
					}

					if (alreadyCovered)
					{	// Ignore this obstacle
						continue;
					}

					Vector2 direction; // u
					Vector2 u;

					// Apart now: use the truncated velocity obstacle, a cone capped by a circle of
					// the combined radius per horizon.
					if (distanceSq > combinedRadiusSq)
					{	// Collides in future
						Vector2 w = relativeVelocity - invTimeStep * relativePosition; // w
						float wLengthSq = w.SquareMagnitude; // wLengthSq
						float dotProductWrp = Vector2.Dot(w, relativePosition); // dotProductOneW
						// w points back from the cutoff centre. A negative dot whose square
						// exceeds R²·|w|² means the velocity is closest to the cap circle rather
						// than to the cone sides.
						if (dotProductWrp < 0.0f && dotProductWrp * dotProductWrp > combinedRadiusSq * wLengthSq)
						{
							// Project on cutoff circle
							float wLength = Math.Sqrt(wLengthSq);
							Vector2 unitW = w / wLength;

							direction = -unitW.Perpendicular;
							u = (combinedRadius * invTimeStep - wLength) * unitW;
						}
						else
						{
							// Tangent length from the agent to the combined circle, used to build
							// the two cone legs.
							float dist = Math.Sqrt(distanceSq - combinedRadiusSq);

							// Project on cone
							if (Vector2.Det(relativePosition, w) > 0.0f)
							{   // Project on left side
								direction = -new Vector2(
											relativePosition.x * dist - relativePosition.y * combinedRadius,
											relativePosition.x * combinedRadius + relativePosition.y * dist) / distanceSq;
							}
							else
							{	// Project on right side
								direction = new Vector2(
											relativePosition.x * dist + relativePosition.y * combinedRadius,
											-relativePosition.x * combinedRadius + relativePosition.y * dist) / distanceSq;
							}

							// Smallest change that moves the velocity onto the chosen leg: its
							// projection on the leg minus itself.
							u = Vector2.Dot(relativeVelocity, direction) * direction - relativeVelocity;
						}
					}
					else
					{	// Utilize timeStep as final resort
						Vector2 w = relativeVelocity - invTimeStep * relativePosition; // w
						float wLength = w.Magnitude; // wLength
						// Velocity exactly at the cutoff centre gives no direction, so a fixed
						// unit vector is used.
						Vector2 unitW = wLength == 0.0f ? Vector2.Right : w / wLength; // unitW

						u = (combinedRadius * invTimeStep - wLength) * unitW;
						direction = -unitW.Perpendicular;
					}

					// Obstacles take the full correction u, while agents below share it through
					// posFactor.
					this.orcaSolver.AddLine(velocity + u, direction);
				}
				else if (obstacleType == typeof(RectangleObstacle))
				{
					/*
					 * Use this class for static obstacles!
					 */
					RectangleObstacle rectangle = (RectangleObstacle)currObstacle;

					// Each rectangle is four edges taken in index order, with the last one
					// wrapping back to vertex 0. The rest mirrors the segment case without a
					// neighbour search.
					for (int numVertices = 4, i = 0; i < numVertices; ++i)
					{
						/* Create obstacle ORCA lines. */
						Vector2 pointA = rectangle[i];
						Vector2 pointB = rectangle[(i + 1) % numVertices];
						Vector2 circumvention = pointB - pointA;
						float circumvSq = Vector2.Dot(circumvention, circumvention);
						float projection = Vector2.Dot(position - pointA, circumvention) / circumvSq;
						float distSq = Vector2.SquareDistance(position, pointA + circumvention * Math.Clamp01(projection));

						if (distSq > sqrObstacleReach)
						{
							/* No interference */
							continue;
						}

						Vector2 toA = pointA - position; // A
						Vector2 toB = pointB - position; // B
						Vector2 cutoffA = toA * invTimeStep;
						Vector2 cutoffB = toB * invTimeStep;
						bool alreadyCovered = false;

						for (int ix = 0; ix < this.orcaSolver.lines.count; ++ix)
						{
							OrcaSolver.OrcaLine line = this.orcaSolver.lines[ix];
							Vector2 linePoint = line.point;
							Vector2 lineDirN = line.direction;

							if (Vector2.Det(cutoffA - linePoint, lineDirN) <= -radius * invTimeStep &&
								Vector2.Det(cutoffB - linePoint, lineDirN) <= -radius * invTimeStep)
							{	// OrcaLine already covered
								alreadyCovered = true;
								break;
							}
						}

						if (alreadyCovered)
						{	// OrcaLine already covered
							continue;
						}

						/*
						 * Not yet covered.
						 */
						bool isLeftLeg = true, isRightLeg = true;
						
						// Both ends count as convex, so the leg checks below always pass and
						// neither leg is replaced by the edge direction.
						float sqrMagToA = toA.SquareMagnitude;
						float sqrMagToB = toB.SquareMagnitude;

						if (projection < 0.0f)
						{
							/* Project on pointA. */
							if (sqrMagToA <= radiusSqr)
							{
								if (isLeftLeg)
								{
									Vector2 dir = -toA / Math.Sqrt(sqrMagToA);
									this.orcaSolver.AddLine(cutoffA + dir * radius * invTimeStep, -dir.Perpendicular);
								}

								continue;
							}
						}
						else if (projection > 1.0f)
						{
							/* Project on pointB */
							if (sqrMagToB <= radiusSqr)
							{
								if (isRightLeg)
								{
									Vector2 dir = -toB / Math.Sqrt(sqrMagToB);
									this.orcaSolver.AddLine(cutoffB + dir * radius * invTimeStep, -dir.Perpendicular);
								}

								continue;
							}
						}
						else if (distSq <= radiusSqr)
						{
							/* Project on edge. */
							Vector2 dir = circumvention / Math.Sqrt(circumvSq);
							this.orcaSolver.AddLine(cutoffA + dir.Perpendicular * radius * invTimeStep, dir);
							continue;
						}

						/*
						 * Project on leg or edge.
						 * ------
						 * Ignoring cases already covered, or should be covered by the other
						 * segmentobstacle calling this method at a later time.
						 */

						Vector2 leftLegDirN, rightLegDirN;
						bool isobstVertex = false;
						float distFromObstVertex = Vector2.Distance(position, pointA + circumvention * projection);

						if (projection < 0.0f && distFromObstVertex <= radiusSqr)
						{   // check for visible
							if (!isLeftLeg)
							{
								continue;
							}
							/* Project on left leg. */
							float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
							leftLegDirN = new Vector2(toA.x * legLength - toA.y * radius, toA.x * radius + toA.y * legLength) / sqrMagToA;
							rightLegDirN = new Vector2(toA.x * legLength + toA.y * radius, -toA.x * radius + toA.y * legLength) / sqrMagToA;

							pointB = pointA;
							isobstVertex = true;
						}
						else if (projection > 1.0f && distFromObstVertex <= radiusSqr)
						{   // check for visible
							if (!isRightLeg)
							{
								continue;
							}

							/* Project on right leg. */
							float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
							leftLegDirN = new Vector2(toB.x * legLength - toB.y * radius, toB.x * radius + toB.y * legLength) / sqrMagToB;
							rightLegDirN = new Vector2(toB.x * legLength + toB.y * radius, -toB.x * radius + toB.y * legLength) / sqrMagToB;

							pointA = pointB;
							isobstVertex = true;
						}
						else
						{   // Project on leg or edge.

							if (isLeftLeg)
							{
								float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
								leftLegDirN = new Vector2(toA.x * legLength - toA.y * radius, toA.x * radius + toA.y * legLength) / sqrMagToA;
							}
							else
							{	// Invert lastleg;
								leftLegDirN = -circumvention / Math.Sqrt(circumvSq);
							}

							if (isRightLeg)
							{
								float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
								rightLegDirN = new Vector2(
												toB.x * legLength + toB.y * radius,
												-toB.x * radius + toB.y * legLength) / sqrMagToB;
							}
							else
							{	// Invert lastleg
								rightLegDirN = circumvention / Math.Sqrt(circumvSq);
							}
						}

						cutoffA = (pointA - position) * invTimeStep;
						cutoffB = (pointB - position) * invTimeStep;
						Vector2 diff = cutoffB - cutoffA;
						float proj0p = isobstVertex 
										? 0.5f
										: Vector2.Dot(velocity - cutoffA, diff) / diff.SquareMagnitude; // t
						float proj0Left = Vector2.Dot(velocity - cutoffA, leftLegDirN); // t
						float proj0Right = Vector2.Dot(velocity - cutoffB, rightLegDirN); // t

						if ((proj0p < 0.0f && proj0Left < 0.0f) ||
							(isobstVertex && proj0Left < 0.0f && proj0Right < 0.0f))
						{   // Project on left vertex.
							Vector2 unitW = (velocity - cutoffA).Normalized;
							Vector2 normal = unitW.Perpendicular;
							
							Vector2 dir = cutoffA + radius * invTimeStep * unitW;
							this.orcaSolver.AddLine(dir, -normal);
						}
						else if (proj0p > 1.0f && proj0Right < 0.0f)
						{   // Project on right vertex.
							Vector2 unitr = (velocity - cutoffB).Normalized;
							Vector2 normal = unitr.Perpendicular;
							
							Vector2 dir = cutoffB + radius * invTimeStep * unitr;
							this.orcaSolver.AddLine(dir, -normal);
						}
						else
						{
							float dist0Point = (proj0p < 0.0f || proj0p > 1.0f || isobstVertex)
												? float.PositiveInfinity
												: (velocity - (cutoffA + proj0p * diff)).SquareMagnitude;

							float distSqLeft = proj0Left < 0.0f
											? float.PositiveInfinity
											: (velocity - (cutoffA + proj0Left * leftLegDirN)).SquareMagnitude;

							float distSqRight = proj0Right < 0.0f
												? float.PositiveInfinity
												: (velocity - (cutoffB + proj0Right * rightLegDirN)).SquareMagnitude;

							if (dist0Point <= distSqLeft && dist0Point <= distSqRight)
							{
								Vector2 unitW = -circumvention.Normalized;
								Vector2 dir = cutoffA + radius * invTimeStep * -unitW.Perpendicular;
								this.orcaSolver.AddLine(dir, -unitW);
							}
							else if (distSqLeft <= distSqRight)
							{
								/* Project on left leg. */
								Vector2 dir = leftLegDirN;
								Vector2 aprox = cutoffA + radius * invTimeStep * -dir.Perpendicular;
								this.orcaSolver.AddLine(aprox, -dir);
							}
							else
							{
								/* Project on right leg. */
								Vector2 dir = -rightLegDirN;
								Vector2 aprox = cutoffB + radius * invTimeStep * -dir.Perpendicular;
								this.orcaSolver.AddLine(aprox, -dir);
							}
						}
					}
				}
				else if (obstacleType == typeof(PolygonObstacle))
				{
					PolygonObstacle polygon = (PolygonObstacle)currObstacle;

					// Edges run from vertex i to vertex i + 1 and wrap at NoVertices. Convexity at
					// each end comes from the polygon's own neighbouring vertices rather than from
					// a search.
					for (int numVertices = polygon.NoVertices, i = 0; i < numVertices; ++i)
					{
						/* Create obstacle ORCA lines. */
						Vector2 pointA = polygon[i];
						Vector2 pointB = polygon[(i + 1) % numVertices];
						Vector2 circumvention = pointB - pointA;
						float circumvSq = Vector2.Dot(circumvention, circumvention);
						float projection = Vector2.Dot(position - pointA, circumvention) / circumvSq;
						float distSq = Vector2.SquareDistance(position, pointA + circumvention * Math.Clamp01(projection));

						if (distSq > sqrObstacleReach)
						{
							/* No interference */
							continue;
						}

						Vector2 toA = pointA - position; // A
						Vector2 toB = pointB - position; // B
						Vector2 cutoffA = toA * invTimeStep;
						Vector2 cutoffB = toB * invTimeStep;
						bool alreadyCovered = false;

						for (int ix = 0; ix < this.orcaSolver.lines.count; ++ix)
						{
							OrcaSolver.OrcaLine line = this.orcaSolver.lines[ix];
							Vector2 orcaLinePoint = line.point;
							Vector2 orcaLineDir = line.direction;

							if (Vector2.Det(cutoffA - orcaLinePoint, orcaLineDir) <= -radius * invTimeStep && Vector2.Det(cutoffB - orcaLinePoint, orcaLineDir) <= -radius * invTimeStep)
							{	// OrcaLine already covered
								alreadyCovered = true;
								break;
							}
						}

						if (alreadyCovered)
						{	// OrcaLine already covered
							continue;
						}

						/* Not yet covered. Check for visibility. */
						bool isLeftLeg = Vector2.Det(polygon[(i == 0 ? numVertices - 1 : i - 1)] - pointA, circumvention) <= 0.0f;
						// B is convex by the same test on the vertex two steps ahead, i + 2 modulo
						// the count.
						bool isRightLeg = Vector2.Det(polygon[(i + 2) % numVertices] - pointA, circumvention) <= 0.0f; //PointD

						float sqrMagToA = toA.SquareMagnitude;
						float sqrMagToB = toB.SquareMagnitude;

						if (projection < 0.0f)
						{
							/* Project on pointA. */
							if (sqrMagToA <= radiusSqr)
							{
								if (isLeftLeg)
								{
									Vector2 dir = -toA / Math.Sqrt(sqrMagToA);
									this.orcaSolver.AddLine(cutoffA + dir * radius * invTimeStep, -dir.Perpendicular);
								}

								continue;
							}
						}
						else if (projection > 1.0f)
						{
							/* Project on pointB */
							if (sqrMagToB <= radiusSqr)
							{
								if (isRightLeg)
								{
									Vector2 dir = -toB / Math.Sqrt(sqrMagToB);
									this.orcaSolver.AddLine(cutoffB + dir * radius * invTimeStep, -dir.Perpendicular);
								}

								continue;
							}
						}
						else if (distSq <= radiusSqr)
						{
							/* Project on edge. */
							Vector2 dir = circumvention / Math.Sqrt(circumvSq);
							this.orcaSolver.AddLine(cutoffA + dir.Perpendicular * radius * invTimeStep, dir);
							continue;
						}

						/*
						 * Project on leg or edge.
						 */

						Vector2 leftLegDirN, rightLegDirN;
						bool isobstVertex = false;
						float distFromObstVertex = Vector2.Distance(position, pointA + circumvention * projection);

						if (projection < 0.0f && distFromObstVertex <= radiusSqr)
						{   // check for visible
							if (!isLeftLeg)
							{
								continue;
							}
							/* Project on left leg. */
							float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
							leftLegDirN = new Vector2(
								toA.x * legLength - toA.y * radius,
								toA.x * radius + toA.y * legLength) / sqrMagToA;
							rightLegDirN = new Vector2(
								toA.x * legLength + toA.y * radius,
								-toA.x * radius + toA.y * legLength) / sqrMagToA;

							pointB = pointA;
							isobstVertex = true;
						}
						else if (projection > 1.0f && distFromObstVertex <= radiusSqr)
						{   // check for visible
							if (!isRightLeg)
							{
								continue;
							}

							/* Project on right leg. */
							float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
							leftLegDirN = new Vector2(
											toB.x * legLength - toB.y * radius,
											toB.x * radius + toB.y * legLength) / sqrMagToB;
							rightLegDirN = new Vector2(
											toB.x * legLength + toB.y * radius,
											-toB.x * radius + toB.y * legLength) / sqrMagToB;

							pointA = pointB;
							isobstVertex = true;
						}
						else
						{   // Project on leg or edge.

							if (isLeftLeg)
							{
								float legLength = Math.Sqrt(sqrMagToA - radiusSqr);
								leftLegDirN = new Vector2(
												toA.x * legLength - toA.y * radius,
												toA.x * radius + toA.y * legLength) / sqrMagToA;
							}
							else
							{	// Invert lastleg;
								leftLegDirN = -circumvention / Math.Sqrt(circumvSq);
							}

							if (isRightLeg)
							{
								float legLength = Math.Sqrt(sqrMagToB - radiusSqr);
								rightLegDirN = new Vector2(
												toB.x * legLength + toB.y * radius,
												-toB.x * radius + toB.y * legLength) / sqrMagToB;
							}
							else
							{	// Invert lastleg
								rightLegDirN = circumvention / Math.Sqrt(circumvSq);
							}
						}

						cutoffA = (pointA - position) * invTimeStep;
						cutoffB = (pointB - position) * invTimeStep;

						Vector2 diff = cutoffB - cutoffA;
						float proj0p = isobstVertex ? 0.5f : Vector2.Dot(velocity - cutoffA, diff) / diff.SquareMagnitude;
						float proj0Left = Vector2.Dot(velocity - cutoffA, leftLegDirN);
						float proj0Right = Vector2.Dot(velocity - cutoffB, rightLegDirN);

						if ((proj0p < 0.0f && proj0Left < 0.0f) ||
							(isobstVertex && proj0Left < 0.0f && proj0Right < 0.0f))
						{   // Project on left vertex.
							Vector2 unitW = (velocity - cutoffA).Normalized;
							Vector2 normal = unitW.Perpendicular;
							
							Vector2 dir = cutoffA + radius * invTimeStep * unitW;
							this.orcaSolver.AddLine(dir, -normal);
						}
						else if (proj0p > 1.0f && proj0Right < 0.0f)
						{   // Project on right vertex.
							Vector2 unitr = (velocity - cutoffB).Normalized;
							Vector2 normal = unitr.Perpendicular;

							Vector2 dir = cutoffB + radius * invTimeStep * unitr;
							this.orcaSolver.AddLine(dir, -normal);
						}
						else
						{
							float dist0Point = (proj0p < 0.0f || proj0p > 1.0f || isobstVertex)
												? float.PositiveInfinity
												: (velocity - (cutoffA + proj0p * diff)).SquareMagnitude; // disti0

							/* Project on left leg. */
							float distSqLeft = proj0Left < 0.0f
											? float.PositiveInfinity
											: (velocity - (cutoffA + proj0Left * leftLegDirN)).SquareMagnitude;

							/* Project on right leg. */
							float distSqRight = proj0Right < 0.0f
												? float.PositiveInfinity
												: (velocity - (cutoffB + proj0Right * rightLegDirN)).SquareMagnitude;

							if (dist0Point <= distSqLeft && dist0Point <= distSqRight)
							{	// Project on default edge
								Vector2 unitW = -circumvention.Normalized;
								Vector2 dir = cutoffA + radius * invTimeStep * -unitW.Perpendicular;
								this.orcaSolver.AddLine(dir, -unitW);
							}
							else if (distSqLeft <= distSqRight)
							{
								/* Project on left leg. */
								Vector2 dir = leftLegDirN;
								Vector2 aprox = cutoffA + radius * invTimeStep * -dir.Perpendicular;
								this.orcaSolver.AddLine(aprox, -dir);
							}
							else
							{
								/* Project on right leg. */
								Vector2 dir = -rightLegDirN;
								Vector2 aprox = cutoffB + radius * invTimeStep * -dir.Perpendicular;
								this.orcaSolver.AddLine(aprox, -dir);
							}
						}
					}
				}
			}

			/* Create agent ORCA lines. */
			this.orcaSolver.obstCount = this.orcaSolver.lines.count;
			// Starts equal to the obstacle count before any agent line is added.
			this.orcaSolver.collisionCount = this.orcaSolver.obstCount;
			int no_agents = this.agent.nearbyAgents.Count;

			for (int i = 0; i < no_agents; ++i)
			{
				Agent otherAgent = this.agent.nearbyAgents[i].Value;

				if (otherAgent == this.agent)
				{
					continue;
				}

				// A holding or speedless agent ignores moving neighbours, which must go around it,
				// but still reacts to other stationary ones.
				if (((this.agent.holdPosition || this.agent.movementSpeed <= 0.0f) &&
					(!otherAgent.holdPosition && otherAgent.movementSpeed > 0.0f)))
				{   // Idle agents also shouldn't be avoiding other agents
					continue;
				}

				// Only handle agents who has a collider
				if (otherAgent.collisionRadius <= 0.0f)
				{
					continue;
				}
				
				Vector2 relativePosition = otherAgent.position - position;
				Vector2 relativeVelocity = velocity - otherAgent.velocity; // relativeVelocity
				// This distance is the neighbour entry's Key plus the other agent's radius, not
				// the length of relativePosition. The contact test and the cone below use it.
				float distance = this.agent.nearbyAgents[i].Key + otherAgent.collisionRadius;
				float combinedRadius = otherAgent.collisionRadius + radius;
				float combinedRadiusSq = combinedRadius * combinedRadius;
				// Precedence of this pair: 1 means this agent has precedence, -1 means it yields
				// or overlaps, 0 is neutral.
				int actionVeloc = 0;

				// Deadlock prioritization
				// - Idle

				if (this.agent.zone.settings.rvoAvoidancePriority)
				{
					// Others path does overlap current agent
					if ((otherAgent.path.IsReady &&
						(otherAgent.path.dynamicTarget == this.agent ||
						Vector2.SquareDistance(
							otherAgent.path.goal,
							position) <= Math.Square(combinedRadius + otherAgent.path.stopDistance)))
						|| (this.agent.zone.settings.rvoIdlePriority
								&& this.agent.state != Agent.State.Idle
								&& otherAgent.state == Agent.State.Idle) ||
						(otherAgent.IsFriendly(this.agent) &&
						this.agent.collisionAvoidancePriority > otherAgent.collisionAvoidancePriority))
					{   // High priority - no action
						// This agent has precedence if the other is heading for it or for a goal
						// on top of it, or if this agent is moving while the other is Idle (with
						// idle priority on), or if the other is friendly and ranks lower.
						actionVeloc = 1;
					}
					// We are close to each other
					else if (distance < combinedRadius * this.agent.zone.settings.rvoPriorityRadiusMultiplier &&
							((this.agent.zone.settings.rvoUnstuckPriority &&
							this.crowdPriority_chained > 0 &&
							((PRVO2)otherAgent.steering).crowdPriority_chained == this.crowdPriority_chained &&
							this.crowdPriority_chainedValue > ((PRVO2)otherAgent.steering).crowdPriority_chainedValue) ||
							(this.agent.zone.settings.rvoIdlePriority && this.agent.state == Agent.State.Idle
								&& otherAgent.state != Agent.State.Idle) ||
							(this.agent.IsFriendly(otherAgent) && this.agent.collisionAvoidancePriority < otherAgent.collisionAvoidancePriority)))
					{
						/* Large avoidance when we don't know where to turn,
						 * scale using speed. Fast - less avoid;
						 * low - high avoid.
						 * */
						float low = this.agent.zone.settings.rvoPriorityRange * combinedRadius;
						// The yielding case enlarges the combined radius by a factor that is
						// linear in distance: factor = 1 + (multiplier - 1)·(distance - low)/(high
						// - low). The factor is 1 at low and equals the multiplier at high.
						float high = distance - otherAgent.collisionRadius;
						float scaleFactor = (this.agent.zone.settings.rvoPriorityRadiusMultiplier - 1) / (high - low);
						float constant = 1 - scaleFactor * low;
						float factor = scaleFactor * distance + constant;

						// Taking the larger of the enlarged radius and distance keeps it at least
						// distance, so a yielding pair always goes down the in-collision branch
						// below.
						combinedRadius *= factor;
						combinedRadius = Math.Max(combinedRadius, distance);
						combinedRadiusSq = combinedRadius * combinedRadius;

						/* Low priority - default action */
						actionVeloc = -1;
					}
				}

				Vector2 direction; //u
				Vector2 u;
				bool inCollision = false;

				if (distance > combinedRadius)
				{   // Calculate collision time in future

					// The short two-step horizon is used when either agent's goal lies on the
					// other, or when this agent has precedence; it makes a weaker constraint.
					// Other pairs use the heuristic horizon.
					float invHorizon = Vector2.SquareDistance(goal, otherAgent.position) <= Math.Square(combinedRadius + path.stopDistance)
										|| (otherAgent.path.IsReady && Vector2.SquareDistance(otherAgent.path.goal, position) <= Math.Square(combinedRadius + otherAgent.path.stopDistance))
										|| actionVeloc > 0 // gk or precedence
										? invTimeStep
										: invTimeHorizon;
					
					Vector2 w = relativeVelocity - invHorizon * relativePosition; // w
					float wLengthSq = w.SquareMagnitude; // wLengthSq
					float dotProductMagP = Vector2.Dot(w, relativePosition); // dotProductOneW, dpOneW

					// Same cap-or-cone choice as for circle obstacles, now with the relative
					// velocity of the two agents.
					if (dotProductMagP < 0.0f && dotProductMagP * dotProductMagP > combinedRadiusSq * wLengthSq)
					{	// Project on cutoff circle
						float wLength = Math.Sqrt(wLengthSq); // wLength
						Vector2 unitW = w / wLength;

						direction = -unitW.Perpendicular;
						u = (combinedRadius * invHorizon - wLength) * unitW;
					}
					else
					{	// Project on cone, or smalltimestep
						// The cone uses the Key-based distance, so its legs are tangent for that
						// distance rather than for the true separation.
						float distSq = distance * distance;
						float dist = Math.Sqrt(distSq - combinedRadiusSq);

						if (Vector2.Det(relativePosition, w) > 0.0f)
						{   // Project on left side
							direction = -new Vector2(
										relativePosition.x * dist - relativePosition.y * combinedRadius,
										relativePosition.x * combinedRadius + relativePosition.y * dist) / distSq;
						}
						else
						{	// Project on right side
							direction = new Vector2(
										relativePosition.x * dist + relativePosition.y * combinedRadius,
										-relativePosition.x * combinedRadius + relativePosition.y * dist) / distSq;
						}

						u = Vector2.Dot(relativeVelocity, direction) * direction - relativeVelocity;
					}
				}
				else
				{	// We are near/in collisionzone
					Vector2 w = relativeVelocity - invTimeStep * relativePosition;
					float wLength = w.Magnitude;
					Vector2 unitW;

					// Zero relative motion at the centre gives no direction. The id comparison
					// makes the two agents of a pair use opposite frame offsets, and the frame
					// count rotates the angle in 45-degree steps over time.
					if (wLength == 0)
					{	// No usable direction, pick a deviation
						// derived from the ids and the current frame
						float factor = agent.id > otherAgent.id ? 1 : -1; // Invert direction based on id
						// Example: id 3, frame 10, factor 1 give (3 + 10) % 8 = 5 and an angle of
						// 5π/4. With factor -1, C#'s remainder keeps the sign: (3 - 10) % 8 = -7,
						// which gives an angle of -7π/4.
						float a = 2 * Math.Pi * ((agent.id % 8 + agent.zone.FrameCount * factor) % 8) / 8; // Push angle
						float x = Math.Cos(a); // x
						// The square root only gives y ≥ 0, so the sign is restored below for
						// angles past π. Negative angles keep a positive y.
						float y = Math.Sqrt(1 - x * x); // y

						if (a > Math.Pi)
						{   // Inverse below xaxis
							y *= -1;
						}

						unitW = new Vector2(x, y);
					}
					else
					{
						unitW = w / wLength;
					}

					// The push aims to clear the overlap within the short two-step horizon.
					u = (combinedRadius * invTimeStep - wLength) * unitW;
					direction = -unitW.Perpendicular;

					actionVeloc = -1;
					inCollision = true;
				}

				float posFactor;

				// Share of the correction this agent takes. A stopped agent takes half when it
				// wants to move, when the other is also stopped, or when it yields; otherwise it
				// takes none, and a mover must go around it.
				if (currentSpeed <= this.agent.zone.settings.rvoZeroSpeed * movementSpeed)
				{
					posFactor = desiredVelocity != Vector2.Zero ||
						otherAgent.currentSpeed <= this.agent.zone.settings.rvoZeroSpeed * otherAgent.movementSpeed ||
						actionVeloc < 0
									? 0.5f
									: 0.0f;
				}
				else if (otherAgent.currentSpeed <= this.agent.zone.settings.rvoZeroSpeed * otherAgent.movementSpeed)
				{	// We are moving, they are stationary. 
					// Full correction here, because the stationary other takes none of it.
					posFactor = 1.0f;
				}
				else
				{	// We are both moving
					// Ordinary reciprocal split between two moving agents.
					posFactor = 0.5f;
				}

				Vector2 point = velocity + u * posFactor;
				// The inCollision flag tells the solver which agent lines come from overlapping
				// pairs.
				this.orcaSolver.AddLine(point, direction, inCollision);
			}
		}

		/// <summary>
		/// Breadth-first flood from this agent over neighbours in range. Each reached agent gets
		/// this chain's ticket and the parent's value plus the squared hop distance, and is queued
		/// again whenever its value improves. The depth limit caps the queue index, so it counts
		/// processed entries rather than graph levels.
		/// </summary>
		private void PropagatePriority(Collections.FastList<Agent> queue)
		{
			if (this.agent.collisionRadius <= 0.0f)
			{	// Agents without collider can't do priority move
				return;
			}

			// The initiator is the first entry; its chain fields were set in Update.
			queue.Add(this.agent);

			// queue.count grows inside the loop, so entries added during the scan are processed in
			// the same pass.
			for (int i = 0; i < queue.count; ++i)
			{
				if (this.agent.zone.settings.rvoMaxPriorityPropagationDepth > 0 &&
					i >= this.agent.zone.settings.rvoMaxPriorityPropagationDepth)
				{   // If a depth flooding is set && current depth is above depth flooding, stop searching
					return;
				}

				Agent current = queue[i];

				for (int j = 0; j < current.nearbyAgents.count; ++j)
				{
					Agent nearby = current.nearbyAgents[j].Value;

					if (nearby == current)
					{
						continue;
					}

					// Only travelling agents take part; holding, speedless or default-state agents
					// neither receive nor pass on a chain.
					if (nearby.state == default(Agent.State) ||
						nearby.holdPosition ||
						nearby.movementSpeed <= 0.0f)
					{	// Priority exchange only for pathing agents
						continue;
					}

					// Check priority range
					float radius = (current.collisionRadius + nearby.collisionRadius) * this.agent.zone.settings.rvoPriorityRange;
					float distance = Vector2.SquareDistance(current.position, nearby.position);

					// Two agents at the very same point are skipped.
					if (distance == 0.0f || distance > radius * radius)
					{	// Too far away
						continue;
					}

					// Meeting an agent with an older ticket of its own ends the whole flood, not
					// just this branch, and leaves already-updated agents as they are.
					if (((PRVO2)nearby.steering).crowdPriority_self > 0 && ((PRVO2)nearby.steering).crowdPriority_self < ((PRVO2)current.steering).crowdPriority_chained)
					{	// Deja vu. We are an original initiator and weren't stuck.
						return;
					}

					// Priority propagation
					float val = ((PRVO2)current.steering).crowdPriority_chainedValue + distance;

					// The neighbour is overwritten when it has no chain, holds a larger ticket, or
					// would get a smaller value. Example: hops of 1.0 and 1.5 give values of 1 and
					// 1 + 2.25 = 3.25.
					if (((PRVO2)nearby.steering).crowdPriority_chained == 0 ||
						((PRVO2)nearby.steering).crowdPriority_chained > ((PRVO2)current.steering).crowdPriority_chained ||
						((PRVO2)nearby.steering).crowdPriority_chainedValue > val)
					{   // A new nearby or higher priority chain
						((PRVO2)nearby.steering).crowdPriority_chained = this.crowdPriority_chained;
						((PRVO2)nearby.steering).crowdPriority_chainedValue = val;
						// A neighbour whose value improves is queued again, so its own neighbours
						// can be improved too.
						queue.Add(nearby);
					}
				}
			}
		}

		/// <summary>
		/// Same flood as PropagatePriority with two differences. Neighbours already sharing the
		/// current agent's ticket are skipped, and all others are overwritten without comparing
		/// values. Each agent is therefore queued at most once per ticket, and a later path can
		/// replace a shorter value.
		/// </summary>
		private void PropagatePriorityFast(Collections.FastList<Agent> queue)
		{
			if (this.agent.collisionRadius <= 0.0f)
			{	// Agents without collider can't do priority move
				return;
			}

			queue.Add(this.agent);

			for (int i = 0; i < queue.count; ++i)
			{
				if (this.agent.zone.settings.rvoMaxPriorityPropagationDepth > 0 &&
					i >= this.agent.zone.settings.rvoMaxPriorityPropagationDepth)
				{   // If a depth flooding is set && current depth is above depth flooding, stop searching
					return;
				}

				Agent current = queue[i];

				for (int j = 0; j < current.nearbyAgents.count; ++j)
				{
					Agent nearby = current.nearbyAgents[j].Value;

					// Is the crowd priority chained
					if (nearby == current || ((PRVO2)nearby.steering).crowdPriority_chained == ((PRVO2)current.steering).crowdPriority_chained)
					{
						continue;
					}

					if (nearby.state == default(Agent.State) ||
						nearby.holdPosition ||
						nearby.movementSpeed <= 0.0f)
					{	// Priority exchange only for pathing agents
						continue;
					}

					// Check priority range
					float radius = (current.collisionRadius + nearby.collisionRadius) * this.agent.zone.settings.rvoPriorityRange;
					float distance = Vector2.SquareDistance(current.position, nearby.position);

					if (distance == 0.0f || distance > radius * radius)
					{	// Too far away
						continue;
					}

					if (((PRVO2)nearby.steering).crowdPriority_self > 0 && ((PRVO2)nearby.steering).crowdPriority_self < ((PRVO2)current.steering).crowdPriority_chained)
					{	// Deja vu. We are an original initiator and weren't stuck.
						return;
					}

					// Priority propagation
					float val = ((PRVO2)current.steering).crowdPriority_chainedValue + distance;
					
					// A new nearby or higher priority chain
					((PRVO2)nearby.steering).crowdPriority_chained = this.crowdPriority_chained;
					((PRVO2)nearby.steering).crowdPriority_chainedValue = val;
					// Queued without the improvement test, so the value an agent ends with depends
					// on visit order.
					queue.Add(nearby);
				}
			}
		}
	}
}
