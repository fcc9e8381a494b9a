using NavAI;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>
        /// The ground, the camera and the zone of the mouse scene, and one agent with
        /// AgentWASDController: W A S D steer it along the camera's up and right.
        /// </summary>
        [Scene("wasd")]
        private static void Wasd(Host host)
        {
            ControllerScene("WASD Agent").gameObject.AddComponent<AgentWASDController>();
        }
    }
}
