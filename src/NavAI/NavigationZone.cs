using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using NavAI.Collections;

namespace NavAI
{
    /// <summary>
    /// A navigation zone bakes the scene inside its box into a mesh, keeps the agents and the
    /// moving obstacles standing on it, and steps them. The box runs from the zone's transform
    /// over size in zone-local space: x and z on the ground, y upwards.
    /// Lower-case queries take zone-local values, upper-case ones world values.
    /// </summary>
    [AddComponentMenu("NavAI/Navigation Zone")]
    public class NavigationZone : MonoBehaviour
    {
        // === Bake settings ===
        /// <summary>
        /// Extent of the zone's box in zone-local units.
        /// </summary>
        public Vector3 size = new Vector3(64f, 10f, 64f);
        /// <summary>
        /// Tiles per side. A power of two keeps tile corners on the triangulation's grid.
        /// </summary>
        public int tilemapResolution = 64;
        /// <summary>
        /// Height samples per side. heightmapResolution - 1 should be a multiple of
        /// tilemapResolution and divide 32768, e.g. 129 for 64 tiles.
        /// </summary>
        public int heightmapResolution = 129;
        /// <summary>
        /// Steepest walkable slope, in degrees.
        /// </summary>
        public float maxSlope = 45f;
        /// <summary>
        /// Height of a step that can be walked up next to walkable ground.
        /// </summary>
        public float stepHeight = 0.3f;
        /// <summary>
        /// Ground above this zone-local height is not walkable.
        /// </summary>
        public float maxTraversableHeight = 2f;
        /// <summary>
        /// Walkable ground narrower than this around obstructed tiles is dropped.
        /// </summary>
        public float minClearance = 0f;
        /// <summary>
        /// Largest distance an outline may be moved when it is simplified.
        /// </summary>
        public float precision = 0.5f;
        /// <summary>
        /// Obstructed or walkable outlines smaller than this area are dropped.
        /// </summary>
        public float minPolygonArea = 1f;
        /// <summary>
        /// Walkable outlines smaller than this area are dropped.
        /// </summary>
        public float minTraversableArea = 4f;
        /// <summary>
        /// Keeps simplified outlines from crossing each other.
        /// </summary>
        public bool robustBaking = true;
        /// <summary>
        /// Layers whose colliders are ground (and whose static obstacles are carved).
        /// </summary>
        public int layers = ~0;
        /// <summary>
        /// Gives the triangulation's vertices the heightmap's heights.
        /// </summary>
        public bool heightMesh = true;
        /// <summary>
        /// Computes the triangles' clearances, which paths use to keep wide agents out of narrow
        /// passages.
        /// </summary>
        public bool clearanceMesh = true;

        /// <summary>
        /// Run-time settings. A default one is made when none is set.
        /// </summary>
        public Settings settings;

        /// <summary>
        /// The run-time settings, as most callers name them.
        /// </summary>
        public Settings ZoneSettings
        {
            get
            {
                return settings;
            }
        }

        /// <summary>
        /// The zone's box, as the demo scripts name it.
        /// </summary>
        public Vector3 Size
        {
            get
            {
                return size;
            }
        }

        internal Mesh mesh;
        private HeightMap heightmap;
        private Pathfinder pathfinder;

        // === Agents ===
        private FastList<Agent> agents = new FastList<Agent>();
        /// <summary>
        /// The agents of the step, sorted by x, with their x at sorting time and the largest
        /// radius among them. A neighbour search only looks at the run of agents whose x lies
        /// within its reach.
        /// </summary>
        private Agent[] stepAgents = new Agent[0];
        private int stepAgentCount;
        private float[] stepAgentX = new float[0];
        private float stepMaxRadius;

