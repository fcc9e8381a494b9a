using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NavAI;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// The demo scripts through the player's scenes and input scripts: the complete scene's
    /// controller, menu, statistics, obstacle drift and bunnies, and the mouse and wasd scenes.
    /// </summary>
    public class DemoTests
    {
        private Host host;
        private CompleteSceneController scene;

        /// <summary>The complete scene after its first frame; idle mode on (no wandering) unless asked.</summary>
        private void Start(bool wander = false)
        {
            host = Host.Start("complete");
            // I tapped within the first frame: idle mode is on before any agent picks a target.
            host.Run(wander ? "frames 1" : "down I\nup I\nframes 1");
            scene = Object.FindObjectOfType<CompleteSceneController>();
        }

        private static T Named<T>(string name) where T : Component
        {
            return Object.FindObjectsOfType<T>().Single(c => c.name == name);
        }

        /// <summary>
        /// The pointer over a ground point: the camera looks straight down from (32, 50, 32) with
        /// orthographic size 32 on a 1440 x 900 screen, 14.0625 pixels a unit.
        /// </summary>
        private static string Mouse(float x, float z)
        {
            return string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}\n", 720f + (x - 32f) * 14.0625f, 450f + (z - 32f) * 14.0625f);
        }

        /// <summary>A key held for that many frames, released, and one frame more.</summary>
        private static string Press(string key, int frames = 1)
        {
            return "down " + key + "\nframes " + frames + "\nup " + key + "\nframes 1\n";
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
        }

        private static Material Body(Agent agent)
        {
            return agent.transform.Find("Zombunny").GetComponent<SkinnedMeshRenderer>().material;
        }

        private static bool Highlighted(Agent agent)
        {
            return Body(agent).GetColor("_EmissionColor").Equals(Scenes.SelectionColor * 2f);
        }

        // === CompleteSceneController ===

        [Fact]
        public void NumberKeysCreateAgentsAtTheMouseAndCThrowsABoxThatIsHoveredAndAvoided()
        {
            Start();
            NavigationZone zone = NavigationWorld.GetZone(0);
            host.Run(Mouse(32f, 32f) + Press("Alpha3"));
            Agent[] made = Object.FindObjectsOfType<Agent>().Where(a => a.name.StartsWith("Agent (")).ToArray();
            Assert.Equal(new[] { "Agent (5)", "Agent (6)", "Agent (7)" }, made.Select(a => a.name));
            Assert.All(made, a => Assert.True(Flat(a.WorldPosition, new Vector3(32f, 0f, 32f)) < 0.5f));
            Assert.Equal(8, zone.AgentCount);

            int obstacles = zone.ObstacleCount;
            host.Run(Mouse(48f, 24f) + Press("C"));
            GameObject box = Object.FindObjectsOfType<Rigidbody>().Single().gameObject;
            Near.Equal(new Vector3(48f, 5f, 24f), box.transform.position);
            Rigidbody body = box.GetComponent<Rigidbody>();
            Assert.InRange((body.addedForce - Vector3.up * 100f).magnitude, 0f, 100f);
            Assert.InRange(body.addedTorque.magnitude, 0.001f, 20f);

            // Under the mouse it is hovered and highlighted; it is in the zone as an obstacle,
            // carved once it has stood still for a second.
            host.Run("frames 1");
            Assert.Equal(Scenes.SelectionColor * 2f, box.GetComponent<Renderer>().material.GetColor("_EmissionColor"));
            Assert.Equal(obstacles + 1, zone.ObstacleCount);
            // Real time for the re-triangulation's thread, which may wait while the pool grows.
            for (int i = 0; i < 1000 && !NavigationWorld.QueryCollision(new Vector3(48f, 0f, 24f), 0.1f); i++)
            {
                host.Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            Assert.True(NavigationWorld.QueryCollision(new Vector3(48f, 0f, 24f), 0.1f));

            // With the mouse away it loses its highlight.
            host.Run(Mouse(48f, 30f) + "frames 1");
            Material material = box.GetComponent<Renderer>().material;
            Assert.Equal(Color.black, material.GetColor("_EmissionColor"));
            Assert.Equal(0f, material.Floats["_Outline"]);
        }

        [Fact]
        public void HoverHighlightsClickAndDragSelectEscClearsAndRRemoves()
        {
            Start();
            Agent a1 = Named<Agent>("Agent 1"), a2 = Named<Agent>("Agent 2"), a3 = Named<Agent>("Agent 3");

            // Hovering highlights an agent until the mouse leaves it.
            host.Run(Mouse(12f, 8f) + "frames 1");
            Assert.True(Highlighted(a2));
            host.Run(Mouse(12f, 14f) + "frames 1");
            Assert.False(Highlighted(a2));
            Assert.Equal(Scenes.BunnyColor, Body(a2).GetColor("_EmissionColor"));

            // A click on an agent selects it alone; a drag selects the agents in the circle whose
            // diameter it spans.
            host.Run(Mouse(8f, 8f) + Press("Mouse0"));
            Assert.Equal(1, scene.SelectionCount);
            host.Run(Mouse(12f, 14f) + "frames 1");
            Assert.True(Highlighted(a1));
            host.Run(Mouse(5f, 8f) + "down Mouse0\nframes 10\n" + Mouse(19f, 8f) + "frames 2\nup Mouse0\nframes 1");
            Assert.Equal(3, scene.SelectionCount);
            Assert.True(Highlighted(a1) && Highlighted(a2) && Highlighted(a3));

            host.Run(Press("Escape"));
            Assert.Equal(0, scene.SelectionCount);
            Assert.False(Highlighted(a1) || Highlighted(a2) || Highlighted(a3));

            host.Run(Mouse(5f, 8f) + "down Mouse0\nframes 10\n" + Mouse(15f, 8f) + "frames 2\nup Mouse0\nframes 1\n" + Mouse(30f, 30f) + Press("R"));
            Assert.True(a1 == null && a2 == null && a3 != null);
            Assert.Equal(0, scene.SelectionCount);
            Assert.Equal(3, NavigationWorld.GetZone(0).AgentCount);
        }

        [Fact]
        public void SelectionIsResizedPlacedStoppedSteeredAndPushed()
        {
            Start();
            Agent agent = Named<Agent>("Agent 1");
            Camera cam = Camera.main;
            host.Run(Mouse(8f, 8f) + Press("Mouse0"));

            // Z with the wheel: scale, radius and speed grow by 1 + 50 * wheel * deltaTime; the
            // camera does not zoom meanwhile.
            host.Run("down Z\naxis Mouse ScrollWheel 0.1\nframes 1\naxis Mouse ScrollWheel 0\nup Z\nframes 1");
            float factor = 1f + 50f * 0.1f / 60f;
            Near.Equal(Vector3.one * factor, agent.transform.localScale);
            Assert.Equal(0.5f * factor, agent.collisionRadius, 4);
            Assert.Equal(3f * factor, agent.movementSpeed, 4);
            Assert.Equal(32f, cam.orthographicSize, 4);

            // P puts it at the mouse.
            host.Run(Mouse(24f, 24f) + Press("P"));
            Assert.True(Flat(agent.WorldPosition, new Vector3(24f, 0f, 24f)) < 0.01f);

            // W steers it along the camera's up (+z), then it stops when released.
            host.Run(Press("W", 30) + "frames 5");
            Vector3 p = agent.WorldPosition;
            Assert.InRange(p.z - 24f, 0.4f * agent.movementSpeed, 0.55f * agent.movementSpeed);
            Assert.Equal(24f, p.x, 1);
            host.Run("frames 10");
            Assert.True(Flat(p, agent.WorldPosition) < 0.05f);

            // G pushes it toward the mouse.
            host.Run(Mouse(34f, p.z) + Press("G", 10));
            Assert.True(agent.WorldPosition.x > p.x + 1f);
            Assert.False(agent.HasExternalVelocity);

            // T stops a walk to a destination.
            host.Run(Mouse(24f, 50f) + Press("Mouse1") + "frames 10");
            Vector3 walking = agent.WorldPosition;
            host.Run(Press("T") + "frames 30");
            Assert.True(agent.IsIdle);
            Assert.True(Flat(walking, agent.WorldPosition) < 0.5f);
        }

        [Fact]
        public void RightClickSendsTheSelectionOrMakesItFollowAndHoldAndALongPressDoesNothing()
        {
            Start();
            Agent agent = Named<Agent>("Agent 1"), leader = Named<Agent>("Agent 3");
            host.Run(Mouse(8f, 8f) + Press("Mouse0"));

            host.Run(Mouse(8f, 14f) + Press("Mouse1") + "frames 150");
            Assert.True(Flat(agent.WorldPosition, new Vector3(8f, 0f, 14f)) < 0.1f);

            // Twelve frames (0.2 s) is no click.
            host.Run(Mouse(30f, 30f) + Press("Mouse1", 12) + "frames 5");
            Assert.True(agent.IsIdle);

            host.Run(Mouse(16f, 8f) + Press("Mouse1") + "frames 200");
            Assert.Same(leader, agent.Path.Target);
            Assert.True(agent.HoldPosition);
            Assert.InRange(Flat(agent.WorldPosition, leader.WorldPosition), 0.9f, agent.Path.StopDistance + 1f);
        }

        [Fact]
        public void IdleAgentsWanderInTheZoneUntilIdleModeIsOn()
        {
            Start(wander: true);
            host.Run("frames 2");
            Agent[] agents = Object.FindObjectsOfType<Agent>();
            Assert.All(agents, a =>
            {
                Assert.False(a.IsIdle);
                Vector2 goal = a.Path.LocalPoints.Last().point;
                Assert.InRange(goal.x, 0f, 64f);
                Assert.InRange(goal.y, 0f, 64f);
            });

            // In idle mode a new agent stays where it was made; without it, it wanders after three
            // idle seconds.
            host.Run(Press("I") + Mouse(40f, 40f) + Press("Alpha1") + "frames 240");
            Agent made = Named<Agent>("Agent (5)");
            Assert.True(made.IsIdle);
            host.Run(Press("I") + "frames 170");
            Assert.True(made.IsIdle);
            host.Run("frames 20");
            Assert.False(made.IsIdle);
        }

        [Fact]
        public void F1RebuildsTheScene()
        {
            Start();
            host.Run(Mouse(32f, 32f) + Press("Alpha2"));
            Assert.Equal(7, Object.FindObjectsOfType<Agent>().Length);

            host.Run(Press("F1"));
            Assert.True(scene == null);
            Assert.Equal(5, Object.FindObjectsOfType<Agent>().Length);
            Assert.NotNull(Object.FindObjectOfType<CompleteSceneController>());
            Assert.Empty(Simulation.Errors);
        }

        // === Menu and NavAIStats ===

        [Fact]
        public void MenuSlidesOnItsButtonScalesGreysAgentButtonsShowsIdleModeAndStats()
        {
            Start(wander: true);
            Transform panel = Object.FindObjectOfType<Menu>().transform.Find("Control Panel");
            Transform controls = panel.Find("Agent Controls");

            Assert.Equal(Color.gray, controls.Find("Stop").GetComponent<Image>().color);
            Assert.Equal(Color.gray, controls.Find("Stop/Text").GetComponent<Text>().color);
            Assert.Equal(Color.white, controls.Find("Select Agents").GetComponent<Image>().color);
            host.Run(Mouse(8f, 8f) + Press("Mouse0"));
            Assert.Equal(Color.white, controls.Find("Stop").GetComponent<Image>().color);
            Assert.Equal(Color.white, controls.Find("Idle Mode").GetComponent<Image>().color);
            host.Run(Press("I"));
            Assert.Equal(Color.green, controls.Find("Idle Mode").GetComponent<Image>().color);

            // 1000 pixels a second: shut (290 to the left) within 18 frames, open again as long.
            host.Run("click Toggle Controls\nframes 10");
            Assert.Equal(-1000f / 60f * 10f, panel.position.x, 2);
            host.Run("frames 8");
            Assert.Equal(-290f, panel.position.x, 2);
            host.Run("click Toggle Controls\nframes 18");
            Assert.Equal(0f, panel.position.x, 2);

            host.Run("screen 2880 1800\nframes 1");
            Near.Equal(new Vector3(2f, 2f, 1f), panel.localScale);

            host.Run("frames 12");
            string text = panel.Find("Stats/Console/Text").GetComponent<Text>().text;
            Assert.Equal(Object.FindObjectOfType<NavAIStats>().GetString, text);
            Assert.Contains("Number of agents: \t\t\t\t5", text);
        }

        [Fact]
        public void StatsAverageTheZoneTimingsOverEachUpdateInterval()
        {
            host = Host.Start("complete");
            NavAIStats stats = Object.FindObjectOfType<NavAIStats>();
            stats.updateInterval = 0.1f;
            NavigationZone zone = NavigationWorld.GetZone(0);
            host.Run("delta 0.02");

            // A few reports, while the zone's first re-triangulation (it writes MeshUpdateDelay)
            // finishes on its thread.
            for (int i = 0; i < 1000 && (i < 30 || zone.MeshUpdateDelay == 0f); i++)
            {
                host.Frames(1);
                System.Threading.Thread.Sleep(2);
            }
            // On to the next report, so that the count below spans a whole interval.
            string first = stats.GetString;
            for (int i = 0; i < 20 && stats.GetString == first; i++)
                host.Frames(1);
            first = stats.GetString;
            int steps = 0;
            float sum = 0f;
            while (stats.GetString == first && steps < 20)
            {
                zone.MeshUpdateDelay = ++steps;
                sum += steps;
                host.Frames(1);
            }
            // One fixed step a frame: 0.1 s is five steps (or six when float rounding leaves a
            // sliver of the interval).
            Assert.InRange(steps, 5, 6);
            string text = stats.GetString;
            Assert.Contains("Mesh update delay:\t\t\t" + (sum / steps).ToString("0.00") + " ms.", text);
            Assert.Contains("Total Frame Time:\t\t\t\t", text);
            Assert.Contains("ms. (100.0%)", text);
            Assert.Contains("Number of triangles: \t\t\t" + zone.TriangleCount, text);
        }

        // === ObstacleController and ZombunnyAnimController ===

        [Fact]
        public void ObstacleDriftsOnTheSurfaceInsideItsZoneAndTurnsBackAtTheEdge()
        {
            Start();
            ObstacleController drift = Named<ObstacleController>("Moving Obstacle 1");
            Vector3 start = drift.transform.position;
            host.Run("frames 120");
            float moved = Flat(start, drift.transform.position);
            Assert.InRange(moved, 0.001f, 2f);
            Assert.Equal(0.5f, drift.transform.position.y, 3);

            // Fast and near the edge: it keeps turning back inside.
            drift.transform.position = new Vector3(63.9f, 0.5f, 4f);
            drift.speed = 5f;
            drift.acceleration = 100f;
            for (int i = 0; i < 300; i++)
            {
                host.Frames(1);
                Vector3 p = drift.transform.position;
                Assert.InRange(p.x, 0f, 64f);
                Assert.InRange(p.z, 0f, 64f);
            }
        }

        [Fact]
        public void BunnyAnimatorFollowsItsAgentsSpeedAndPicksANewAnimationSpeedEveryThreeSeconds()
        {
            Start();
            Agent agent = Named<Agent>("Agent 1");
            Animator animator = agent.GetComponent<Animator>();
            Material tint = agent.transform.Find("Zombunny").GetComponent<SkinnedMeshRenderer>().materials[1];
            Assert.Equal((Scenes.BunnyColor + Color.white) * 0.5f, tint.color);
            Assert.Equal(Scenes.BunnyColor, agent.GetComponent<ZombunnyAnimController>().bunnyColor);

            float anim = animator.GetFloat("animSpeed");
            Assert.InRange(anim, 0.66f, 1.5f);
            agent.SetDestination(new Vector3(8f, 0f, 16f));
            host.Run("frames 60");
            float ratio = agent.CurrentSpeed / agent.movementSpeed;
            Assert.True(ratio > 0.5f);
            Assert.Equal(ratio, animator.GetFloat("speed"), 4);
            Assert.Equal(0.5f + ratio * 0.5f, animator.GetFloat("walkAnimSpeed"), 4);

            host.Run("frames 115");
            Assert.Equal(anim, animator.GetFloat("animSpeed"));
            host.Run("frames 10");
            Assert.NotEqual(anim, animator.GetFloat("animSpeed"));
        }

        // === Mouse and wasd scenes ===

        [Fact]
        public void RightDragOrbitsTheCameraAboutTheMousePointWithinItsPitchLimits()
        {
            host = Host.Start("wasd");
            Transform t = Camera.main.transform;

            // Mouse X: 500 degrees a second per unit after a twentieth of a second held; looking
            // straight down, the turn about the vertical shows as yaw.
            host.Run("frames 1\ndown Mouse1\naxis Mouse X 0.12\nframes 92\naxis Mouse X 0\nup Mouse1\nframes 1");
            Near.Equal(new Vector3(90f, 90f, 0f), t.eulerAngles, 0.01f);
            Near.Equal(new Vector3(32f, 50f, 32f), t.position);

            // Mouse Y tilts the camera up about the point under the mouse (the top of the agent's
            // collider, 48 below the camera), no further than 10 degrees.
            host.Run("down Mouse1\naxis Mouse Y 0.12\nframes 120\naxis Mouse Y 0\nup Mouse1\nframes 1");
            Assert.InRange(t.eulerAngles.x, 10f, 11f);
            Assert.Equal(90f, t.eulerAngles.y, 1);
            Assert.Equal(48f, Vector3.Distance(t.position, new Vector3(32f, 2f, 32f)), 2);
        }

        [Fact]
        public void MouseAgentReachesTheMousePointAndAControllerWithoutAnAgentWarns()
        {
            host = Host.Start("mouse");
            var lonely = new GameObject("No Agent").AddComponent<AgentMouseController>();
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                host.Run(Mouse(44f, 40f) + "frames 360");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Warning: Agent not found!", log.ToString());
            Assert.Null(lonely.agent);
            Assert.True(Flat(Named<Agent>("Mouse Agent").WorldPosition, new Vector3(44f, 0f, 40f)) < 0.6f);
        }

        [Fact]
        public void WasdAgentMovesTheWayTheCamerasUpIs()
        {
            host = Host.Start("wasd");
            Agent agent = Named<Agent>("WASD Agent");
            host.Run(Press("W", 30));
            Assert.True(agent.WorldPosition.z > 33f);
            Assert.Equal(32f, agent.WorldPosition.x, 2);

            // Turned a quarter about the vertical, the camera's up is +x: W and D now go +x and -z.
            Camera.main.transform.rotation = Quaternion.Euler(90f, 90f, 0f);
            Vector3 p = agent.WorldPosition;
            host.Run(Press("W", 30));
            Assert.True(agent.WorldPosition.x > p.x + 1f);
            Assert.Equal(p.z, agent.WorldPosition.z, 2);
            p = agent.WorldPosition;
            host.Run(Press("D", 30));
            Assert.True(agent.WorldPosition.z < p.z - 1f);
        }
    }
}
