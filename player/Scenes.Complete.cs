using NavAI;
using UnityEngine;
using V2 = NavAI.Vector2;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The zone's ground layer (Default); everything else it bakes over stays out.</summary>
        internal const int GroundLayer = 0;

        /// <summary>The layer of agents and moving obstacles: outside the zone's layers, so the bake does not take them for ground.</summary>
        internal const int ActorLayer = 8;

        /// <summary>
        /// The navigation part of the demo: the 64 x 64 terrain with a zone over it, walls and
        /// pillars of box colliders (the second wall and the pillars with static obstacles that
        /// carve the heightmap), a closed pen, a static polygon obstacle that carves the
        /// triangulation (a pond near the top left corner), two moving circle obstacles that carve
        /// once they stand still for a second, and five agents. The zone bakes as the scene starts.
        /// </summary>
        [Scene("complete")]
        private static void Complete(Host host)
        {
            Ground(64f, 64f);
            MainCamera(new Vector3(32f, 50f, 32f));

            Box("Wall 1", new Vector3(32f, 1.5f, 20f), new Vector3(30f, 3f, 1f));
            GameObject wall = Box("Wall 2", new Vector3(20f, 1.5f, 44f), new Vector3(1f, 3f, 16f));
            wall.AddComponent<PolygonObstacle>().EditorSetup(V2.Zero, 0f, new V2(1f, 1f),
                new[] { new V2(-0.5f, -8f), new V2(0.5f, -8f), new V2(0.5f, 8f), new V2(-0.5f, 8f) },
                ObstacleType.Static, CarveType.CarveHeightmap, 0f, 0f, false);
            // A closed pen in the top right corner: the ground inside is walkable but cannot be
            // reached from outside.
            Box("Pen South", new Vector3(57f, 1.5f, 52f), new Vector3(11f, 3f, 1f));
            Box("Pen North", new Vector3(57f, 1.5f, 62f), new Vector3(11f, 3f, 1f));
            Box("Pen West", new Vector3(52f, 1.5f, 57f), new Vector3(1f, 3f, 11f));
            Box("Pen East", new Vector3(62f, 1.5f, 57f), new Vector3(1f, 3f, 11f));
            Pillar("Pillar 1", new Vector3(44f, 1.5f, 40f));
            Pillar("Pillar 2", new Vector3(50f, 1.5f, 48f));

            var pond = new GameObject("Pond");
            pond.layer = GroundLayer;
            pond.transform.position = new Vector3(10f, 0f, 54f);
            pond.AddComponent<PolygonObstacle>().EditorSetup(V2.Zero, 0f, new V2(1f, 1f),
                new[] { new V2(-3f, -2f), new V2(3f, -2f), new V2(0f, 3f) },
                ObstacleType.Static, CarveType.CarveTriangulation, 0f, 0f, false);

            var zone = new GameObject("Navigation Zone").AddComponent<NavigationZone>();
            zone.size = new Vector3(64f, 10f, 64f);
            zone.layers = 1 << GroundLayer;

            Zombunny("Agent 1", new Vector3(8f, 0f, 8f));
            Zombunny("Agent 2", new Vector3(12f, 0f, 8f));
            Zombunny("Agent 3", new Vector3(16f, 0f, 8f));
            Zombunny("Agent 4", new Vector3(54f, 0f, 10f));
            Zombunny("Agent 5", new Vector3(56f, 0f, 30f));

            MovingObstacle("Moving Obstacle 1", new Vector3(40f, 0.5f, 8f));
            MovingObstacle("Moving Obstacle 2", new Vector3(24f, 0.5f, 30f));
            CompleteDemo(host);
        }

        /// <summary>A box collider of that size centred at position, on the ground layer.</summary>
        internal static GameObject Box(string name, Vector3 position, Vector3 size)
        {
            var box = new GameObject(name);
            box.layer = GroundLayer;
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        /// <summary>A 2 x 3 x 2 pillar with a static circle obstacle that carves the heightmap.</summary>
        private static GameObject Pillar(string name, Vector3 position)
        {
            GameObject pillar = Box(name, position, new Vector3(2f, 3f, 2f));
            pillar.AddComponent<CircleObstacle>().EditorSetup(V2.Zero, 0f, new V2(1f, 1f), 8,
                ObstacleType.Static, CarveType.CarveHeightmap, 0f, 0f, false);
            return pillar;
        }

        /// <summary>An agent standing at position, with a box collider on the actor layer.</summary>
        internal static Agent NavAgent(string name, Vector3 position)
        {
            var agent = new GameObject(name);
            agent.layer = ActorLayer;
            agent.transform.position = position;
            var box = agent.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(1f, 2f, 1f);
            return agent.AddComponent<Agent>();
        }

        /// <summary>
        /// A moving circle obstacle of radius 1 with a box collider on the actor layer: avoided
        /// while it moves, carved into the triangulation once still for a second, carved again
        /// after it moves more than half a unit.
        /// </summary>
        internal static CircleObstacle MovingObstacle(string name, Vector3 position)
        {
            var obstacle = new GameObject(name);
            obstacle.layer = ActorLayer;
            obstacle.transform.position = position;
            obstacle.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 2f);
            var circle = obstacle.AddComponent<CircleObstacle>();
            circle.EditorSetup(V2.Zero, 0f, new V2(1f, 1f), 8, ObstacleType.Dynamic, CarveType.CarveTriangulation, 0.5f, 1f, true);
            return circle;
        }
    }
}
