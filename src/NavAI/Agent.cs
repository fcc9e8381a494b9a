using System.Collections.Generic;
using UnityEngine;
using NavAI.Collections;

namespace NavAI
{
    /// <summary>
    /// Agents are navigation objects that move along the 
    /// navigation mesh towards a destination.
    /// </summary>
    [AddComponentMenu("NavAI/Agent")]
    public class Agent : MonoBehaviour
    {
        /// <summary>
        /// Only incremented, in Awake. Ids stagger the frames on which ComputeNeighbors runs full
        /// queries.
        /// </summary>
        private static int ID_COUNTER = 0;

        internal int id;
        internal int index;
        internal bool active = false;
        internal NavigationZone zone;
        internal Vector2 position;
        internal Vector2 velocity;
        internal Vector2 orientation;
        internal float currentSpeed;
        internal float currentAngularSpeed;
        internal float height;
        internal bool holdPosition;
        internal bool holdOrientation;
        /// <summary>
        /// The desired velocity to be used by RVO.
        /// </summary>
        internal Vector2 externalDesiredVelocity;
        /// <summary>
        /// The velocity to maintain.
        /// External velocities are currently unaffected by collision avoidance.
        /// </summary>
        internal Vector2 externalVelocity;
        internal Vector2 externalDirection;
        internal Vector2 newVelocity;
        internal Vector2 newDirection;
        internal State state = State.Idle;
        /// <summary>
        /// Zone-local spot the agent walks back to when it drifts away while Idle.
        /// </summary>
        internal Vector2 idlePosition;

        // === Pathfinding ===
        internal bool pathRequestQueued = false;
        /// <summary>
        /// The latest request. A finished path whose requestId differs from this requestID is
        /// stale, and the request is queued again.
        /// </summary>
        internal PathRequest pathRequest;
        internal float repathCooldown;
        private int pathIDCounter = 0;

        /// <summary>
        /// path is the one being followed, and newPath is checked for finished results. UpdatePath
        /// swaps the two and clears the old one, so both objects are reused.
        /// </summary>
        internal Path path = new Path(32);
        internal Path newPath = new Path(32);


        // === Collision Avoidance ===
        internal FastList<KeyValuePair<float, Agent>> nearbyAgents = new FastList<KeyValuePair<float, Agent>>();
        internal FastList<IObstacle> nearbyObstacles = new FastList<IObstacle>();
        internal bool inputCollisionAvoidance = true;
        internal ISteeringBehaviour steering = new PRVO2();

        internal Team team;
        


        /// <summary>
        /// Movement speed of the agent. (distance per second)
        /// </summary>
        public float movementSpeed = 3f;
        /// <summary>
        /// The maximum angular speed at which the agent can rotate. (radians per second)
        /// </summary>
        public float rotationSpeed = 12.56f;
        /// <summary>
        /// The radius of the agent.
        /// Large agents will also avoid small agents earlier.
        /// </summary>
        public float collisionRadius = 0.5f;
        /// <summary>
        /// The priority of collision avoidance for this object.
        /// Objects with a lower priority will try to avoid collisions with this
        /// object earlier. The lowest priority is 0. 
        /// Large values decrease performance.
        /// Default is 50.
        /// </summary>
        public int collisionAvoidancePriority = 50;
        /// <summary>
        /// If enabled, this agent will avoid collisions with other agents.
        /// </summary>
        public bool avoidCollisions = true;
        /// <summary>
        /// The collision avoidance quality.
        /// A higher value will increase the range and accuracy of the collision avoidance.
        /// </summary>
        public CollisionQuality collisionQuality = CollisionQuality.VeryHigh;
        /// <summary>
        /// Added to fixed offsets when queueing: 50 for new destinations, 100 for dynamic-target
        /// repaths and 150 for static repaths.
        /// </summary>
        public int pathfindingQueuePriority = 50;
        /// <summary>
        /// If enabled, the agent will automatically recompute its destination
        /// after the repath interval while its path is not complete.
        /// </summary>
        public bool autoRepath = true;
        /// <summary>
        /// Time in seconds between automatically recomputing its destination.
        /// </summary>
        public float repathInterval = 0.25f;
        /// <summary>
        /// Time in seconds between automatically recomputing its destination
        /// when its destination is an object or agent.
        /// Should be lower than repathInterval unless the agent does not 
        /// need to respond quickly to repath requests.
        /// 
        /// Repathing too often can significantly decrease performance
        /// as it requires the mesh and kd-tree to be updated.
        /// </summary>
        public float dynamicRepathInterval = 0.1f;