        // === Obstacles kept out of the triangulation ===
        /// <summary>
        /// Obstacles that are not carved, each with the circle around it when the tree was last
        /// refreshed. Obstacle.TreeIndex is the index in this list.
        /// </summary>
        private FastList<Obstacle> treeObstacles = new FastList<Obstacle>();
        private FastList<Vector2> treeCenters = new FastList<Vector2>();
        private FastList<float> treeRadii = new FastList<float>();

        // === Path requests ===
        private SortedQueue<int, Agent> pathQueue = new SortedQueue<int, Agent>(false);
        private HashSet<Agent> queuedAgents = new HashSet<Agent>();

        private Stopwatch frameWatch = new Stopwatch();
        private Stopwatch phaseWatch = new Stopwatch();

        #region Properties
        /// <summary>
        /// Seconds covered by one zone step: the fixed delta time when the zone steps in
        /// FixedUpdate, the frame's delta time otherwise.
        /// </summary>
        public float TimeStep
        {
            get
            {
                return settings.rvoFixedUpdate ? Time.fixedDeltaTime : Time.deltaTime;
            }
        }

        /// <summary>
        /// Number of steps taken.
        /// </summary>
        public int FrameCount { get; private set; }

        /// <summary>
        /// The mesh's version, raised every time a re-triangulation starts.
        /// </summary>
        public int Version
        {
            get
            {
                return mesh == null ? 0 : mesh.Version;
            }
        }

        /// <summary>
        /// Set when an obstacle in the tree moved, so the tree is refreshed at the next step.
        /// </summary>
        public bool DirtyObstaclesTree { get; set; }

        /// <summary>
        /// Milliseconds the last re-triangulation took on its worker thread.
        /// </summary>
        public float MeshUpdateDelay { get; set; }

        // Statistics of the last step, in milliseconds.
        public float FrameTime { get; private set; }
        public float MeshUpdateTime { get; private set; }
        public float TreeUpdateTime { get; private set; }
        public float AgentUpdateTime { get; private set; }
        public float RvoUpdateTime { get; private set; }
        public float PositionUpdateTime { get; private set; }

        public int TriangleCount
        {
            get
            {
                return mesh == null ? 0 : mesh.currentTriangulation.triangles.count;
            }
        }

        public int VertexCount
        {
            get
            {
                return mesh == null ? 0 : mesh.currentTriangulation.vertices.Count;
            }
        }

        public int AgentCount
        {
            get
            {
                return agents.count;
            }
        }

        /// <summary>
        /// Obstacles in the tree plus the moving obstacles carved into the triangulation.
        /// </summary>
        public int ObstacleCount
        {
            get
            {
                return treeObstacles.count + (mesh == null ? 0 : mesh.ObstCount);
            }
        }
        #endregion

        #region MonoBehaviour
        /// <summary>
        /// The zone bakes as it wakes, so it is ready before any agent or obstacle asks for it:
        /// samples the heightmap, bakes the mesh with the obstacles inside the box, then saves and
        /// loads it as a saved scene would (loading readies it for edits).
        /// </summary>
        private void Awake ()
        {
            NavigationWorld.MainThread = Thread.CurrentThread;
            if (settings == null)
                settings = ScriptableObject.CreateInstance<Settings> ();

            heightmap = SampleHeightMap ();

            FastList<Obstacle> obstacles = new FastList<Obstacle> ();
            Obstacle[] all = FindObjectsOfType<Obstacle> ();
            for (int i = 0; i < all.Length; i++)
            {
                if (ContainsPoint (all[i].WorldPosition))
                    obstacles.Add (all[i]);
            }

            mesh = new Mesh (heightmap, obstacles, this);
            mesh.Save ();
            mesh.Load (this);
            pathfinder = new Pathfinder (this);

            // Static obstacles that do not carve are only avoided, so they go into the tree here:
            // static obstacles never attach themselves.
            for (int i = 0; i < obstacles.count; i++)
            {
                if (obstacles[i].IsStatic && obstacles[i].DontCarve)
                {
                    obstacles[i].Load (this);
                    InsertObstacle (obstacles[i]);
                }
            }

            NavigationWorld.zones.Add (this);
        }

