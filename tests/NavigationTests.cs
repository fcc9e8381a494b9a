/*
 * Tests that drive the navigation toolkit through a running scene and check the results through
 * NavigationWorld, the zone and the agents. Most tests first call Start, which sets up the host
 * and the ground zone they use, and then advance time with host.Frames, directly or through
 * RunUntil. The last three tests build their own scene instead: Simulation.Reset, then boxes and
 * NewZone zones, then Simulation.StartScene, advancing with Simulation.Frame. AddZone adds a
 * second zone on a raised platform to a running scene. Flat and LengthOf turn positions and paths
 * into distances the assertions can bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NavAI;
using Player;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using V2 = NavAI.Vector2;

namespace Tests
{
    /// <summary>
    /// The navigation toolkit through the player's `complete` scene: one test a job (bake, world
    /// queries, destinations, following, direct control, avoidance, moving obstacles, shapes,
    /// settings, drawing), then the rules those rest on.
    /// </summary>
    public class NavigationTests
    {
        /// <summary>
        /// Set by Start and used by every scene test to advance frames; the tests that call
        /// Simulation.Reset never touch it.
        /// </summary>
        private Host host;
        /// <summary>
        /// The scene's ground zone, read in Start; tests change its settings and read its counts
        /// directly.
        /// </summary>
        private NavigationZone zone;

        private void Start()
        {
            // Starts the "complete" scene; Start must run before any test reads host or zone.
            host = Host.Start("complete");
            // The demo's controllers stay off: these tests move the agents and obstacles themselves.
            foreach (MonoBehaviour demo in Object.FindObjectsOfType<MonoBehaviour>())
                if (demo is CompleteSceneController || demo is ObstacleController)
                    demo.enabled = false;
            // Index 0 is taken to be the scene's ground zone; a zone added later by AddZone is
            // expected at index 1, which the request-cancelling test checks after destroying it.
            zone = NavigationWorld.GetZone(0);
        }

        private static T Named<T>(string name) where T : Component
        {
            // Single throws when no component or more than one component of type T has this name,
            // so a renamed or duplicated scene object fails here instead of in a later assertion.
            return Object.FindObjectsOfType<T>().Single(c => c.name == name);
        }

        /// <summary>
        /// Runs frames until the condition holds (at most max). With sleep, each frame waits a
        /// little, so a re-triangulation on a thread-pool thread has real time to finish (the pool
        /// may first have to grow while the test runner holds its threads).
        /// </summary>
        private bool RunUntil(Func<bool> condition, int max, bool sleep = false)
        {
            // The condition is checked before each frame, so a condition already true costs no
            // frame. With max = 2 the order is check, frame, check, frame, final check: at most
            // max frames and max + 1 checks.
            for (int i = 0; i < max; i++)
            {
                if (condition())
                    return true;
                host.Frames(1);
                if (sleep)
                    System.Threading.Thread.Sleep(5);
            }
            // One last check after the final frame, so a condition that turns true on frame max
            // still passes.
            return condition();
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Height is dropped, so an agent standing on the platform at about y = 5.2 can be
            // compared with a goal written at y = 0.
            return new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
        }

        private static float LengthOf(Path path)
        {
            // The length is the sum of the straight segments between consecutive points; a path of
            // fewer than two points has length 0.
            Path.Point[] p = path.LocalPoints;
            float length = 0f;
            for (int i = 1; i < p.Length; i++)
                length += V2.Distance(p[i - 1].point, p[i].point);
            return length;
        }

        /// <summary>A zone whose fields are set before it wakes (and bakes).</summary>
        private static NavigationZone AddZone(Vector3 position, Vector3 size)
        {
            var go = new GameObject("Upper Zone");
            // The object starts inactive so the fields below are set before the component wakes;
            // SetActive(true) at the end then bakes with these values.
            go.SetActive(false);
            go.transform.position = position;
            var z = go.AddComponent<NavigationZone>();
            z.size = size;
            z.tilemapResolution = 16;
            z.heightmapResolution = 33;
            // A layer mask with only the ground layer's bit set.
            z.layers = 1 << Scenes.GroundLayer;
            go.SetActive(true);
            return z;
        }

        // === Jobs ===

        [Fact]
        public void BakeMakesWallsPillarsPondAndPenWallsUnwalkableAndOpenGroundWalkable()
        {
            Start();

            // The bake must have produced some mesh before any collision answer means anything.
            Assert.True(zone.TriangleCount > 0 && zone.VertexCount > 0);
            Assert.True(NavigationWorld.QueryCollision(new Vector3(32f, 0f, 20f), 0.1f));   // Wall 1
            Assert.True(NavigationWorld.QueryCollision(new Vector3(20f, 0f, 44f), 0.1f));   // Wall 2, heightmap carving
            Assert.True(NavigationWorld.QueryCollision(new Vector3(44f, 0f, 40f), 0.1f));   // Pillar 1
            Assert.True(NavigationWorld.QueryCollision(new Vector3(10f, 0f, 54f), 0.1f));   // Pond, triangulation carving
            Assert.True(NavigationWorld.QueryCollision(new Vector3(57f, 0f, 52f), 0.1f));   // Pen wall
            // Open ground must be clear even for radius 0.5, not just for a point.
            Assert.False(NavigationWorld.QueryCollision(new Vector3(32f, 0f, 10f), 0.5f));
            Assert.False(NavigationWorld.QueryCollision(new Vector3(8f, 0f, 30f), 0.5f));
            Assert.False(NavigationWorld.QueryCollision(new Vector3(57f, 0f, 57f), 0.5f));  // inside the pen
            // A point outside every zone counts as blocked.
            Assert.True(NavigationWorld.QueryCollision(new Vector3(70f, 0f, 10f), 0.5f));   // off every zone
        }

        [Fact]
        public void WorldQueriesAnswerFromTheZoneUnderThePoint()
        {
            Start();

            // The straight line along x = 32 from z = 10 to z = 30 crosses Wall 1, so it is not
            // visible; the line along x = 8 is.
            Assert.False(NavigationWorld.QueryVisibility(new Vector3(32f, 0f, 10f), new Vector3(32f, 0f, 30f)));
            Assert.True(NavigationWorld.QueryVisibility(new Vector3(8f, 0f, 10f), new Vector3(8f, 0f, 30f)));
            Assert.True(NavigationWorld.QueryMovement(new Vector3(8f, 0f, 30f), new Vector3(8f, 0f, 40f), 0.5f));
            // Radius 2 along z = 18 from x = 16 to x = 48 does not fit past Wall 1.
            Assert.False(NavigationWorld.QueryMovement(new Vector3(16f, 0f, 18f), new Vector3(48f, 0f, 18f), 2f));

            // Both calls drop the point onto the ground at height 0 whatever its y.
            Assert.Equal(new Vector3(10f, 0f, 10f), NavigationWorld.GetSurfacePoint(new Vector3(10f, 7f, 10f)));
            Assert.Equal(0f, NavigationWorld.GetHeight(new Vector3(10f, 3f, 10f)));

            // A point inside Wall 1 is pushed out. The result must clear radius 0.49 and lie at
            // least 0.99 from z = 20, so the point left the wall across its side.
            Vector3 meshPoint = NavigationWorld.GetMeshPoint(new Vector3(32f, 0f, 20f), 0.5f);
            Assert.False(NavigationWorld.QueryCollision(meshPoint, 0.49f));
            Assert.True(MathF.Abs(meshPoint.z - 20f) >= 0.99f);

            // The straight line is 20 long, so a path longer than 25 shows that it goes around
            // Wall 1 instead of through it.
            Path path = NavigationWorld.FindPath(new Vector3(32f, 0f, 10f), new Vector3(32f, 0f, 30f), 0.5f);
            Assert.True(path.IsReady);
            Assert.True(LengthOf(path) > 25f);

            Agent nearest;
            NavigationWorld.GetNearestAgent(new Vector3(13f, 0f, 9f), out nearest);
            Assert.Equal("Agent 2", nearest.name);
            var inRange = new List<Agent>();
            // Names are sorted before the comparison, so the order in which the query fills the
            // list does not matter.
            NavigationWorld.GetAllAgentsInRange(new Vector3(12f, 0f, 8f), 4.5f, inRange);
            Assert.Equal(new[] { "Agent 1", "Agent 2", "Agent 3" }, inRange.Select(a => a.name).OrderBy(n => n));

            // A platform over Wall 1 at height 5, with a second zone standing on it.
            Scenes.Box("Platform", new Vector3(32f, 4.75f, 20f), new Vector3(16f, 0.5f, 12f));
            // The box is 0.5 thick and centred at y = 4.75, so its top is at y = 5, where the new
            // zone stands. (24, 14) plus half of (16, 12) gives (32, 20), the platform's centre.
            NavigationZone upper = AddZone(new Vector3(24f, 5f, 14f), new Vector3(16f, 4f, 12f));
            // The zone is picked by the point's height as well as its x and z: y = 5.2 gives the
            // upper zone and y = 0.2 the ground zone below it.
            Assert.Same(upper, NavigationWorld.GetZone(new Vector3(32f, 5.2f, 20f)));
            Assert.Same(zone, NavigationWorld.GetZone(new Vector3(32f, 0.2f, 10f)));
            Assert.Equal(5f, NavigationWorld.GetHeight(new Vector3(32f, 5.5f, 20f)), 3);
            Assert.False(NavigationWorld.QueryCollision(new Vector3(32f, 5.2f, 20f), 0.5f));
            // Under the platform the ground zone still answers, and Wall 1 there still blocks.
            Assert.True(NavigationWorld.QueryCollision(new Vector3(32f, 0.2f, 20f), 0.5f));
            Assert.True(NavigationWorld.QueryVisibility(new Vector3(26f, 5.2f, 16f), new Vector3(38f, 5.2f, 24f)));
        }

        [Fact]
        public void AgentSentToAPointArrivesAndAnUnreachablePointEndsAsTheSettingsSay()
        {
            Start();
            Agent agent = Named<Agent>("Agent 1");
            int reached = 0;
            // The counter records that the arrival event fired; RunUntil waits on it.
            agent.OnReachDestination += a => reached++;

            var goal = new Vector3(8f, 0f, 16f);
            agent.SetDestination(goal, 1f);
            Assert.True(RunUntil(() => reached > 0, 600));
            // The stop distance is 1, so the agent ends about 1 from the goal, not on it.
            Assert.InRange(Flat(agent.WorldPosition, goal), 0.9f, 1.01f);
            Assert.True(agent.IsIdle);

            // Inside the closed pen: by default the agent goes to the nearest reachable point,
            // just outside the pen's south wall.
            Agent other = Named<Agent>("Agent 4");
            bool failed = false;
            other.OnPathFailure += a => failed = true;
            other.SetDestination(new Vector3(57f, 0f, 57f));
            // The agent starts idle, so without these frames RunUntil would return at once before
            // the agent had left.
            host.Frames(5);
            Assert.True(RunUntil(() => other.IsIdle, 1200));
            Assert.InRange(other.WorldPosition.z, 49.5f, 51.51f);
            Assert.InRange(other.WorldPosition.x, 56f, 58f);
            Assert.False(failed);

            // Without the search for impossible goals the path is invalid and the agent stays.
            zone.settings.pfSearchImpossiubleGoals = false;
            Vector3 before = other.WorldPosition;
            other.SetDestination(new Vector3(57f, 0f, 57f));
            host.Frames(10);
            Assert.True(other.Path.IsInvalid);
            Assert.True(other.IsIdle);
            // A failed path leaves the agent exactly where it was.
            Assert.Equal(before, other.WorldPosition);
        }

        [Fact]
        public void AgentFollowsAnotherAgentToItsStopDistance()
        {
            Start();
            Agent leader = Named<Agent>("Agent 1");
            Agent follower = Named<Agent>("Agent 3");
            Agent immediate = Named<Agent>("Agent 4");

            int reached = 0;
            follower.OnReachDestination += a => reached++;
            follower.SetDestination(leader, 1f);
            leader.SetDestination(new Vector3(8f, 0f, 30f));
            // The immediate call computes the path in the same call, so Path is ready with no
            // frame run, unlike SetDestination.
            immediate.SetDestinationImmediate(leader, 1f);
            Assert.True(immediate.Path.IsReady);
            host.Frames(1200);

            Assert.True(Flat(leader.WorldPosition, new Vector3(8f, 0f, 30f)) < 0.01f);
            // Surfaces 1 apart: the radii (0.5 each) plus the stop distance.
            Assert.InRange(Flat(follower.WorldPosition, leader.WorldPosition), 1.5f, 2.2f);
            Assert.InRange(Flat(immediate.WorldPosition, leader.WorldPosition), 1.5f, 3f);
            // A follower of a moving target stays active after its arrival events.
            Assert.False(follower.IsIdle);
            Assert.True(reached > 0);

            // On a moved zone, an immediate goal's automatic repaths still lead to it.
            Scenes.Box("Platform", new Vector3(32f, 4.75f, 20f), new Vector3(16f, 0.5f, 12f));
            AddZone(new Vector3(24f, 5f, 14f), new Vector3(16f, 4f, 12f));
            immediate.SetPosition(new Vector3(26f, 5.2f, 16f));
            immediate.SetDestinationImmediate(new Vector3(38f, 5.2f, 24f));
            host.Frames(600);
            // On the upper zone the automatic repaths still end at the goal; Flat ignores the
            // platform height.
            Assert.True(Flat(immediate.WorldPosition, new Vector3(38f, 0f, 24f)) < 0.01f);
        }

        [Fact]
        public void DirectControlSteersStopsHoldsAndPlacesTheAgent()
        {
            Start();
            Agent agent = Named<Agent>("Agent 5");
            Vector3 start = agent.WorldPosition;

            // The requested speed is 10 (6 and 8), but the agent moves at no more than about 3.
            // The ratio 8 / 6 ≈ 1.33 should show up in the displacement, with slack for steering.
            agent.SetDesiredVelocity(new Vector3(-6f, 0f, 8f));
            host.Frames(30);
            Assert.InRange(agent.CurrentSpeed, 2.9f, 3.0001f);
            Vector3 moved = agent.WorldPosition - start;
            Assert.InRange(moved.z / -moved.x, 1.2f, 1.45f);

            agent.SetDesiredVelocity(Vector3.zero);
            // A set velocity of 5 is kept even though it is above the about 3 reached with a
            // desired velocity.
            agent.SetVelocity(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, -1f));
            host.Frames(10);
            Assert.Equal(5f, agent.CurrentSpeed, 3);
            Assert.True(agent.HasExternalVelocity);

            // StopVelocity brings the speed to exactly 0 and leaves the agent idle.
            agent.StopVelocity();
            host.Frames(5);
            Assert.Equal(0f, agent.CurrentSpeed);
            Assert.True(agent.IsIdle);

            agent.SetDestination(new Vector3(40f, 0f, 30f));
            host.Frames(30);
            // Hold freezes the agent mid-path in the Inactive state, so its position is unchanged
            // 30 frames later.
            agent.Hold();
            Vector3 held = agent.WorldPosition;
            host.Frames(30);
            Assert.Equal(Agent.State.Inactive, agent.AgentState);
            Assert.Equal(held, agent.WorldPosition);

            // Into Wall 1: snapped out onto walkable ground with room for the radius.
            agent.SetPosition(new Vector3(32f, 0f, 20.2f));
            Assert.False(NavigationWorld.QueryCollision(agent.WorldPosition, 0.49f));
            Assert.True(Flat(agent.WorldPosition, new Vector3(32f, 0f, 20.2f)) < 1.5f);

            // Placed while idle on a moved zone, it stays: that is its idle spot.
            agent.Stop();
            Scenes.Box("Platform", new Vector3(32f, 4.75f, 20f), new Vector3(16f, 0.5f, 12f));
            NavigationZone upper = AddZone(new Vector3(24f, 5f, 14f), new Vector3(16f, 4f, 12f));
            // With returnToIdle on, the agent goes back to its idle spot. Since it was placed
            // while idle, that spot is the placed point, so it stays put.
            upper.settings.agentReturnToIdle = true;
            agent.SetPosition(new Vector3(30f, 5.2f, 18f));
            host.Frames(60);
            Assert.True(Flat(agent.WorldPosition, new Vector3(30f, 0f, 18f)) < 0.01f);
        }

        [Fact]
        public void AgentsCrossingHeadOnNeverOverlapAndBothArrive()
        {
            Start();
            Agent a = Named<Agent>("Agent 4");
            Agent b = Named<Agent>("Agent 5");
            // The two agents start 16 apart on z = 30 and head for each other's start.
            a.SetPosition(new Vector3(42f, 0f, 30f));
            b.SetPosition(new Vector3(58f, 0f, 30f));
            int arrived = 0;
            a.OnReachDestination += x => arrived++;
            b.OnReachDestination += x => arrived++;
            a.SetDestination(new Vector3(58f, 0f, 30f));
            b.SetDestination(new Vector3(42f, 0f, 30f));

            float closest = float.PositiveInfinity;
            // The loop ends early once both arrival events fire; closest records the smallest gap
            // seen in any frame.
            for (int i = 0; i < 900 && arrived < 2; i++)
            {
                host.Frames(1);
                closest = Mathf.Min(closest, Flat(a.WorldPosition, b.WorldPosition));
            }

            Assert.Equal(2, arrived);
            // Agents are 0.5 in radius (0.5 each, as noted in the following test), so 0.95 allows
            // only a small overlap.
            Assert.True(closest >= 0.95f, "closest " + closest);
            Assert.True(Flat(a.WorldPosition, new Vector3(58f, 0f, 30f)) < 0.1f);
            Assert.True(Flat(b.WorldPosition, new Vector3(42f, 0f, 30f)) < 0.1f);
        }

        [Fact]
        public void MovingObstacleThatStopsIsCarvedAndAgentsPathAroundIt()
        {
            Start();
            CircleObstacle obstacle = Named<CircleObstacle>("Moving Obstacle 1");
            // Two frames are enough for the stationary obstacle to be carved.
            host.Frames(2);
            Assert.True(obstacle.IsCarved);

            // Moving: taken out of the triangulation once it is past moveThreshold.
            for (int i = 0; i < 60; i++)
            {
                // The obstacle moves 0.1 a frame for 60 frames, 6 in all along z.
                obstacle.transform.position += new Vector3(0f, 0f, 0.1f);
                host.Frames(1);
            }
            Assert.False(obstacle.IsCarved);
            Assert.True(obstacle.IsActive);
            // The zone version is recorded before re-carving, so the later check can prove the
            // mesh was rebuilt.
            int version = zone.Version;
            // (40, 8) is the obstacle's start, the centre of its ring in the shapes test. Once the
            // uncarved mesh is rebuilt there, the spot is clear; sleep gives the pool thread time
            // to run.
            Assert.True(RunUntil(() => !NavigationWorld.QueryCollision(new Vector3(40f, 0f, 8f), 0.1f), 1000, true));
            // The triangle count is taken while the obstacle is out of the mesh.
            int triangles = zone.TriangleCount;

            // Still for timeToStationary (1 s): carved where it stands.
            Assert.True(RunUntil(() => NavigationWorld.QueryCollision(obstacle.WorldPosition, 0.1f), 1000, true));
            Assert.True(obstacle.IsCarved);
            Assert.True(zone.Version > version);
            Assert.NotEqual(triangles, zone.TriangleCount);

            Vector3 p = obstacle.WorldPosition;
            Path path = NavigationWorld.FindPath(p + new Vector3(0f, 0f, -4f), p + new Vector3(0f, 0f, 4f), 0.5f);
            Assert.True(path.IsReady);
            // The straight line through the obstacle is 8 long, so more than 8.5 shows a detour
            // around it.
            Assert.True(LengthOf(path) > 8.5f);
        }

        [Fact]
        public void ObstacleShapesGiveZoneAndWorldPolygonsAndDraw()
        {
            Start();
            CircleObstacle circle = Named<CircleObstacle>("Moving Obstacle 1");
            PolygonObstacle pond = Named<PolygonObstacle>("Pond");
            host.Frames(1);

            V2[] ring = circle.GetZonePolygon();
            // The circle becomes 8 vertices, each 1 from the centre (40, 8).
            Assert.Equal(8, ring.Length);
            foreach (V2 v in ring)
                Assert.Equal(1f, V2.Distance(v, new V2(40f, 8f)), 3);
            Vector3[] world = circle.GetWorldPolygon();
            for (int i = 0; i < 8; i++)
                Assert.Equal(0f, V2.Distance(ring[i], (V2)world[i]), 3);

            // The triangle's zone vertices come back in the order checked.
            Assert.Equal(new[] { new V2(7f, 52f), new V2(13f, 52f), new V2(10f, 57f) }, pond.GetZonePolygon());
            Assert.Equal(new V2(13f, 52f), (V2)pond.GetWorldPolygon()[1]);
            Assert.Equal(MathF.Sqrt(13f), pond.ZoneRadius, 3);

            // A rectangle is the unit square around its position, scaled by its transform.
            var crate = new GameObject("Crate");
            crate.transform.position = new Vector3(30f, 0f, 30f);
            crate.transform.localScale = new Vector3(2f, 1f, 4f);
            RectangleObstacle rectangle = crate.AddComponent<RectangleObstacle>();
            // Position (30, 30) with scale (2, 1, 4) gives x from 29 to 31 and z from 28 to 32.
            rectangle.Load(zone);
            Assert.Equal(new[] { new V2(29f, 28f), new V2(31f, 28f), new V2(31f, 32f), new V2(29f, 32f) }, rectangle.GetZonePolygon());
            // Its own angle adds to its transform's in the world.
            crate.transform.rotation = Quaternion.Euler(0f, 10f, 0f);
            // The obstacle's own angle of 30 plus the transform's 10 gives 40.
            rectangle.EditorSetup(V2.Zero, 30f, new V2(1f, 1f), null, ObstacleType.Dynamic, CarveType.DontCarve, 0.5f, 1f, true);
            Assert.Equal(40f, rectangle.WorldAngle, 3);

            // With the zone's own drawing off, the frame's lines are the pond's outline.
            zone.settings.meshRenderMode = zone.settings.agentRenderMode = Settings.RenderMode.Editor;
            pond.Draw(Color.green);
            host.Frames(1);
            Assert.Equal(3, GL.LastFrameLines.Count);
            // The vertex (13, 52) appears as a line start at y = 0.
            Assert.Contains(GL.LastFrameLines, l => l.from == new Vector3(13f, 0f, 52f));
        }

        [Fact]
        public void SettingsResetRestoresTheDefaultsGroupByGroup()
        {
            var settings = ScriptableObject.CreateInstance<Settings>();
            var defaults = ScriptableObject.CreateInstance<Settings>();
            // Fields from several groups are changed so that each reset can be checked against the
            // group it covers.
            settings.rvoTimeHorizon = 3f;
            settings.agentMaxSpeed = 1f;
            settings.agentReturnToIdle = true;
            settings.pfGiveUpIfNoProgress = true;
            settings.pfAIFrequency = 3;
            settings.debugLogMessages = false;
            settings.meshDrawColor = Color.green;
            settings.agentDrawMode = Settings.AgentDrawMode.CircleAndArrow;

            settings.ResetRvoSettings();
            Assert.Equal(1f, settings.rvoTimeHorizon);
            // agentMaxSpeed, set to 1 above, must still be 1 after only the RVO group is reset.
            Assert.Equal(1f, settings.agentMaxSpeed);

            settings.ResetAllSettings();
            // Every public field is compared with a fresh instance, so a field that any reset
            // misses fails here.
            foreach (var field in typeof(Settings).GetFields())
                Assert.Equal(field.GetValue(defaults), field.GetValue(settings));
        }

        [Fact]
        public void ZoneDrawsItsMeshAndAgentsAsTheRenderSettingsSay()
        {
            Start();
            host.Frames(1);
            int all = GL.LastFrameLines.Count;
            // An edge borders at most two triangles, so T triangles give at least 3T/2 edges. The
            // count must exceed that bound.
            Assert.True(all > 3 * zone.TriangleCount / 2);

            zone.settings.meshRenderMode = Settings.RenderMode.Editor;
            host.Frames(1);
            int agentsOnly = GL.LastFrameLines.Count;
            // With the mesh off, the remaining lines come from the agents alone.
            Assert.True(agentsOnly > 0 && agentsOnly < all);

            zone.settings.agentRenderMode = Settings.RenderMode.Editor;
            host.Frames(1);
            Assert.Empty(GL.LastFrameLines);

            Agent agent = Named<Agent>("Agent 1");
            agent.SetDestination(new Vector3(8f, 0f, 30f));
            host.Frames(3);
            // Drawing a path directly still produces lines while both render modes are off.
            agent.Path.Draw(ColorRGB.darkGreen, agent);
            host.Frames(1);
            Assert.NotEmpty(GL.LastFrameLines);
        }

        // === Rules the jobs rest on ===

        [Fact]
        public void NeighboursAreOtherAgentsByRisingKeyCappedAndWithinReach()
        {
            Start();
            Agent agent = Named<Agent>("Agent 2");
            // The larger radius changes Agent 3's key.
            Named<Agent>("Agent 3").collisionRadius = 1f;
            host.Frames(2);

            // Range 10 with a cap of 2: the two entries come back in rising key order, 3 then 3.5.
            zone.GetNeighbors(agent, 10f, 1f, 2, null);
            Assert.Equal(new[] { "Agent 3", "Agent 1" }, agent.nearbyAgents.Select(p => p.Value.name));
            Assert.Equal(new[] { 3f, 3.5f }, agent.nearbyAgents.Select(p => p.Key));

            // With range 3.2, key 3 is within reach and key 3.5 is not, so one neighbour remains.
            zone.GetNeighbors(agent, 3.2f, 1f, 12, null);
            Assert.Single(agent.nearbyAgents);

            // Close to Wall 1: its edges come in as segments.
            agent.SetPosition(new Vector3(32f, 0f, 18.8f));
            host.Frames(1);
            zone.GetNeighbors(agent, 10f, 1f, 12, null);
            Assert.Contains(agent.nearbyObstacles, o => o is SegmentObstacle);
        }

        [Fact]
        public void MovingObstaclesAreAvoidedFromTheTreeAndLeaveWithTheirZone()
        {
            Start();
            CircleObstacle obstacle = Named<CircleObstacle>("Moving Obstacle 2");
            int count = zone.ObstacleCount;
            for (int i = 0; i < 20; i++)
            {
                // The obstacle moves 0.1 a frame for 20 frames, 2 along x, which leaves it
                // uncarved.
                obstacle.transform.position += new Vector3(0.1f, 0f, 0f);
                host.Frames(1);
            }
            Assert.False(obstacle.IsCarved);

            Agent agent = Named<Agent>("Agent 1");
            // The agent is 1.8 from the moving obstacle, within the neighbour range of 10.
            agent.SetPosition(obstacle.WorldPosition + new Vector3(-1.8f, 0f, 0f));
            zone.GetNeighbors(agent, 10f, 1f, 12, null);
            Assert.Contains(obstacle, agent.nearbyObstacles);

            // x = 80 lies beyond the zone; a point at x = 70 already counts as off every zone in
            // the bake test.
            obstacle.transform.position = new Vector3(80f, 0.5f, 30f);
            host.Frames(3);
            Assert.Null(obstacle.Zone);
            Assert.False(obstacle.IsActive);
            Assert.Equal(count - 1, zone.ObstacleCount);
        }

        [Fact]
        public void RequestsCancelledBeforeTheStepAreDroppedAndAgentsLeaveWithTheirObjects()
        {
            Start();
            Agent agent = Named<Agent>("Agent 1");
            Vector3 start = agent.WorldPosition;
            agent.SetDestination(new Vector3(8f, 0f, 30f));
            // Stop in the same frame as the request, so the request is dropped before any step
            // runs.
            agent.Stop();
            host.Frames(30);
            Assert.Equal(start, agent.WorldPosition);
            Assert.True(agent.Path.IsEmpty);

            // Disabling an agent takes it out of its zone's count at once, and enabling puts it
            // back, with no frame between.
            agent.enabled = false;
            Assert.Equal(4, zone.AgentCount);
            agent.enabled = true;
            Assert.Equal(5, zone.AgentCount);

            Scenes.Box("Platform", new Vector3(32f, 4.75f, 20f), new Vector3(16f, 0.5f, 12f));
            NavigationZone upper = AddZone(new Vector3(24f, 5f, 14f), new Vector3(16f, 4f, 12f));
            // Moving onto the platform moves the agent from the ground zone's count to the upper
            // zone's.
            agent.SetPosition(new Vector3(32f, 5.2f, 20f));
            Assert.Same(upper, agent.Zone);
            Assert.Equal(4, zone.AgentCount);
            Assert.Equal(1, upper.AgentCount);

            Object.Destroy(upper.gameObject);
            host.Frames(1);
            // One frame after destruction, index 1 no longer names a zone.
            Assert.Null(NavigationWorld.GetZone(1));
        }

        [Fact]
        public void ASearchThatFailsOutrightLeavesThePathInvalidAndTheAgentTakesItsNextDestination()
        {
            Simulation.Reset(0);
            // The ground is 32 square with its top at y = 0, covering x 100 to 132 and z 0 to 32,
            // the same area as the zone below.
            Scenes.Box("Ground", new Vector3(116f, -0.5f, 16f), new Vector3(32f, 1f, 32f));
            // Pillars close enough that the narrow-passage fallback goes past its depth.
            var rnd = new System.Random(7);
            for (int i = 0; i < 60; i++)
            {
                var centre = new Vector3(101f + 30f * (float)rnd.NextDouble(), 1.5f, 1f + 30f * (float)rnd.NextDouble());
                Scenes.Box("Pillar", centre, new Vector3(0.5f + 3f * (float)rnd.NextDouble(), 3f, 0.5f + 3f * (float)rnd.NextDouble()));
            }
            NewZone(new Vector3(100f, 0f, 0f), new Vector3(32f, 4f, 32f));
            Simulation.StartScene();
            Agent agent = Scenes.NavAgent("Agent", new Vector3(101f, 0f, 1f));
            // With this exact radius and these positions the search fails; it must fail with an
            // invalid path and no logged error.
            agent.collisionRadius = 0.9876811f;
            agent.SetPosition(new Vector3(119.87471f, 0f, 31.263609f));

            agent.SetDestination(new Vector3(115.306046f, 0f, 0.31893027f));
            for (int i = 0; i < 5; i++)
                Simulation.Frame();
            Assert.Empty(Simulation.Errors);
            Assert.True(agent.Path.IsInvalid);

            // After the failure, a smaller agent crossing the whole area must still reach its
            // goal, so the failed search leaves nothing behind that blocks the next one.
            agent.collisionRadius = 0.5f;
            agent.SetPosition(new Vector3(101f, 0f, 1f));
            agent.SetDestination(new Vector3(131f, 0f, 31f));
            for (int i = 0; i < 1200; i++)
                Simulation.Frame();
            Near.Equal(new Vector3(131f, 0f, 31f), agent.WorldPosition, 0.01f);
        }

        [Fact]
        public void NearestAgentOfTheWorldPassesOverAZoneWithoutAgents()
        {
            Simulation.Reset(0);
            Scenes.Box("Ground", new Vector3(40f, -0.5f, 10f), new Vector3(80f, 1f, 20f));
            // Two zones side by side, x 0 to 40 and x 40 to 80; only the first gets an agent.
            NewZone(Vector3.zero, new Vector3(40f, 10f, 20f));
            NewZone(new Vector3(40f, 0f, 0f), new Vector3(40f, 10f, 20f));
            Simulation.StartScene();
            Agent only = Scenes.NavAgent("Agent", new Vector3(10f, 0f, 10f));

            Agent nearest;
            // The query point lies in the empty second zone, and the answer must still be the
            // agent from the first zone.
            NavigationWorld.GetNearestAgent(new Vector3(60f, 0f, 10f), out nearest);
            Assert.Same(only, nearest);
        }

        [Fact]
        public void AnAgentPlacedWhereNoZoneIsStandsAtThatPoint()
        {
            Simulation.Reset(0);
            Simulation.StartScene();
            Agent agent = Scenes.NavAgent("Agent", new Vector3(5f, 0f, 7f));
            // With no zone under it, the agent stays exactly where it was placed.
            Assert.Null(agent.Zone);
            Assert.Equal(new Vector3(5f, 0f, 7f), agent.transform.position);
            Object.Destroy(agent.gameObject);
            // A frame after the zoneless agent is destroyed must log no errors.
            Simulation.Frame();
            Assert.Empty(Simulation.Errors);
        }

        /// <summary>A zone over the ground layer, in a scene still being built.</summary>
        private static void NewZone(Vector3 position, Vector3 size)
        {
            // The object stays active, unlike in AddZone; the zone is built together with the
            // scene before Simulation.StartScene.
            var go = new GameObject("Zone");
            go.transform.position = position;
            var z = go.AddComponent<NavigationZone>();
            z.size = size;
            z.layers = 1 << Scenes.GroundLayer;
        }
    }
}
