/* DESCRIPTION
 * This is the main controller of the complete scene of navigation.
 * It control agents, mouse and keyboard for scene.
 */

using UnityEngine;
using System.Collections;
using NavAI.Collections;

namespace NavAI
{
    /// <summary>
    /// Complete scene controller, manages the input to create objects and control several agents.
    /// </summary>
    public class CompleteSceneController : MonoBehaviour
    {
        #region Fields

        /// <summary>
        /// The default agent object ot be instantiated
        /// </summary>
        public GameObject defaultAgent;

        /// <summary>
        /// The default cube object to be instantiated.
        /// </summary>
        public GameObject defaultCube;

        /// <summary>
        /// Color for selected agents.
        /// </summary>
        public Color selectionColor;

        /// <summary>
        /// Outline width of visuals when agent selected.
        /// </summary>
        public float outlineWidth = 0.03f;

        /// <summary>
        /// Time to select a target for idle agents.
        /// </summary>
        private float idleTimer = 3.0f;

        /// <summary>
        /// Controls if agents are on idle mode.
        /// </summary>
        private bool idleMode;

        /// <summary>
        /// List of agents in the scene.
        /// </summary>
        private FastList<Agent> agents = new FastList<Agent>();

        /// <summary>
        /// List of current selected agents.
        /// </summary>
        private FastList<Agent> selection = new FastList<Agent>();

        /// <summary>
        /// Keep timers to each agent for being idle.
        /// </summary>
        private FastList<float> idleTimers = new FastList<float>();

        /// <summary>
        /// Time when the destination key was pressed.
        /// </summary>
        private float keyPressTime;

        /// <summary>
        /// Current camera controller.
        /// </summary>
        private CameraController cam;

        /// <summary>
        /// Current object that receives the input command.
        /// </summary>
        GameObject mouseTarget;

        /// <summary>
        /// Current navigation zone.
        /// </summary>
        NavigationZone zone;

        /// <summary>
        /// Center of selection circle.
        /// </summary>
        Vector3 circleCenter;

        /// <summary>
        /// Radious of selection circle.
        /// </summary>
        float circleRadius;

        #endregion

        #region Properties

        /// <summary>
        /// Property to access selected agents.
        /// </summary>
        public int SelectionCount
        {
            get
            {
                return this.selection.count;
            }
        }

        /// <summary>
        /// Property to access if agents are on idle move.
        /// </summary>
        public bool IdleMode
        {
            get
            {
                return this.idleMode;
            }
        }

        #endregion

        #region Methods Unity

        /// <summary>
        /// Function called when script initialize. Used to reference other fields.
        /// </summary>
        private void Start()
        {
            // find controller of camera
            if(this.cam == null)
            {
                // Assumes a main camera exists; without one this throws.
                this.cam = Camera.main.GetComponent<CameraController>();
            }

            // get first navigation zone (there is only one)
            this.zone = NavigationWorld.GetZone(0);

            // add all scene agents to FL
            Agent[] ag = FindObjectsOfType<Agent>();
            // Agents present at start are collected once; later ones are added by CreateAgents.
            this.agents = new FastList<Agent>(ag);

            // idleTimers must stay index-aligned with agents; every add and remove touches both
            // lists.
            this.idleTimers = new FastList<float>(ag.Length);
            for(int i = 0; i < ag.Length; i++)
            {
                // Starting above idleTimer makes scene agents pick a wander target on their first
                // idle frame.
                this.idleTimers.Add(this.idleTimer + 1.0f);
            }
        }

        /// <summary>
        /// Function called on every frame tp process input.
        /// </summary>
        private void Update()
        {
            // Removal runs first so later steps in this frame never touch destroyed agents.
            RemoveObjects();

            // The mouse target is refreshed before selection and destination steps, which read it.
            UpdateMouseTarget();

            CreateAgents();

            CreateBox();

            SelectAgents();

            ControlSelectedAgents();

            MoveIdleAgents();

            HoldFollowPosition();

            ReloadScene();
        }