        private void OnDestroy ()
        {
            int i = NavigationWorld.zones.IndexOf (this);
            if (i >= 0)
                NavigationWorld.zones.RemoveAt (i);
        }

        private void FixedUpdate ()
        {
            if (settings.rvoFixedUpdate)
                Step ();
        }

        private void Update ()
        {
            if (!settings.rvoFixedUpdate)
                Step ();
        }

        /// <summary>
        /// Draws the mesh and the agents when the render settings ask for it in play mode.
        /// </summary>
        private void OnRenderObject ()
        {
            if (mesh == null)
                return;

            if ((settings.meshRenderMode & Settings.RenderMode.PlayMode) != 0)
            {
                Color c = settings.meshDrawColor;
                mesh.Draw (new ColorRGB (c.r, c.g, c.b), false, settings.meshDrawMode == Settings.TriangleDrawMode.Full, settings.meshDrawHeight);
            }

            if ((settings.agentRenderMode & Settings.RenderMode.PlayMode) != 0)
            {
                for (int i = 0; i < agents.count; i++)
                    agents[i].Draw (settings.agentDrawColor, settings.agentDrawColor, settings.agentDrawHeight, settings.agentDrawMode == Settings.AgentDrawMode.CircleAndArrow);
            }
        }
        #endregion

        #region Step
        /// <summary>
        /// One step: a finished re-triangulation is swapped in, the neighbour structures are
        /// refreshed, every agent is updated phase by phase (all agents finish a phase before the
        /// next starts, so velocities are chosen from the same positions), and the queued path
        /// requests are served.
        /// </summary>
        private void Step ()
        {
            frameWatch.Reset ();
            frameWatch.Start ();

            phaseWatch.Reset ();
            phaseWatch.Start ();
            mesh.InternalUpdate ();
            MeshUpdateTime = Lap ();

            BuildAgentTree ();
            if (DirtyObstaclesTree)
                RefreshObstacleTree ();
            TreeUpdateTime = Lap ();

            // The phases run over a copy, so agents leaving the zone mid-step do not shift the
            // others.
            Agent[] step = agents.ToArray ();

            for (int i = 0; i < step.Length; i++)
            {
                if (step[i].zone == this)
                    step[i].UpdateAgent ();
            }
            AgentUpdateTime = Lap ();

            for (int i = 0; i < step.Length; i++)
            {
                if (step[i].zone == this)
                    step[i].UpdateVelocity ();
            }
            RvoUpdateTime = Lap ();

            for (int i = 0; i < step.Length; i++)
            {
                if (step[i].zone == this)
                    step[i].UpdatePosition ();
            }
            for (int i = 0; i < step.Length; i++)
            {
                if (step[i].zone == this)
                    step[i].LateUpdateAgent ();
            }
            PositionUpdateTime = Lap ();

            ServePathRequests ();

            FrameCount++;
            frameWatch.Stop ();
            FrameTime = (float)frameWatch.Elapsed.TotalMilliseconds;
        }

        private float Lap ()
        {
            float ms = (float)phaseWatch.Elapsed.TotalMilliseconds;
            phaseWatch.Reset ();
            phaseWatch.Start ();
            return ms;
        }
        #endregion

        #region Agents
        /// <summary>
        /// Puts an agent into the zone it stands in (found by Agent.SetPosition). An agent outside
        /// every zone is left out.
        /// </summary>
        public static void AddAgent (Agent agent)
        {
            if (agent.zone != null)
                agent.zone.InsertAgent (agent);
        }

        internal void InsertAgent (Agent agent)
        {
            if (agent.index >= 0 && agent.index < agents.count && agents[agent.index] == agent)
                return;

            agent.index = agents.count;
            agents.Add (agent);
        }

