/* DESCRIPTION
 * This is a simple AgentController. It is associate with a single Agents and just
 * control the agent movement by the WASD keys, with only the agent collision avoidance. 
 */

using UnityEngine;

namespace NavAI
{
    using Collections;

    /// <summary>
    /// Simple agent controller to hold movements controlled by WASD keys.
    /// </summary>
    public class AgentWASDController : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// Agent associated to the controller
        /// </summary>
        public Agent agent;

        /// <summary>
        /// Main camera reference.
        /// </summary>
        public Camera cam;

        #endregion

        #region Methods Unity

        /// <summary>
        /// Initialize fields on start.
        /// </summary>
        void Start()
        {
            // get agent on the same object
            this.agent = this.GetComponent<Agent>();

            // warn if missing agent
            if (this.agent == null)
            {
                Debug.LogWarning("Agent not found!");
            }

            // setup camera reference
            this.cam = Camera.main;

            if (this.cam == null)
            {
                Debug.LogWarning("Camera not found!");
            }
        }

        /// <summary>
        /// Function called on every frame.
        /// </summary>
        void Update()
        {
            // return if missing reference
            if (this.cam == null || this.agent == null)
            {
                return;
            }

            // calculate WASD velocity
            Vector3 input = Vector3.zero;

            if (Input.GetKey(KeyCode.W))
            {
                // Camera up and right are used, so the directions follow the camera's orientation
                // on screen.
                input += cam.transform.up;
            }

            if (Input.GetKey(KeyCode.A))
            {
                input -= cam.transform.right;
            }
            
            if (Input.GetKey(KeyCode.S))
            {
                input -= cam.transform.up;
            }

            if (Input.GetKey(KeyCode.D))
            {
                input += cam.transform.right;
            }

            // Zero input is not normalized, since normalizing a zero vector gives no direction;
            // zero is sent to stop the agent.
            if (input != Vector3.zero)
            {
                // Diagonal keys give the same speed as one key, as the sum is normalized before
                // scaling.
                input = input.normalized * this.agent.movementSpeed;
            }

            // send velocity to agent
            this.agent.SetDesiredVelocity(input);            
        }

        /// <summary>
        /// Method to render gizmos
        /// </summary>
        private void OnRenderObject()
        {
            if (this.agent != null)
            {
                this.agent.Path.Draw(Color.green, this.agent, 0.15f);
            }
        }

        #endregion
    }
}
