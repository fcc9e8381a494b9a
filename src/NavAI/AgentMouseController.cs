/* DESCRIPTION
 * This is a simple AgentController. It is associate with a single Agent and just
 * control the agent position by the mouse, without any obstacle avoidance.
 */

using UnityEngine;

namespace NavAI
{    
    /// <summary>
    /// Simple agent controller to hold movements controlled by mouse.
    /// </summary>
    public class AgentMouseController : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// Agent associated to the controller.
        /// </summary>
        public Agent agent;

        /// <summary>
        /// Main camera reference.
        /// </summary>
        public CameraController camController;

        #endregion

        #region Methods Unity

        /// <summary>
        /// Initialize fields on start.
        /// </summary>
        void Start()
        {
            // get agent on this object
            this.agent = this.GetComponent<Agent>();

            // if agent not found, warn
            if(this.agent == null)
            {
                Debug.LogWarning("Agent not found!");
            }

            // connect to camera controller
            if (UnityEngine.Camera.main != null)
            {
                // The camera controller is looked up only on the main camera.
                this.camController = UnityEngine.Camera.main.GetComponent<CameraController>();
            }

            if (this.camController == null)
            {
                Debug.LogWarning("Camera Controller not found!");
            }
        }

        /// <summary>
        /// Function called every frame.
        /// </summary>
        void Update()
        {
            // return if missing reference
            if (this.camController == null || this.agent == null)
            {
                return;
            }

            // The mouse point comes from the camera controller, so the agent follows whatever
            // point it reports.
            Vector3 mousePosition = this.camController.GetMousePosition();

            // A new destination is sent every frame while the component is active.
            this.agent.SetDestination(mousePosition);            
        }
        
        /// <summary>
        /// Function called when rendering visuals.
        /// </summary>
        private void OnRenderObject()
        {
            // when rendering visuals, ask Agent to draw if there is a reference to Agent
            if (this.agent != null)
            {
                // The path is drawn each render pass so the route toward the mouse stays visible.
                this.agent.Path.Draw(ColorRGB.darkGreen, this.agent, 0.15f);
            }            
        }

        #endregion
    }
}