        public delegate void AgentEventDelegate(Agent agent);

        /// <summary>
        /// The agent reached its destintion.
        /// </summary>
        public event AgentEventDelegate OnReachDestination;

        /// <summary>
        /// The agent could not reach the target destination.
        /// </summary>
        public event AgentEventDelegate OnPathFailure;



        /// <summary>
        /// The value is a period in frames. Full neighbor queries run every N frames, so VeryHigh
        /// (1) queries every frame. The value also sets maxNeighbors in ComputeNeighbors.
        /// </summary>
        public enum CollisionQuality
        {
            VeryLow = 20,
            Low = 15,
            Medium = 10,
            High = 5,
            VeryHigh = 1
        }


        public enum State
        {
            /// <summary>
            /// Hold sets this state. UpdateVelocity then yields zero velocity, and the idle return
            /// in UpdateAgent does not run.
            /// </summary>
            Inactive = 0,
            /// <summary>
            /// No active input or destination.
            /// </summary>
            Idle = 1,
            /// <summary>
            /// Has a destination or desired velocity.
            /// Will try to move.
            /// </summary>
            Active = 2
        }



        /// <summary>
        /// Holds either a fixed goal or a dynamicTarget. The target form leaves goal as NaN.
        /// </summary>
        internal struct PathRequest
        {
            public int requestID;
            public int pathID;
            public bool flexGoal;
            public Vector2 goal;
            public Agent dynamicTarget;
            public float targetStopDistance;

            public PathRequest (int requestID, int pathID, Vector2 destination, float stopDistance = 0, bool flexGoal = false)
            {
                this.requestID = requestID;
                this.pathID = pathID;
                this.flexGoal = flexGoal;
                this.goal = destination;
                this.dynamicTarget = null;
                this.targetStopDistance = stopDistance;
            }

            public PathRequest (int requestID, int pathID, Agent target, float stopDistance = 0)
            {
                this.requestID = requestID;
                this.pathID = pathID;
                this.flexGoal = false;
                this.goal = Vector2.NaN;
                this.dynamicTarget = target;
                this.targetStopDistance = stopDistance;
            }
        }




        #region MonoBehaviour
        /// <summary>
        /// Steering gets the agent before SetPosition, because SetPosition resets steering.
        /// idlePosition is then taken in zone-local coordinates.
        /// </summary>
        private void Awake ()
        {
            id = ID_COUNTER++;
            steering.Awake (this);
            SetPosition (transform.position);
            state = State.Idle;
            idlePosition = position;
        }

        private void OnEnable ()
        {
            // The active flag keeps the agent from being added twice across repeated enables.
            if (!active)
            {
                NavigationZone.AddAgent (this);
                active = true;
            }
            steering.OnEnable ();
        }

        private void OnDisable ()
        {
            // This flag is shared with OnDestroy, so disabling and then destroying removes the
            // agent only once.
            if (active && zone != null)
            {
                zone.RemoveAgent (this);
                active = false;
            }
        }

        private void OnDestroy ()
        {
            if (active && zone != null)
            {
                zone.RemoveAgent (this);
                active = false;
            }
        }
        #endregion

        #region Properties

        public int Id
        {
            get 
            {
                return id;
            }
        }