        /// <summary>
        /// The last agent takes the removed one's place.
        /// </summary>
        internal void RemoveAgent (Agent agent)
        {
            int i = agent.index;
            if (i < 0 || i >= agents.count || agents[i] != agent)
                return;

            agents.QuickRemoveAt (i);
            if (i < agents.count)
                agents[i].index = i;
            agent.index = -1;
        }

        private void BuildAgentTree ()
        {
            stepAgentCount = agents.count;
            if (stepAgents.Length < stepAgentCount)
            {
                stepAgents = new Agent[agents.count * 2];
                stepAgentX = new float[agents.count * 2];
            }

            stepMaxRadius = 0;
            for (int i = 0; i < stepAgentCount; i++)
            {
                stepAgents[i] = agents[i];
                stepAgentX[i] = agents[i].position.x;
                stepMaxRadius = Math.Max (stepMaxRadius, agents[i].collisionRadius);
            }
            Array.Sort (stepAgentX, stepAgents, 0, stepAgentCount);
        }

        /// <summary>
        /// First index of the step's sorted agents whose x is at least x.
        /// </summary>
        private int FirstAgentFrom (float x)
        {
            int lo = 0, hi = stepAgentCount;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (stepAgentX[mid] < x)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Fills agent.nearbyAgents with at most maxNeighbors other agents whose key, the centre
        /// distance less their radius, is within neighbourDist, by rising key; and
        /// agent.nearbyObstacles with the triangulation's blocking edges and the tree's obstacles
        /// within agentSize.
        /// </summary>
        internal void GetNeighbors (Agent agent, float neighbourDist, float agentSize, int maxNeighbors, TriangulationWorker worker)
        {
            FastList<KeyValuePair<float, Agent>> nearby = agent.nearbyAgents;
            nearby.Clear ();
            Vector2 p = agent.position;
            float reach = neighbourDist + stepMaxRadius;

            for (int i = FirstAgentFrom (p.x - reach); i < stepAgentCount && stepAgentX[i] <= p.x + reach; i++)
            {
                Agent other = stepAgents[i];
                if (other == agent || other.zone != this)
                    continue;

                float key = Vector2.Distance (other.position, p) - other.collisionRadius;
                if (key > neighbourDist)
                    continue;
                if (nearby.count == maxNeighbors && nearby.Last.Key <= key)
                    continue;

                nearby.Add (new KeyValuePair<float, Agent> (key, other));
                for (int j = nearby.count - 1; j > 0 && nearby[j - 1].Key > key; j--)
                {
                    KeyValuePair<float, Agent> n = nearby[j - 1];
                    nearby[j - 1] = nearby[j];
                    nearby[j] = n;
                }
                if (nearby.count > maxNeighbors)
                    nearby.RemoveLast ();
            }

            agent.nearbyObstacles.Clear ();
            mesh.currentTriangulation.GetObstaclesInRange (p, agentSize, agent.nearbyObstacles, worker);
            for (int i = 0; i < treeObstacles.count; i++)
            {
                if (Vector2.Distance (treeCenters[i], p) - treeRadii[i] <= agentSize)
                    agent.nearbyObstacles.Add (treeObstacles[i]);
            }
        }

        /// <summary>
        /// The agent whose centre is nearest the world point, or null when the zone has none.
        /// </summary>
        public void GetNearestAgent (Vector3 point, out Agent agent)
        {
            Vector2 p = WorldToLocal (point);
            float best = float.PositiveInfinity;
            agent = null;
            for (int i = 0; i < agents.count; i++)
            {
                float d = Vector2.SquareDistance (agents[i].position, p);
                if (d < best)
                {
                    best = d;
                    agent = agents[i];
                }
            }
        }

        /// <summary>
        /// Adds to the list, without clearing it, the agents whose centres lie within range of the
        /// world point.
        /// </summary>
        public void GetAgentsInRange (Vector3 point, float range, IList<Agent> result)
        {
            Vector2 p = WorldToLocal (point);
            for (int i = 0; i < agents.count; i++)
            {
                if (Vector2.SquareDistance (agents[i].position, p) <= range * range)
                    result.Add (agents[i]);
            }
        }
        #endregion

        #region Obstacles
        /// <summary>
        /// Attaches the obstacle to the zone whose box holds it and returns that zone (null when
        /// none does). An obstacle already in that zone is left as it is.
        /// </summary>
        public static NavigationZone AddObstacle (Obstacle obstacle)
        {
            if (obstacle.IgnoreObstacle)
                return null;

            NavigationZone zone = NavigationWorld.GetZone (obstacle.WorldPosition);
            if (zone == null)
                return null;

            if (obstacle.Zone != zone)
            {
                if (obstacle.Zone != null)
                    obstacle.Zone.RemoveObstacle (obstacle);
                obstacle.Load (zone);
            }
            if (!obstacle.IsActive)
                zone.InsertObstacle (obstacle);

            return zone;
        }

        /// <summary>
        /// Carves the obstacle into the triangulation when it carves and is stationary or need not
        /// be, from its current pose; otherwise keeps it in the tree.
        /// </summary>
        internal void InsertObstacle (Obstacle obstacle)
        {
            if (obstacle.CarveTriangulation && (obstacle.IsStationary || !obstacle.CarveOnlyStationary))
            {
                if (obstacle.TreeIndex >= 0)
                    RemoveFromTree (obstacle);

                if (obstacle.carvedPolygon == null || obstacle.carvedPolygon.Length != obstacle.NoVertices)
                    obstacle.carvedPolygon = obstacle.GetZonePolygon ();
                else
                    obstacle.GetZonePolygon (obstacle.carvedPolygon);
                obstacle.SetCarve ();
                mesh.InsertObstacle (obstacle);
            }
            else if (obstacle.TreeIndex < 0)
            {
                obstacle.TreeIndex = treeObstacles.count;
                treeObstacles.Add (obstacle);
                treeCenters.Add (obstacle.ZonePosition);
                treeRadii.Add (obstacle.ZoneRadius);
                DirtyObstaclesTree = true;
            }
        }

        /// <summary>
        /// Takes the obstacle out of the triangulation or the tree, whichever holds it.
        /// </summary>
        internal void RemoveObstacle (Obstacle obstacle)
        {
            if (obstacle.IsCarved)
                mesh.RemoveObstacle (obstacle);
            if (obstacle.TreeIndex >= 0)
                RemoveFromTree (obstacle);
        }

        private void RemoveFromTree (Obstacle obstacle)
        {
            int i = obstacle.TreeIndex;
            if (i < treeObstacles.count && treeObstacles[i] == obstacle)
            {
                treeObstacles.QuickRemoveAt (i);
                treeCenters.QuickRemoveAt (i);
                treeRadii.QuickRemoveAt (i);
                if (i < treeObstacles.count)
                    treeObstacles[i].TreeIndex = i;
            }
            obstacle.TreeIndex = -1;
            DirtyObstaclesTree = true;
        }

        private void RefreshObstacleTree ()
        {
            for (int i = 0; i < treeObstacles.count; i++)
            {
                treeCenters[i] = treeObstacles[i].ZonePosition;
                treeRadii[i] = treeObstacles[i].ZoneRadius;
            }
            DirtyObstaclesTree = false;
        }
        #endregion

        #region Paths
        /// <summary>
        /// Queues the agent's pathRequest, served at the end of the step; lower priorities first.
        /// </summary>
        internal void QueuePathRequest (Agent agent, int priority)
        {
            if (queuedAgents.Add (agent))
                pathQueue.Add (priority, agent);
        }

        /// <summary>
        /// Computes each queued request into the agent's newPath, where Agent.UpdatePath picks it
        /// up. Requests cancelled since (Stop, Hold) are dropped; an agent that went to another
        /// zone is queued there.
        /// </summary>
        private void ServePathRequests ()
        {
            while (pathQueue.Count > 0)
            {
                Agent agent = pathQueue.Pop ();
                queuedAgents.Remove (agent);
                if (agent == null || !agent.pathRequestQueued)
                    continue;
                if (agent.zone != this)
                {
                    if (agent.zone != null)
                        agent.zone.QueuePathRequest (agent, 50 + agent.pathfindingQueuePriority);
                    continue;
                }

                Agent.PathRequest request = agent.pathRequest;
                Agent target = request.dynamicTarget;
                Vector2 goal = target == null ? request.goal
                    : target.zone == this ? target.position : (Vector2)WorldToLocal (target.WorldPosition);

                Path path = agent.newPath;
                path.Clear ();
                ComputePath (path, agent.position, goal, agent.collisionRadius);
                path.id = request.pathID;
                path.requestId = request.requestID;
                path.flexGoal = request.flexGoal;
                path.dynamicTarget = target;
                path.stopDistance = request.targetStopDistance;
            }
        }

        /// <summary>
        /// A search that fails outright (Pathfinder throws) leaves the path Invalid.
        /// </summary>
        private void ComputePath (Path path, Vector2 from, Vector2 to, float radius)
        {
            try
            {
                pathfinder.FindPath (path, from, to, radius, mesh.currentTriangulation);
            }
            catch (Exception)
            {
                path.points.Clear ();
                path.status = Path.Status.Invalid;
            }
        }

        /// <summary>
        /// Computes a path at once between two world points.
        /// </summary>
        public Path FindPath (Vector3 from, Vector3 to, float radius)
        {
            Path path = new Path ();
            path.Clear ();
            ComputePath (path, WorldToLocal (from), WorldToLocal (to), radius);
            path.zone = this;
            return path;
        }
        #endregion

        #region Space and queries
        public Vector3 LocalToWorld (Vector3 point)
        {
            return transform.TransformPoint (point);
        }

        public Vector3 WorldToLocal (Vector3 point)
        {
            return transform.InverseTransformPoint (point);
        }

        /// <summary>
        /// True when the world point lies over the zone's ground, at any height.
        /// </summary>
        public bool ContainsPoint (Vector3 point)
        {
            return containsPoint (WorldToLocal (point));
        }

        internal bool containsPoint (Vector3 localPoint)
        {
            return localPoint.x >= 0 && localPoint.x <= size.x && localPoint.z >= 0 && localPoint.z <= size.z;
        }

        /// <summary>
        /// True when a circle on the ground (world) reaches the zone.
        /// </summary>
        public bool ContainsCircle (Vector3 center, float radius)
        {
            return SqrDistanceToPoint (center) <= radius * radius;
        }

        /// <summary>
        /// Squared ground distance from a world point (x, z) to the zone's area; 0 inside it.
        /// </summary>
        public float SqrDistanceToPoint (Vector2 point)
        {
            Vector3 world = new Vector3 (point.x, transform.position.y, point.y);
            Vector3 local = WorldToLocal (world);
            Vector3 clamped = new Vector3 (Math.Clamp (local.x, 0, size.x), local.y, Math.Clamp (local.z, 0, size.z));
            return Vector2.SquareDistance (LocalToWorld (clamped), point);
        }

        /// <summary>
        /// The ground height under a world point, in world space.
        /// </summary>
        public float GetHeight (Vector3 point)
        {
            return GetSurfacePoint (point).y;
        }

        /// <summary>
        /// The sampled ground height under a zone-local point, interpolated between the four
        /// samples around it. Next to an undefined sample the nearest sample is taken as it is, so
        /// points where nothing was hit stay at or below DEFAULT_HEIGHT / 100.
        /// </summary>
        internal float getHeight (Vector2 localPoint)
        {
            HeightMap hm = mesh == null ? heightmap : mesh.heightmap;
            int last = hm.Resolution - 1;
            float fx = Math.Clamp (localPoint.x / hm.dX, 0, last);
            float fz = Math.Clamp (localPoint.y / hm.dY, 0, last);
            int x0 = (int)fx, z0 = (int)fz;
            int x1 = x0 < last ? x0 + 1 : x0, z1 = z0 < last ? z0 + 1 : z0;
            float tx = fx - x0, tz = fz - z0;

            float h00 = hm.GetRawHeight (x0, z0), h10 = hm.GetRawHeight (x1, z0);
            float h01 = hm.GetRawHeight (x0, z1), h11 = hm.GetRawHeight (x1, z1);
            float undefined = HeightMap.DEFAULT_HEIGHT / 100f;
            if (h00 <= undefined || h10 <= undefined || h01 <= undefined || h11 <= undefined)
                return hm.GetRawHeight (tx < 0.5f ? x0 : x1, tz < 0.5f ? z0 : z1);

            return (h00 * (1 - tx) + h10 * tx) * (1 - tz) + (h01 * (1 - tx) + h11 * tx) * tz;
        }

        /// <summary>
        /// The zone-local point on the ground under a zone-local ground point.
        /// </summary>
        internal Vector3 getVector3 (Vector2 localPoint)
        {
            return localPoint.ToVector3 (getHeight (localPoint));
        }

        /// <summary>
        /// The world point on the ground under (or above) a world point.
        /// </summary>
        public Vector3 GetSurfacePoint (Vector3 point)
        {
            return LocalToWorld (getVector3 (WorldToLocal (point)));
        }

        /// <summary>
        /// The nearest walkable world point with room for the radius, on the ground.
        /// </summary>
        public Vector3 GetMeshPoint (Vector3 point, float radius)
        {
            Vector2 local = mesh.currentTriangulation.QueryPoint (WorldToLocal (point), radius);
            return LocalToWorld (getVector3 (local));
        }

        /// <summary>
        /// True when a circle of the radius at the world point touches unwalkable ground or lies
        /// off the zone.
        /// </summary>
        public bool QueryCollision (Vector3 point, float radius)
        {
            return mesh.currentTriangulation.IsPointColliding (WorldToLocal (point), radius);
        }

        /// <summary>
        /// True when the straight line between two zone-local points stays on walkable ground.
        /// </summary>
        internal bool queryVisibility (Vector2 from, Vector2 to, TriangulationWorker worker)
        {
            return mesh.currentTriangulation.QueryVisibility (from, to, worker);
        }

        /// <summary>
        /// True when a circle of the radius can slide straight between two world points on walkable
        /// ground.
        /// </summary>
        public bool QueryMovement (Vector3 from, Vector3 to, float radius, TriangulationWorker worker)
        {
            return mesh.currentTriangulation.QueryFullVisibility (WorldToLocal (from), WorldToLocal (to), radius, worker);
        }
        #endregion

        #region Baking
        /// <summary>
        /// Casts a ray down through the box at every sample against the colliders in layers. Hits
        /// give zone-local heights; samples where nothing is hit keep DEFAULT_HEIGHT.
        /// </summary>
        private HeightMap SampleHeightMap ()
        {
            HeightMap hm = new HeightMap (heightmapResolution, size);
            Vector3 down = transform.TransformDirection (Vector3.down);
            float distance = transform.TransformVector (new Vector3 (0, size.y, 0)).magnitude * 1.0001f + 0.0001f;
            float dx = hm.dX, dz = hm.dY;

            for (int z = 0; z < hm.Resolution; z++)
            {
                for (int x = 0; x < hm.Resolution; x++)
                {
                    Ray ray = new Ray (LocalToWorld (new Vector3 (x * dx, size.y, z * dz)), down);
                    RaycastHit hit;
                    if (Physics.Raycast (ray, out hit, distance, layers))
                        hm.SetHeight (x, z, WorldToLocal (hit.point).y);
                }
            }
            return hm;
        }
        #endregion
    }
}
