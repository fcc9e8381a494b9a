using NavAI;
using UnityEngine;
using UnityEngine.UI;
using V2 = NavAI.Vector2;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The colour of selected and hovered agents and boxes.</summary>
        internal static readonly Color SelectionColor = new Color(0.1f, 0.9f, 0.3f, 1f);

        /// <summary>The emission colour of the bunnies' first material.</summary>
        internal static readonly Color BunnyColor = new Color(0.4f, 0.1f, 0.1f, 1f);

        private static GameObject zombunnyTemplate;
        private static GameObject boxTemplate;

        /// <summary>
        /// The demo's agent (an asset, kept out of the scene): an Agent with a box collider on the
        /// actor layer, a ZombunnyAnimController and its Animator, and a child "Zombunny" whose
        /// SkinnedMeshRenderer has the body material (its "_EmissionColor" is the bunny's colour)
        /// and the material tinted when the bunny is highlighted.
        /// </summary>
        internal static GameObject ZombunnyTemplate
        {
            get
            {
                if (zombunnyTemplate == null)
                {
                    GameObject agent = Simulation.Template("Zombunny Agent", typeof(BoxCollider), typeof(Agent), typeof(ZombunnyAnimController), typeof(Animator));
                    agent.layer = ActorLayer;
                    var box = agent.GetComponent<BoxCollider>();
                    box.center = new Vector3(0f, 1f, 0f);
                    box.size = new Vector3(1f, 2f, 1f);

                    GameObject model = Simulation.Template("Zombunny", typeof(SkinnedMeshRenderer));
                    model.layer = ActorLayer;
                    model.transform.parent = agent.transform;
                    var body = new Material { name = "Zombunny Body" };
                    body.SetColor("_EmissionColor", BunnyColor);
                    var tint = new Material { name = "Zombunny Tint" };
                    tint.color = Color.white;
                    model.GetComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { body, tint };
                    zombunnyTemplate = agent;
                }
                return zombunnyTemplate;
            }
        }

        /// <summary>
        /// The box C throws (an asset): a unit box collider on the actor layer, a Rigidbody, a
        /// renderer, and a moving square obstacle that is avoided while it moves and carved once
        /// still for a second.
        /// </summary>
        internal static GameObject BoxTemplate
        {
            get
            {
                if (boxTemplate == null)
                {
                    GameObject box = Simulation.Template("Box", typeof(BoxCollider), typeof(Rigidbody), typeof(Renderer), typeof(PolygonObstacle));
                    box.layer = ActorLayer;
                    box.GetComponent<Renderer>().sharedMaterials = new[] { new Material { name = "Box" } };
                    box.GetComponent<PolygonObstacle>().EditorSetup(V2.Zero, 0f, new V2(1f, 1f),
                        new[] { new V2(-0.5f, -0.5f), new V2(0.5f, -0.5f), new V2(0.5f, 0.5f), new V2(-0.5f, 0.5f) },
                        ObstacleType.Dynamic, CarveType.CarveTriangulation, 0.5f, 1f, true);
                    boxTemplate = box;
                }
                return boxTemplate;
            }
        }

        /// <summary>An agent of the demo (a ZombunnyTemplate clone) standing at position.</summary>
        internal static Agent Zombunny(string name, Vector3 position)
        {
            Agent agent = Object.Instantiate(ZombunnyTemplate, position, Quaternion.identity).GetComponent<Agent>();
            agent.name = name;
            return agent;
        }

        /// <summary>
        /// The demo's part of the complete scene: the CompleteSceneController with its templates
        /// and selection colour, an ObstacleController on each moving obstacle, the canvas with
        /// the Menu (its "Toggle Controls" button opens and closes the control panel) and a
        /// NavAIStats.
        /// </summary>
        internal static void CompleteDemo(Host host)
        {
            var controller = new GameObject("Scene Controller").AddComponent<CompleteSceneController>();
            controller.defaultAgent = ZombunnyTemplate;
            controller.defaultCube = BoxTemplate;
            controller.selectionColor = SelectionColor;

            foreach (CircleObstacle obstacle in Object.FindObjectsOfType<CircleObstacle>())
                if (obstacle.IsDynamic)
                    obstacle.gameObject.AddComponent<ObstacleController>().height = 0.5f;

            new GameObject("NavAI Stats").AddComponent<NavAIStats>();

            var canvas = new GameObject("Canvas", typeof(RectTransform));
            Menu menu = canvas.AddComponent<Menu>();
            RectTransform panel = Panel("Control Panel", canvas.transform, new Vector3(0f, 900f, 0f));
            RectTransform controls = Panel("Agent Controls", panel, new Vector3(10f, -10f, 0f));
            string[,] buttons =
            {
                { "Select Agents", "Click / drag: select" }, { "Idle Mode", "I: idle mode" },
                { "Clear Selection", "Esc: clear selection" }, { "Remove", "R: remove" },
                { "Resize", "Z + wheel: resize" }, { "Set Position", "P: place at mouse" },
                { "Stop", "T: stop" }, { "Move", "W A S D: move" }, { "Push", "G: push to mouse" },
                { "Destination", "Right click: go to / follow" }
            };
            for (int i = 0; i < buttons.GetLength(0); i++)
                Button(buttons[i, 0], buttons[i, 1], controls, new Vector3(0f, -30f * i, 0f));
            RectTransform console = Panel("Console", Panel("Stats", panel, new Vector3(10f, -320f, 0f)), Vector3.zero);
            Label("Text", "", console);
            host.AddButton(Button("Toggle Controls", "<>", panel, new Vector3(290f, -10f, 0f)).gameObject, menu.OnButtonClick);
        }

        /// <summary>A UI object at localPosition under parent.</summary>
        private static RectTransform Panel(string name, Transform parent, Vector3 localPosition)
        {
            var panel = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            panel.parent = parent;
            panel.localPosition = localPosition;
            return panel;
        }

        /// <summary>A UI object with an Image and a child "Text" holding its label.</summary>
        private static RectTransform Button(string name, string label, Transform parent, Vector3 localPosition)
        {
            RectTransform button = Panel(name, parent, localPosition);
            button.gameObject.AddComponent<Image>();
            Label("Text", label, button);
            return button;
        }

        private static void Label(string name, string text, Transform parent)
        {
            Panel(name, parent, Vector3.zero).gameObject.AddComponent<Text>().text = text;
        }
    }
}