        /// <summary>
        /// Returns true if the agent was added to the navigation world.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return active && zone != null;
            }
        }
        /// <summary>
        /// Position of the agent in world space.
        /// </summary>
        public Vector3 WorldPosition
        {
            get
            {
                return zone == null ? position.ToVector3 (height) : zone.LocalToWorld (position);
            }
        }
        /// <summary>
        /// Position of the agent relative to its navigation zone.
        /// </summary>
        public Vector2 ZonePosition 
        {
            get
            {
                return position;
            }
        }
        /// <summary>
        /// Velocity of the agent relative to its navigation zone.
        /// </summary>
        public Vector2 ZoneVelocity
        {
            get
            {
                return velocity;
            }
        }
        /// <summary>
        /// Current movement speed of the agent. (distance per second)
        /// </summary>
        public float CurrentSpeed
        {
            get
            {
                return currentSpeed;
            }
        }
        /// <summary>
        /// When enabled, the agent will no collide or path. It can still be pushed.
        /// </summary>
        public bool HoldPosition
        {
            get
            {
                return holdPosition;
            }
            set
            {
                holdPosition = value;
            }
        }
        /// <summary>
        /// When enabled, the agent will not rotate towards its direction of travel.
        /// </summary>
        public bool HoldOrientation
        {
            get
            {
                return holdOrientation;
            }
            set
            {
                holdOrientation = value;
            }
        }

        /// <summary>
        /// The current path of this agent.
        /// </summary>
        public Path Path
        {
            get
            {
                return path;
            }
        }

        /// <summary>
        /// The team this agent belongs to, used to determine if this agent
        /// is friendly to other agents.
        /// </summary>
        public Team Team
        {
            get
            {
                return team;
            }
            set
            {
                team = value;
            }
        }

        /// <summary>
        /// The agent is idle when it has no destination or input velocity.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                return state == State.Idle;
            }
        }
        /// <summary>
        /// The state of the agent.
        /// </summary>
        public State AgentState
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Returns the navigation zone this agent belongs to.
        /// </summary>
        public NavigationZone Zone
        {
            get
            {
                return zone;
            }
        }

        /// <summary>
        /// Returns true if this object has a user defined velocity or desired velocity.
        /// </summary>
        public bool HasInput
        {
            get
            {
                return !externalDesiredVelocity.IsZero  || !externalVelocity.IsZero;
            }
        }

        /// <summary>
        /// Returns true if this agent has a user defined desired velocity.
        /// </summary>
        public bool HasExternalDesiredVelocity
        {
            get
            {
                return !externalDesiredVelocity.IsZero;
            }
        }

        /// <summary>
        /// Returns true if this agent has a user defined velocity.
        /// </summary>
        public bool HasExternalVelocity
        {
            get 
            {
                return !externalVelocity.IsZero;
            }
        }

        /// <summary>
        /// Returns the user defined velocity of this agent.
        /// </summary>
        public Vector3 ExternalVelocity
        {
            get 
            {
                return zone == null ? externalVelocity.ToVector3 () : zone.transform.TransformVector (externalVelocity);
            }
        }

        /// <summary>
        /// Returns true if collision avoidance is enabled.
        /// </summary>
        public bool IsAvoidingCollisions
        {
            get 
            {
                return avoidCollisions && inputCollisionAvoidance;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The input here is taken to be the new position of the agent.
        /// </summary>
        public void SetPosition (Vector3 position)
        {
            // The point is snapped to the mesh within collisionRadius. If it lands in another
            // zone, the agent is moved into that zone's list before zone is replaced. If there is
            // no new zone, the agent is only removed.
            NavigationZone newZone;
            position = NavigationWorld.GetMeshPoint (position, collisionRadius, out newZone);
            if (zone != null && newZone != zone)
            {
                zone.RemoveAgent (this);
                if (newZone != null)
                    newZone.InsertAgent (this);
            }
            zone = newZone;

            Vector3 localPosition = zone == null ? position : zone.WorldToLocal (position);
            this.position = localPosition;
            // position keeps the planar part, and the local y goes to height.
            height = localPosition.y;

            orientation = ((Vector2)(zone == null ? transform.forward : zone.transform.InverseTransformDirection (transform.forward))).Normalized;

            transform.position = zone == null ? position : zone.LocalToWorld (this.position.ToVector3 (height));
            if(IsIdle)
                idlePosition = this.position;
            
            // Any repositioning resets the steering state.
            ResetAgent ();
        }

        /// <summary>
        /// The point is given in world space.
        /// </summary>
        public void SetDestination (Vector3 point, float stopDistance = 0, bool flexGoal = true)
        {
            // requestID grows with every call. Until the queued request is served, later calls
            // only overwrite pathRequest, so the last destination is the one computed. The point
            // is stored zone-local.
            pathRequest = new PathRequest (pathRequest.requestID + 1, pathIDCounter += 1, zone.WorldToLocal(point), stopDistance, flexGoal);

            if (!pathRequestQueued)
                zone.QueuePathRequest (this, 50 + pathfindingQueuePriority);

            pathRequestQueued = true;
        }

        /// <summary>
        /// Follows a moving agent. goal stays NaN, and automatic repaths use dynamicRepathInterval.
        /// </summary>
        public void SetDestination (Agent target, float stopDistance = 0)
        {
            pathRequest = new PathRequest (pathRequest.requestID + 1, pathIDCounter += 1, target, stopDistance);

            // We wait until the end of the frame to process all path requests.
            // If no path is calculated this frame, queue a new path request.
            if (!pathRequestQueued)
                zone.QueuePathRequest (this, 50 + pathfindingQueuePriority);

            pathRequestQueued = true;
        }

        /// <summary>
        /// Computes the path now and replaces path directly. Clearing pathRequestQueued makes
        /// UpdatePath discard any queued result that arrives later.
        /// </summary>
        public void SetDestinationImmediate (Vector3 point, float stopDistance = 0, bool flexGoal = true)
        {
            path = zone.FindPath(WorldPosition, point, collisionRadius);
            path.id = pathIDCounter += 1;
            path.requestId = pathRequest.requestID + 1;
            path.zone = zone;
            path.flexGoal = flexGoal;
            path.goal = zone.WorldToLocal(point);
            path.dynamicTarget = null;
            path.stopDistance = stopDistance;
            pathRequestQueued = false;
        }

        public void SetDestinationImmediate(Agent target, float stopDistance = 0)
        {
            path = zone.FindPath (WorldPosition, target.WorldPosition, collisionRadius);
            path.id = pathIDCounter += 1;
            path.requestId = pathRequest.requestID + 1;
            path.zone = zone;
            path.flexGoal = false;
            // The goal is the target's zone-local position at the time of the call.
            path.goal = target.position;
            path.dynamicTarget = target;
            path.stopDistance = stopDistance;
            pathRequestQueued = false;
        }

        /// <summary>
        /// A zero vector clears the desired velocity and resets steering. The agent goes Idle only
        /// if it has no external velocity and no ready path. A nonzero vector is capped at
        /// movementSpeed, e.g. (6, 8) with speed 3 becomes (1.8, 2.4).
        /// </summary>
        public void SetDesiredVelocity (Vector3 velocity, bool avoidCollisions = true)
        {
            Vector3 localVelocity = zone == null ? velocity : zone.transform.InverseTransformVector (velocity);
            Vector2 localVelocityXZ = localVelocity;

            float sqrMagnitude = localVelocityXZ.SquareMagnitude;
            if (localVelocityXZ == Vector2.Zero || sqrMagnitude == 0)
            {
                inputCollisionAvoidance = true;
                externalDesiredVelocity = Vector2.Zero;
                ResetAgent ();
                if (externalVelocity.IsZero && !path.IsReady)
                {
                    state = State.Idle;
                    idlePosition = position;
                }
            }
            else
            {
                if (sqrMagnitude > movementSpeed * movementSpeed)
                    localVelocityXZ = localVelocityXZ * movementSpeed / Math.Sqrt (sqrMagnitude);

                // Steering is reset only when the value changes, so feeding the same velocity
                // every frame keeps the avoidance state.
                if (localVelocityXZ != externalDesiredVelocity)
                    ResetAgent ();

                externalDesiredVelocity = localVelocityXZ;
                inputCollisionAvoidance = avoidCollisions;
                state = State.Active;
            }
        }

        /// <summary>
        /// The velocity is stored without the movementSpeed cap that SetDesiredVelocity applies. A
        /// zero direction keeps the current orientation; any other direction is normalized, e.g.
        /// (0, 2) becomes (0, 1).
        /// </summary>
        public void SetVelocity (Vector3 velocity, Vector3 direction)
        {
            Vector3 localVelocity = zone == null ? velocity : zone.transform.InverseTransformVector (velocity);
            Vector3 localDirection = zone == null ? direction : zone.transform.InverseTransformDirection (direction);

            Vector2 localVelocityXZ = localVelocity;
            Vector2 localDirectionXZ = localDirection;
            
            if (localVelocityXZ == Vector2.Zero)
            {
                StopVelocity ();
            }
            else
            {
                externalVelocity = localVelocityXZ;

                float sqrMagnitude = localDirectionXZ.SquareMagnitude;
                if (sqrMagnitude == 0f)
                    externalDirection = orientation;
                else if (sqrMagnitude != 1f)
                    externalDirection = localDirectionXZ / Math.Sqrt(sqrMagnitude);
                else
                    externalDirection = localDirectionXZ;

                state = State.Active;
            }
        }

        public void StopVelocity()
        {
            externalVelocity = Vector2.Zero;
            externalDirection = Vector2.Zero;
            // Re-snaps the agent to the mesh and resets steering. A ready path or a desired
            // velocity keeps the agent moving.
            SetPosition (transform.position);
            if (externalDesiredVelocity.IsZero && !path.IsReady)
            {
                Stop ();
            }
        }

        /// <summary>
        /// Stops the agent at its current position.
        /// Input velocity is not affected.
        /// </summary>
        public void Stop ()
        {
            // The idle spot becomes the current position, so the agent will not walk back to an
            // older one.
            path.Clear ();
            pathRequestQueued = false;
            externalDesiredVelocity = Vector2.Zero;
            ResetAgent ();
            if (externalVelocity.IsZero)
            {
                state = State.Idle;
                idlePosition = position;
            }
        }

        public void Hold()
        {
            // Like Stop, except the state becomes Inactive. The agent then neither steers nor
            // returns to its idle spot until new input or a new path makes it Active.
            path.Clear();
            pathRequestQueued = false;
            externalDesiredVelocity = Vector2.Zero;
            ResetAgent();
            if (externalVelocity.IsZero)
            {
                state = State.Inactive;
                idlePosition = position;
            }
        }

        /// <summary>
        /// Agents with no team are friendly to all other agents.
        /// </summary>
        public bool IsFriendly (Agent agent)
        {
            if (team == null)
                return true;
            
            return team.IsFriendly(agent.team);
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Path results are applied first, so steering runs with this frame's path. The idle return
        /// fires when the agent is farther than agentIdleReturnDistance + collisionRadius from its
        /// idle spot, e.g. 1 + 0.5 gives 1.5, compared squared as 2.25. While the agent stays Idle,
        /// this check repeats every frame, and each call replaces the pending request.
        /// </summary>
        internal void UpdateAgent ()
        {
            UpdatePath();

            steering.Update ();

            if (!HasInput && state == State.Idle && zone.ZoneSettings.agentReturnToIdle &&
                Vector2.SquareDistance (position, idlePosition) > Math.Square (zone.ZoneSettings.agentIdleReturnDistance + collisionRadius))
            {
                SetDestination (zone.LocalToWorld (idlePosition));
            }
        }

        /// <summary>
        /// Inactive agents skip the neighbor search and keep their facing with zero velocity.
        /// </summary>
        internal void UpdateVelocity (TriangulationWorker worker = null)
        {
            if (state == State.Inactive)
            {
                newVelocity = Vector2.Zero;
                newDirection = orientation;
                return;
            }

            ComputeNeighbors (agents: true, obstacles: true, worker: worker);

            steering.GetNewVelocity (out newVelocity, out newDirection);
        }

        /// <summary>
        /// NaN output from steering is replaced by standing still and keeping the current facing.
        /// </summary>
        internal void UpdatePosition ()
        {
            if (newVelocity.IsNaN || newDirection.IsNaN)
            {
                newVelocity = Vector2.Zero;
                newDirection = orientation;
            }

            // Turning uses constant angular acceleration. distance is the angle covered this step,
            // ω·dt ± a·dt²/2; e.g. ω = 2, a = 10 and dt = 0.02 give 0.042 rad. The sign of Det
            // picks the branch, and the second branch mirrors the first with negative angular
            // speed. In all other cases angular speed drops to 0, so the next turn starts from
            // rest.
            if (!holdOrientation && rotationSpeed > 0 && newDirection != orientation)
            {
                float dt = zone.TimeStep;
                if (Vector2.Det (newDirection, orientation) < 0)
                {
                    float distance = currentAngularSpeed * dt + zone.ZoneSettings.agentAngularAcceleration * dt * dt / 2f;
                    float angle = Vector2.ShortAngleNormalized (newDirection, orientation);
                    if (angle == 0)
                    {
                        currentAngularSpeed = 0;
                    }
                    else if (angle < distance)
                    {
                        // The remaining angle fits in this step. The agent snaps to newDirection
                        // and takes the speed it would reach covering exactly that angle under
                        // uniform acceleration, still capped at rotationSpeed.
                        orientation = newDirection;
                        transform.rotation = Quaternion.LookRotation (zone.transform.TransformDirection (orientation.ToVector3()), zone.transform.up);
                        currentAngularSpeed = Math.Min (rotationSpeed, currentAngularSpeed + 2f * (angle - currentAngularSpeed * dt) / dt);
                    }
                    else
                    {
                        orientation = orientation.Rotate (distance);
                        transform.rotation = Quaternion.LookRotation (zone.transform.TransformDirection (orientation.ToVector3()), zone.transform.up);
                        currentAngularSpeed = Math.Min (rotationSpeed, currentAngularSpeed + zone.ZoneSettings.agentAngularAcceleration * dt);
                    }
                }
                else
                {
                    float distance = currentAngularSpeed * dt - zone.ZoneSettings.agentAngularAcceleration * dt * dt / 2f;
                    float angle = -Vector2.ShortAngleNormalized (newDirection, orientation);
                    if (angle == 0)
                    {
                        currentAngularSpeed = 0;
                    }
                    else if (angle > distance)
                    {
                        orientation = newDirection;
                        transform.rotation = Quaternion.LookRotation (zone.transform.TransformDirection (orientation.ToVector3()), zone.transform.up);
                        currentAngularSpeed = Math.Max (-rotationSpeed, currentAngularSpeed + 2f * (angle - currentAngularSpeed * dt) / dt);
                    }
                    else
                    {
                        orientation = orientation.Rotate (distance);
                        transform.rotation = Quaternion.LookRotation (zone.transform.TransformDirection (orientation.ToVector3()), zone.transform.up);
                        currentAngularSpeed = Math.Max (-rotationSpeed, currentAngularSpeed - zone.ZoneSettings.agentAngularAcceleration * dt);
                    }
                }
            }
            else
                currentAngularSpeed = 0;

            // A zero newVelocity leaves the position and transform unchanged and zeroes the speed.
            if (newVelocity != Vector2.Zero)
            {
                velocity = newVelocity;
                currentSpeed = newVelocity.Magnitude;

                Vector2 newPosition = position + velocity * zone.TimeStep;

                // Avoid jittering when the agent has reached its destination.
                if (path != null && path.points.count > 0 && Vector2.SquareDistance (newPosition, path.LastPoint) <= zone.ZoneSettings.epsilon * zone.ZoneSettings.epsilon)
                    newPosition = path.LastPoint;

                position = newPosition;
                height = zone.getHeight (position);
                Vector3 point = position.ToVector3 (height);

                // stray off mesh - should be handled before update
                if (!zone.containsPoint (point))
                {
                    // SetPosition projects the agent back onto the mesh, possibly into another
                    // zone, and resets steering.
                    SetPosition (zone.LocalToWorld (position.ToVector3(height)));
                }
                else 
                {
                    transform.position = zone.LocalToWorld (point);
                }
            }
            else
            {
                velocity = Vector2.Zero;
                currentSpeed = 0;
            }
        }

        internal void LateUpdateAgent ()
        {
            steering.LateUpdate();
        }

        /// <summary>
        /// Resets the agent's steering state.
        /// </summary>
        private void ResetAgent ()
        {
            steering.Reset ();
        }

        /// <summary>
        /// A finished or invalid newPath is ignored unless a request is pending. A result with a
        /// stale requestId is requested again instead of being used or reported. A failure that
        /// matches the current request stops the agent, then marks path Invalid after Stop has
        /// cleared it.
        /// </summary>
        private void UpdatePath ()
        {
            if (newPath != null)
            {
                if (newPath.IsReady || newPath.IsInvalid)
                {
                    // discard the new path if no request is pending
                    if (!pathRequestQueued)
                    {
                        newPath.Clear ();
                    }
                    else
                    {
                        pathRequestQueued = false;

                        if (newPath.points.count == 0 || newPath.IsInvalid)
                        {
                            // fail silently if path request has been cancelled
                            if (newPath.requestId != pathRequest.requestID)
                            {
                                newPath.Clear ();
                                zone.QueuePathRequest (this, 50 + pathfindingQueuePriority);
                                pathRequestQueued = true;
                            }
                            else 
                            {
                                Stop ();
                                path.status = Path.Status.Invalid;
                            }
                        }
                        else
                        {
                            Path oldPath = path;

                            bool newDestination = true;

                            // Automatic repaths reuse path.id, so a matching id means the same
                            // destination: progress tracking carries over and steering is not
                            // reset. A new id means a new destination and makes the agent Active.
                            if (newPath.id == oldPath.id)
                            {
                                newPath.bestProgress = oldPath.bestProgress;
                                newPath.timeSinceProgress = oldPath.timeSinceProgress;
                                newDestination = false;
                            }

                            path = newPath;
                            oldPath.Clear ();
                            newPath = oldPath;

                            if (newDestination)
                            {
                                ResetAgent ();
                                state = State.Active;
                            }

                            // make sure we got the correct path if this request was cancelled multiple times
                            if (path.requestId != pathRequest.requestID)
                            {
                                zone.QueuePathRequest (this, 50 + pathfindingQueuePriority);
                                pathRequestQueued = true;
                            }

                            // This sets a minimum repath interval of 1 frame for short paths to
                            // avoid immediate repath request (as a new frame is needed regardless)
                            repathCooldown = (path.dynamicTarget ? dynamicRepathInterval : repathInterval) + Time.deltaTime;
                        }
                    }
                }
            }

            // Check if need to repath
            if (autoRepath)
            {
                repathCooldown -= zone.TimeStep;
                // Only a ready, incomplete path with nothing queued is repathed. Dynamic targets
                // use the shorter dynamicRepathInterval.
                if (repathCooldown <= 0f &&
                    !pathRequestQueued && path != null && path.IsReady && !path.Complete)
                {
                    if ( path.HasDynamicGoal)
                    {
                        pathRequest = new PathRequest (pathRequest.requestID + 1, path.id, path.dynamicTarget, path.stopDistance);
                        zone.QueuePathRequest (this, 100 + pathfindingQueuePriority);
                        pathRequestQueued = true;
                        repathCooldown = dynamicRepathInterval;
                    }
                    else
                    {
                        pathRequest = new PathRequest (pathRequest.requestID + 1, path.id, path.goal, path.stopDistance, path.flexGoal);
                        zone.QueuePathRequest (this, 150 + pathfindingQueuePriority);
                        pathRequestQueued = true;
                        repathCooldown = repathInterval;
                    }
                }
            }

            if (state == State.Active)
            {
                // If the path is finished
                if (path != null && path.IsReady && path.Update (this) && !HasInput)
                {
                    // A dynamic target that was reached keeps the agent Active so it keeps
                    // following. A static goal or a failed path makes the agent Idle at its
                    // current spot.
                    bool finalTarget = !path.HasDynamicGoal || !path.Complete;
                    bool complete = path.Complete;

                    if (finalTarget)
                    {
                        state = State.Idle;
                        idlePosition = position;
                        // With the flag cleared, UpdatePath discards the result of that repath
                        // when it arrives.
                        if (pathRequestQueued && pathRequest.pathID == path.id)
                            pathRequestQueued = false;
                        path.Clear ();
                        ResetAgent ();
                    }

                    if (complete)
                    {
                        if (OnReachDestination != null)
                            OnReachDestination(this);
                    }
                    else
                    {
                        if (OnPathFailure != null)
                            OnPathFailure(this);
                    }
                }
            }
        }

        /// <summary>
        /// Computes the neighbors of this agent.
        /// </summary>
        private void ComputeNeighbors (bool agents = true, bool obstacles = true, TriangulationWorker worker = null)
        {
            // maxNeighbors falls as the quality period grows, through integer division and
            // truncation: 12 at VeryHigh, 10 High, 9 Medium, 7 Low and 6 VeryLow. neighborDist and
            // agentSize grow with the period; e.g. radius 0.5, speed 3, TimeStep 0.02 and period 1
            // give an agentSize of 0.62.
            int maxNeighbors = (int)(-1.5f * (1 + (int)collisionQuality / 5) + 13.5f);
            float neighborDist = collisionRadius + (movementSpeed + zone.ZoneSettings.agentMaxSpeed) * (zone.settings.rvoTimeHorizon + (int)collisionQuality * zone.TimeStep);
            float agentSize = collisionRadius + movementSpeed * zone.TimeStep * 2 * (int)collisionQuality;

            // Full queries are staggered by id. With period 5, agent 7 queries on frames where
            // FrameCount % 5 == 2. An empty list forces a query.
            if (nearbyAgents.count == 0 || zone.FrameCount % (int)collisionQuality == id % (int)collisionQuality)
            {
                zone.GetNeighbors (this, neighborDist, agentSize, maxNeighbors, worker);
            }
            else
            {
                // Otherwise the same neighbors are kept with fresh keys, each being center
                // distance minus that neighbor's radius. Each neighbor is appended and inserted
                // into the appended section by key, then the old entries are removed. Agents that
                // come into range appear only at the next full query.
                int start = nearbyAgents.count;
                for (int i = start - 1; i >= 0; i--)
                {
                    Agent a = nearbyAgents[i].Value;
                    float dist = Vector2.Distance (a.position, position) - a.collisionRadius;
                    nearbyAgents.Add (new KeyValuePair<float, Agent> (dist, a));
                    for (int j = nearbyAgents.count - 1; j > start; j--)
                    {
                        if (nearbyAgents[j - 1].Key < dist)
                        {
                            KeyValuePair<float, Agent> n = nearbyAgents[j - 1];
                            nearbyAgents[j - 1] = nearbyAgents[j];
                            nearbyAgents[j] = n;
                        }
                        else break;
                    }
                }
                for (int i = 0; i < start; i++)
                {
                    nearbyAgents.QuickRemoveAt (i);
                }
            }
        }
        #endregion
        
        #region Utility
        public void Draw (Color circleColor, Color arrowColor, float y = 0.1f, bool drawArrow = true)
        {
            Vector3 centerPoint = position.ToVector3 (height + y);
            if (zone != null)
                centerPoint = zone.LocalToWorld (centerPoint);  

            LineDrawings.DrawCircle (centerPoint, collisionRadius, circleColor);

            if (drawArrow)
            {
                Vector3 forwardPoint = (position + orientation * collisionRadius).ToVector3 (height + y);
                // The arrowhead corners are orientation rotated by ±120 degrees (cos −0.5, sin
                // ±0.866).
                Vector3 leftPoint = (position + orientation.Rotate (-0.5f, 0.8660254f) * collisionRadius).ToVector3 (height + y);
                Vector3 rightPoint = (position + orientation.Rotate (-0.5f, -0.8660254f) * collisionRadius).ToVector3 (height + y);

                if (zone != null)
                {
                    forwardPoint = zone.LocalToWorld (forwardPoint);
                    leftPoint = zone.LocalToWorld (leftPoint);
                    rightPoint = zone.LocalToWorld (rightPoint);    
                }

                LineDrawings.DrawLine (forwardPoint, leftPoint, arrowColor);
                LineDrawings.DrawLine (forwardPoint, rightPoint, arrowColor);
                LineDrawings.DrawLine (centerPoint, leftPoint, arrowColor);
                LineDrawings.DrawLine (centerPoint, rightPoint, arrowColor);
            }
        }

        public override string ToString()
        {
            return string.Format ("{0} - Agent ID: {1}.\tPosition: {2}", name, id, position);
        }
        #endregion
    }
}
