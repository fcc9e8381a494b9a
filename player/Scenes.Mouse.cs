using NavAI;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>
        /// The 64 x 64 ground with a zone over it, the main camera with CameraController looking
        /// down, and one agent with AgentMouseController: it walks to the ground point under the
        /// mouse.
        /// </summary>
        [Scene("mouse")]
        private static void Mouse(Host host)
        {
            ControllerScene("Mouse Agent").gameObject.AddComponent<AgentMouseController>();
        }

        /// <summary>The ground, the camera and a zone over the ground, with one agent at its centre.</summary>
        internal static Agent ControllerScene(string agentName)
        {
            Ground(64f, 64f);
            MainCamera(new Vector3(32f, 50f, 32f));

            var zone = new GameObject("Navigation Zone").AddComponent<NavigationZone>();
            zone.size = new Vector3(64f, 10f, 64f);
            zone.layers = 1 << GroundLayer;

            return NavAgent(agentName, new Vector3(32f, 0f, 32f));
        }
    }
}