        /// <summary>
        /// Function called by rendering process to draw gizmos.
        /// </summary>
        private void OnRenderObject()
        {
            // draw selection
            for(int i = 0; i < this.selection.count; i++)
            {
                // Selection rings are drawn slightly above the agent draw height so they are not
                // hidden by it.
                this.selection[i].Draw(this.selectionColor, this.selectionColor, this.zone.ZoneSettings.agentDrawHeight + 0.01f, true);
                
                this.selection[i].Path.Draw(ColorRGB.darkGreen, this.selection[i], 0.15f);
            }

            // draw circle of selection
            if (this.circleRadius > 0)
            {
                DrawSelectionCircle(this.circleCenter, this.circleRadius, this.selectionColor);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Remove GuiObjects when needed.
        /// </summary>
        private void RemoveObjects()
        {
            // remove selection
            if (Input.GetKeyUp(KeyCode.R))
            {
                // Destroyed agents stay in the lists until the cleanup below, as Unity destroys at
                // frame end.
                for (int i = 0; i < this.selection.count; i++)
                {
                    Destroy(this.selection[i].gameObject);
                }
                
                this.selection.Clear();

                if (this.mouseTarget != null)
                {
                    Destroy(this.mouseTarget);
                }
            }

            // remove empty agents from list
            for(int i = 0;i < this.agents.count;i++)
            {
                // A destroyed agent compares equal to null in Unity, so this catches both removed
                // and disabled agents.
                if (this.agents[i] == null || !this.agents[i].enabled)
                {
                    // QuickRemoveAt is applied to both lists with the same index to keep them
                    // aligned; i is stepped back to recheck the moved entry.
                    this.agents.QuickRemoveAt(i);
                    this.idleTimers.QuickRemoveAt(i);
                    i--;
                    continue;
                }
            }

            // remove empty agents for selection
            for (int i = 0; i < this.selection.count; i++)
            {
                if (this.selection[i] == null || !this.selection[i].enabled)
                {
                    // RemoveAt is used here, which may keep selection order unlike QuickRemoveAt
                    // above.
                    this.selection.RemoveAt(i);
                    i--;
                    continue;
                }
            }
        }

        /// <summary>
        /// Update object in mouse position.
        /// </summary>
        private void UpdateMouseTarget()
        {
            // clear last object
            if (this.mouseTarget != null)
            {
                Agent a = this.mouseTarget.GetComponent<Agent>();

                // A hovered agent that is selected keeps its highlight; anything else is cleared
                // before a new target is chosen.
                if(a == null || !this.selection.Contains(a))
                {
                    this.ClearHighlight(this.mouseTarget.transform);
                }
                else
                {
                    this.Highlight(this.mouseTarget.transform, this.selectionColor, this.outlineWidth);
                }
            }

            this.mouseTarget = null;

            Camera camera = this.cam;
            // Mouse position is normalized to 0..1 so it can be compared with the camera viewport
            // rect.
            Vector3 mousePos = new Vector3(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);

            // account shifting due to vertical spliting
            if (mousePos.x < camera.rect.x)
            {
                // Shifts a point left of the viewport by its x offset when the screen is split.
                mousePos.x += camera.rect.x;
            }
            else if (mousePos.x > camera.rect.x + camera.rect.width)
            {
                mousePos.x -= camera.rect.width;
            }

            // unormalize mouse result
            mousePos.x *= Screen.width;
            mousePos.y *= Screen.height;

            // calculate ray from mause to current camera
            Ray ray = camera.ScreenPointToRay(mousePos);
            RaycastHit hit;

            // checks for object hit by ray
            if (Physics.Raycast(ray, out hit))
            {
                GameObject target = hit.collider.gameObject;
                Obstacle obs = target.GetComponent<Obstacle>();

                // set target to selected object, if is dynamic obstacle or agent
                if ((obs != null && !obs.IsStatic) || target.GetComponent<Agent>())
                {
                    this.mouseTarget = target;
                    this.Highlight(this.mouseTarget.transform, this.selectionColor, this.outlineWidth);
                }
            } 
        }

        /// <summary>
        /// Create agents if there is input.
        /// </summary>
        private void CreateAgents()
        {
            int newAgentCount = 0;

            // Later keys win if several are released in the same frame; the value is how many
            // agents to spawn.
            if (Input.GetKeyUp(KeyCode.Alpha1))
            {
                newAgentCount = 1;
            }
            if (Input.GetKeyUp(KeyCode.Alpha2))
            {
                newAgentCount = 2;
            }
            if (Input.GetKeyUp(KeyCode.Alpha3))
            {
                newAgentCount = 3;
            }
            if (Input.GetKeyUp(KeyCode.Alpha4))
            {
                newAgentCount = 4;
            }
            if (Input.GetKeyUp(KeyCode.Alpha5))
            {
                newAgentCount = 5;
            }

            if (newAgentCount > 0)
            {
                Vector3 creationPosition = this.cam.GetMousePosition();

                for (int i = 0; i < newAgentCount; i++)
                {
                    Agent a = Agent.Instantiate(this.defaultAgent, creationPosition, Quaternion.identity).GetComponent<Agent>();
                    // Names use the current count, so after removals two agents can share a name.
                    a.name = string.Format("Agent ({0})", this.agents.count);
                    this.agents.Add(a);
                    // A zero timer makes new agents wait the full idle interval before wandering.
                    this.idleTimers.Add(0);
                }
            }
        }

        /// <summary>
        /// Create box when needed.
        /// </summary>
        private void CreateBox()
        {
            if (Input.GetKeyUp(KeyCode.C))
            {
                GameObject o = Instantiate(this.defaultCube);
                // Boxes spawn five units above the surface and are pushed with a random upward
                // force and spin.
                o.transform.position = NavigationWorld.GetSurfacePoint(this.cam.GetMousePosition()) + (Vector3.up * 5.0f);

                Rigidbody r = o.GetComponent<Rigidbody>();
                r.AddForce(UnityEngine.Random.insideUnitSphere * 100 + (Vector3.up * 100));
                r.AddTorque(UnityEngine.Random.insideUnitSphere * 20);
            }
        }

        /// <summary>
        /// Select agents when needed.
        /// </summary>
        private void SelectAgents()
        {
            if(Input.GetKeyUp(KeyCode.Escape))
            {
                for (int i = 0; i < this.selection.count; i++)
                {
                    this.ClearHighlight(this.selection[i].transform);
                }

                this.selection.Clear();
            }

            if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                // Each left press starts its own coroutine that runs until the button is released.
                StartCoroutine(CircleSelect());
            }
        }
        
        /// <summary>
        /// Iterate circle selection when needed.
        /// </summary>
        /// <returns>Return IEnumerator for Coroutines.</returns>
        IEnumerator CircleSelect()
        {
            Vector3 startPoint = this.cam.GetMousePosition();
            int frame = 0;
            // A release within 0.1 s counts as a single click on the hovered agent instead of a
            // circle.
            float singleClickTimer = 0.1f;

            while (true)
            {
                yield return null;

                if (singleClickTimer > 0)
                {
                    singleClickTimer -= Time.deltaTime;

                    // not stay too long on this loop
                    if (Input.GetKeyUp(KeyCode.Mouse0))
                    {
                        // single click selection
                        Agent a = (this.mouseTarget == null) ? null : this.mouseTarget.GetComponent<Agent>();
                        // A quick click on empty ground leaves the current selection unchanged.
                        if(a != null)
                        {
                            for (int i = 0; i < this.selection.count; i++)
                            {
                                this.ClearHighlight(this.selection[i].transform);
                            }

                            this.selection.Clear();

                            this.selection.Add(a);
                            this.Highlight(a.transform, this.selectionColor, this.outlineWidth);
                        }

                        // clear variables for circle visualization
                        this.circleRadius = 0;

                        break;
                    }
                }

                Vector3 finalPoint = this.cam.GetMousePosition();

                Vector3 dir = finalPoint - startPoint;

                Vector3 center = startPoint + (dir / 2.0f);
                // The drag spans the circle's diameter; for a 4 unit drag the radius is 2, centred
                // midway.
                float radius = Vector2.Distance(startPoint, finalPoint) / 2.0f;

                // variables for radius drawing
                this.circleCenter = center;
                this.circleRadius = radius;

                // only call selection on Release mouse or every 10th frame
                if (frame++ % 10 == 0 || Input.GetKeyUp(KeyCode.Mouse0))
                {
                    for (int i = 0; i < this.selection.count; i++)
                    {
                        this.ClearHighlight(this.selection[i].transform);
                    }

                    this.selection.Clear();

                    // GetAllAgentsInRange fills the selection list passed to it.
                    NavigationWorld.GetAllAgentsInRange(center, radius, this.selection);

                    for (int i = 0; i < this.selection.count; i++)
                    {
                        this.Highlight(this.selection[i].transform, this.selectionColor, this.outlineWidth);
                    }
                }

                // stop coroutine
                if (Input.GetKeyUp(KeyCode.Mouse0))
                {
                    this.circleRadius = 0;

                    break;
                }
            }
        }

        /// <summary>
        /// Draw selection circe with a visual color
        /// </summary>
        /// <param name="center">Center of the circle.</param>
        /// <param name="radius">Radius of the circle.</param>
        /// <param name="color">Color of the circle.</param>
        private void DrawSelectionCircle(Vector2 center, float radius, Color color)
        {
            // More segments for larger circles: radius 2 gives 72 segments.
            int segments = (int)(24 * radius) + 24;

            float increment = 2 * Mathf.PI / segments;
            // The step rotation is computed once and reapplied, instead of a sin and cos per
            // segment.
            float cos = Mathf.Cos(increment);
            float sin = Mathf.Sin(increment);

            Vector2 dir = new Vector2(1, 0) * radius;

            // Each point is projected onto the surface from ten units above and lifted just above
            // the mesh draw height.
            Vector3 point = NavigationWorld.GetSurfacePoint(center.ToVector3() + dir.ToVector3() + Vector3.up * 10) + (Vector3.up * (this.zone.ZoneSettings.meshDrawHeight + 0.01f));

            for (int i = 1; i <= segments; i++)
            {
                Vector2 dirNew = dir.Rotate(cos, sin);

                Vector3 pointNew = NavigationWorld.GetSurfacePoint(center.ToVector3() + dirNew.ToVector3() + Vector3.up * 10) + (Vector3.up * (this.zone.ZoneSettings.meshDrawHeight + 0.01f));

                // Segments where a point has y at or below -100 are skipped, treated as missing
                // the surface.
                if (pointNew.y > -100 && point.y > -100)
                {
                    LineDrawings.DrawLine(pointNew, point, color);
                }

                dir = dirNew;
                point = pointNew;
            }
        }

        /// <summary>
        /// Controller for selected agents.
        /// </summary>
        void ControlSelectedAgents()
        {
            // Order matters: earlier input is cleared first so the commands below in this frame
            // take effect.
            this.StopPreviousAgentInput();

            this.ResizeAgents();
            
            this.SetPosition();
            this.Stop();
            this.SetDesiredVelocity();
            this.SetVelocity();
            this.SetDestination();
        }

        /// <summary>
        /// Stop input of all agents not selected but with previous input.
        /// </summary>
        void StopPreviousAgentInput()
        {
            for (int i = 0; i < this.agents.count; i++)
            {
                if (this.agents[i].HasInput)
                {
                    if (this.selection.Contains(this.agents[i]))
                    {
                        // stop velocity for selected agents, only when input keys are pressed
                        if (!Input.GetKey(KeyCode.G) && this.agents[i].HasExternalVelocity)
                        {
                            this.agents[i].StopVelocity();
                        }

                        // stop followers
                        if (!Input.GetKey(KeyCode.W) && !Input.GetKey(KeyCode.A) && !Input.GetKey(KeyCode.S) && !Input.GetKey(KeyCode.D))
                        {
                            if (this.agents[i].HasExternalDesiredVelocity)
                            {
                                this.agents[i].SetDesiredVelocity(Vector3.zero);
                            }
                        }
                    }
                    else
                    {
                        // Agents no longer selected lose all input they received while selected.
                        this.agents[i].StopVelocity();
                        this.agents[i].SetDesiredVelocity(Vector3.zero);
                    }                    
                }
            }

        }

        /// <summary>
        /// Input for resizing agents.
        /// </summary>
        void ResizeAgents()
        {
            if (Input.GetKey(KeyCode.Z))
            {
                // Zoom is disabled while Z is held so the scroll wheel resizes agents instead.
                this.cam.allowZoom = false;

                if (Input.GetAxis("Mouse ScrollWheel") != 0)
                {
                    for (int i = 0; i < this.selection.count; i++)
                    {
                        Agent agent = this.selection[i];

                        // Scroll is scaled by frame time; e.g. 0.1 at 0.02 s gives factor 1.1.
                        float factor = 1 + ((50 * Input.GetAxis("Mouse ScrollWheel")) * Time.deltaTime);

                        agent.transform.localScale = agent.transform.localScale * factor;
                        // Collision radius and speed scale with the model so the agent keeps its
                        // proportions.
                        agent.collisionRadius = agent.collisionRadius * factor;
                        agent.movementSpeed = agent.movementSpeed * factor;
                    }
                }
            }
            else
            {
                this.cam.allowZoom = true;
            }
        }

        /// <summary>
        /// Input for setting all selected agents position.
        /// </summary>
        void SetPosition()
        {
            if (Input.GetKeyUp(KeyCode.P))
            {
                Vector3 mousePosition = this.cam.GetMousePosition();
                for (int i = 0; i < this.selection.count; i++)
                {
                    this.selection[i].SetPosition(mousePosition);
                }
            }
        }

        /// <summary>
        /// Input for stoping all selected agents.
        /// </summary>
        void Stop()
        {
            if (Input.GetKeyUp(KeyCode.T))
            {
                for (int i = 0; i < this.selection.count; i++)
                {
                    this.selection[i].Stop();
                }
            }
        }

        /// <summary>
        /// Input for setting desired velocity. This input is send as extra input to agent, that can be
        /// be overcomed for collision avoidance input.
        /// </summary>
        void SetDesiredVelocity()
        {
            Camera camera = UnityEngine.Camera.main;
            Vector3 input = Vector2.Zero;

            if (Input.GetKey(KeyCode.W))
            {
                input += camera.transform.up;
            }

            if (Input.GetKey(KeyCode.A))
            {
                input -= camera.transform.right;
            }

            if (Input.GetKey(KeyCode.S))
            {
                input -= camera.transform.up;
            }

            if (Input.GetKey(KeyCode.D))
            {
                input += camera.transform.right;
            }

            if (input != Vector3.zero)
            {
                for (int i = 0; i < this.selection.count; i++)
                {
                    this.selection[i].SetDesiredVelocity(input.normalized * this.selection[i].movementSpeed);
                }
            }
            else
            {
                for (int i = 0; i < this.selection.count; i++)
                {
                    // Only agents with input are reset, so pathing agents keep their own movement.
                    if (this.selection[i].HasInput)
                    {
                        this.selection[i].SetDesiredVelocity(Vector2.Zero);
                    }
                }
            }
        }

        /// <summary>
        /// Input for setting velocity to all selected agents.
        /// </summary>
        void SetVelocity()
        {
            if (Input.GetKey(KeyCode.G))
            {
                Vector3 mousePosition = this.cam.GetMousePosition();
                for (int i = 0; i < this.selection.count; i++)
                {
                    Vector3 dir = mousePosition - this.selection[i].WorldPosition;

                    this.selection[i].SetVelocity(dir, this.selection[i].transform.forward);
                }
            }
        }

        /// <summary>
        /// Input for setting destination of selected agents by the mouse position.
        /// </summary>
        void SetDestination()
        {
            if (Input.GetKeyDown(KeyCode.Mouse1))
            {
                // Press time is recorded so a long hold can be told apart from a click.
                this.keyPressTime = Time.realtimeSinceStartup;
            }

            if (Input.GetKeyUp(KeyCode.Mouse1))
            {
                // deal with release and simple press
                float holdTime = Time.realtimeSinceStartup - this.keyPressTime;

                // if pressed for too long (not a "simple press"), quit function
                if (holdTime > 0.15f)
                {
                    return;
                }

                Vector3 mousePosition = this.cam.GetMousePosition();

                Agent target = (this.mouseTarget != null) ? this.mouseTarget.GetComponent<Agent>() : null;

                if (target != null)
                {
                    for (int i = 0; i < this.selection.count; i++)
                    {
                        // Clicking an agent makes the selection follow it with a 0.1 stop
                        // distance.
                        this.selection[i].SetDestination(target, 0.1f);
                    }
                }
                else
                {
                    for (int i = 0; i < this.selection.count; i++)
                    {
                        this.selection[i].SetDestination(mousePosition);
                    }
                }
            }
        }

        /// <summary>
        /// Hold position when near target while leading.
        /// </summary>
        void HoldFollowPosition()
        {
            for (int i = 0; i < this.agents.count; i++)
            {
                Agent agent = this.agents[i];
                Agent target = agent.Path.Target;

                // Holds when within stop distance plus both collision radii; squared distances
                // avoid a square root.
                if(target && Vector2.SquareDistance(agent.WorldPosition, target.WorldPosition) <=
                    Math.Square(agent.Path.StopDistance + agent.collisionRadius + target.collisionRadius))
                {
                    agent.HoldPosition = true;
                }
                else
                {
                    agent.HoldPosition = false;
                }
            }
        }

        /// <summary>
        /// Switch agents between idle mode (march in place) or random walk mode (moves in a random point).
        /// </summary>
        void MoveIdleAgents()
        {
            if (Input.GetKeyUp(KeyCode.I))
            {
                this.idleMode = !this.idleMode;
            }

            // Idle mode stops the wandering; agents then stay where they are.
            if (!this.idleMode)
            {
                for (int i = 0; i < this.agents.count; i++)
                {
                    Agent agent = this.agents[i];

                    // Selected or moving agents reset their timer, so wandering begins a full
                    // interval after they go idle.
                    if (agent.AgentState == Agent.State.Idle && !this.selection.Contains(agent))
                    {
                        this.idleTimers[i] += Time.deltaTime;

                        if (this.idleTimers[i] > this.idleTimer)
                        {
                            this.idleTimers[i] = 0;

                            // Random target in zone-local x and z, converted to world space below.
                            Vector2 target = new Vector2(Random.value * agent.zone.Size.x, Random.value * agent.zone.Size.z);

                            Vector3 worldTarget = agent.zone.LocalToWorld(target);

                            agent.SetDestination(worldTarget);
                        }
                    }
                    else
                    {
                        this.idleTimers[i] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Add a visual feedback (draw outline and colore) to recurively to all children of a transform.
        /// </summary>
        /// <param name="t">Transform to be highlighted.</param>
        /// <param name="color">Color of the feedback.</param>
        /// <param name="width">Width of the outline.</param>
        private void Highlight(Transform t, Color color, float width)
        {
            // change color if there is renderer
            Renderer render = t.GetComponent<Renderer>();
            if (render != null)
            {
                // Zombunny meshes also tint their second material, matching the setup in
                // ZombunnyAnimController.
                if(t.name == "Zombunny")
                {
                    render.materials[1].color = color * 2.0f;
                }

                render.material.SetColor("_EmissionColor", color * 2.0f);
                render.material.SetColor("_OutlineColor", color);
                render.material.SetFloat("_Outline", width);
            }

            // pass for all children
            foreach (Transform child in t)
            {
                this.Highlight(child, color, width);
            }
        }

        /// <summary>
        /// Clear the visual feedback of an object recursively on all children.
        /// </summary>
        /// <param name="t">Transform to be cleared.</param>
        private void ClearHighlight(Transform t)
        {
            // change color if there is renderer
            Renderer render = t.GetComponent<Renderer>();
            if (render != null)
            {
                // Zombunny meshes get their own colours back; other renderers lose their emission
                // and outline.
                if (t.name == "Zombunny")
                {
                    // Assumes the Zombunny mesh sits directly under the object holding
                    // ZombunnyAnimController.
                    Color c = t.parent.GetComponent<ZombunnyAnimController>().bunnyColor;
                    render.material.SetColor("_EmissionColor", c);
                    render.material.SetFloat("_Outline", 0.00f);

                    render.materials[1].color = (c + Color.white) * 0.5f;
                }
                else
                {
                    render.material.SetColor("_EmissionColor", Color.black);
                    render.material.SetFloat("_Outline", 0.00f);
                }
            }

            // pass for all children
            foreach (Transform child in t)
            {
                this.ClearHighlight(child);
            }
        }

        /// <summary>
        /// Reload scene if needed.
        /// </summary>
        void ReloadScene()
        {
            if (Input.GetKeyUp(KeyCode.F1))
            {
                // Loads the scene at build index 0.
                UnityEngine.SceneManagement.SceneManager.LoadScene(0);
            }
        }

        #endregion
    }
}
