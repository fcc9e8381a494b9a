/*
 * Drives an orthographic camera for a top-down map view using keyboard, screen-edge, mouse-wheel,
 * middle-drag and right-drag input. Awake caches the Camera component, and every other method
 * reads it, so they rely on Awake having run first. Start optionally centres over the active
 * terrain, forces orthographic projection and launches the endless zoom and drag coroutines.
 * Update polls arrow, page and edge input each frame and starts a rotation coroutine on each
 * right-button press. Panning speed is multiplied by orthographicSize, so the view crosses about
 * the same fraction of the screen at any zoom.
 */
using System;
using System.Collections;
using UnityEngine;

namespace NavAI
{
    public class CameraController : MonoBehaviour
    {
        #region variables

        /// <summary>
        /// Cached in Awake and read by every input path and by the implicit conversion, so it stays
        /// null until Awake has run.
        /// </summary>
        private Camera cam;

        public bool allowZoom = true;
        public bool allowMovement = true;
        public bool allowRotation = true;
        public bool centerAtStart = true;

        public bool mouseDrag = true;
        public bool arrowMove = true;
        public bool cornerMove = true;

        /// <summary>
        /// These bound orthographicSize in the page-key and scroll-wheel zoom paths; they are not a
        /// camera-to-ground distance.
        /// </summary>
        public float minDistance = 0.1f;
        public float maxDistance = 100f;

        /// <summary>
        /// Each sensitivity is multiplied by Time.deltaTime and orthographicSize, so movement is
        /// per second and proportional to the visible area.
        /// </summary>
        public float dragSensivity = 0.3f;
        public float arrowSensivity = 1f;
        public float cornerSensivity = 1f;
        #endregion

        #region Main Functions

        /// <summary>
        /// Method for Unity called at the beginning to initialize the fields
        /// </summary>
        void Awake()
        {
            cam = GetComponent<Camera>();
        }

        /// <summary>
        /// Method for Unity called at the beginning for execution
        /// </summary>
        void Start()
        {
            //Center camera if a terrain is present
            if (centerAtStart && Terrain.activeTerrain != null)
            {
                // Example: a 1000 by 600 terrain puts the camera at x 500, z 300, keeping its
                // height, and sets the size to max(500, 300) = 500, which is not clamped to
                // minDistance or maxDistance.
                transform.position = new Vector3(Terrain.activeTerrain.terrainData.size.x / 2, transform.position.y, Terrain.activeTerrain.terrainData.size.z / 2);
                Camera.main.orthographicSize = Math.Max(transform.position.x, transform.position.z);
            }
            //Always use an orthographic camera
            cam.orthographic = true;

            //Start all the coroutines
            StartCoroutine(CameraZoomUpdate());
            // Both coroutines loop forever and yield once per frame, so they run alongside Update
            // for the life of the component.
            StartCoroutine(CameraDragUpdate());
        }

        /// <summary>
        /// Method for Unity called each frame for execution
        /// </summary>
        void Update()
        {
            ArrowMove();
            CornerMove();

            //Restart rotation centra based on current mouse position
            if (allowRotation && Input.GetKeyDown(KeyCode.Mouse1))
            {
                // Each press starts a new rotation, but the previous one ends as soon as the
                // button is found released.
                StartCoroutine(CameraRotate());
            }
        }
        #endregion

        #region methods

        /// <summary>
        /// Move with the arrows
        /// </summary>
        private void ArrowMove()
        {
            if (!arrowMove)
                return;

            // Moves along the camera's own right and up axes, so after rotation these directions
            // can include height. Example: size 50, sensitivity 1 gives 50 units per second.
            if (Input.GetKey(KeyCode.RightArrow))
                transform.position += transform.right * arrowSensivity * Time.deltaTime * cam.orthographicSize;
            if (Input.GetKey(KeyCode.UpArrow))
                transform.position += transform.up * arrowSensivity * Time.deltaTime * cam.orthographicSize;

            if (Input.GetKey(KeyCode.LeftArrow))
                transform.position -= transform.right * arrowSensivity * Time.deltaTime * cam.orthographicSize;
            if (Input.GetKey(KeyCode.DownArrow))
                transform.position -= transform.up * arrowSensivity * Time.deltaTime * cam.orthographicSize;

            // Scales the size by (1 ± sensitivity × deltaTime) each frame, e.g. ×1.016 at 60 fps,
            // clamped to the size range.
            if (Input.GetKey(KeyCode.PageUp))
                cam.orthographicSize = Mathf.Min(cam.orthographicSize * (1 + arrowSensivity * Time.deltaTime), maxDistance);
            if (Input.GetKey(KeyCode.PageDown))
                cam.orthographicSize = Mathf.Max(cam.orthographicSize * (1 - arrowSensivity * Time.deltaTime), minDistance);
        }

        /// <summary>
        /// Move with mouse
        /// </summary>
        private void CornerMove()
        {
            if (!cornerMove)
                return;

            Vector3 position = Input.mousePosition;
            int width = Screen.width;
            int height = Screen.height;

            // Acts only while the cursor is inside the window; the bands are the outer 5% of each
            // side, e.g. x ≤ 96 or x ≥ 1824 on a 1920-pixel width.
            if (position.x >= 0 && position.y >= 0 && position.x <= width && position.y <= height)
            {
                // Unlike ArrowMove, this uses world X and Z, with screen vertical mapped to world
                // Z, regardless of camera rotation.
                if (position.x >= width * 0.95f) transform.position += new Vector3(1, 0, 0) * cornerSensivity * Time.deltaTime * cam.orthographicSize;
                if (position.x <= width * 0.05f) transform.position += new Vector3(-1, 0, 0) * cornerSensivity * Time.deltaTime * cam.orthographicSize;
                if (position.y >= height * 0.95f) transform.position += new Vector3(0, 0, 1) * cornerSensivity * Time.deltaTime * cam.orthographicSize;
                if (position.y <= height * 0.05f) transform.position += new Vector3(0, 0, -1) * cornerSensivity * Time.deltaTime * cam.orthographicSize;
            }
        }

        /// <summary>
        /// Coroutine for zooming with mouse wheel
        /// </summary>
        private IEnumerator CameraZoomUpdate()
        {
            while (true)
            {
                if (allowZoom)
                {
                    // One scroll step in a frame changes the size by 10%, whatever its magnitude.
                    // Forward zooms in to no less than minDistance, and backward zooms out to no
                    // more than maxDistance.
                    if (Input.GetAxis("Mouse ScrollWheel") > 0f) cam.orthographicSize = Mathf.Max(cam.orthographicSize * 0.9f, minDistance);
                    if (Input.GetAxis("Mouse ScrollWheel") < 0f) cam.orthographicSize = Mathf.Min(cam.orthographicSize * 1.1f, maxDistance);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Coroutine for dragging with mouse button 2
        /// </summary>
        private IEnumerator CameraDragUpdate()
        {
            while (true)
            {
                if (mouseDrag)
                    if (Input.GetKeyDown(KeyCode.Mouse2))
                    {
                        // Waits one frame and then requires the button to still be held before
                        // dragging starts.
                        yield return null;
                        if (Input.GetKey(KeyCode.Mouse2))
                        {
                            var mousePosition = Input.mousePosition;
                            while (Input.GetKey(KeyCode.Mouse2))
                            {
                                // Pixel offset since the last applied move. The camera moves
                                // opposite to it, so the map follows the cursor. The reference
                                // point is updated only when movement occurred.
                                var deltaPosition = Input.mousePosition - mousePosition;
                                if (deltaPosition.sqrMagnitude > 0f)
                                {
                                    var dragValue = dragSensivity * cam.orthographicSize;
                                    transform.position -= transform.right * deltaPosition.x * Time.deltaTime * dragValue;
                                    transform.position -= transform.up * deltaPosition.y * Time.deltaTime * dragValue;
                                    mousePosition = Input.mousePosition;
                                }
                                yield return null;
                            }
                        }
                    }

                yield return null;
            }
        }

        /// <summary>
        /// Coroutine for rotating with right mouse
        /// </summary>
        private IEnumerator CameraRotate()
        {
            // The 0.05 s timer means a click released before then ends the coroutine without any
            // rotation.
            float timer = 0.05f;
            // The orbit pivot is fixed at press time as the world point under the cursor.
            var mousePosition = GetMousePosition();
            float sensitivity = 500.0f;

            while (true)
            {
                timer -= Time.deltaTime;
                if (!Input.GetKey(KeyCode.Mouse1))
                    yield break;

                if (timer < 0)
                {
                    var eulerAngles = transform.eulerAngles;
                    var delta = -Input.GetAxis("Mouse Y") * sensitivity * Time.deltaTime;
                    //limit movement mouse up and down 
                    if (eulerAngles.x + delta > 10 && eulerAngles.x + delta < 90)
                    {
                        transform.RotateAround(mousePosition, transform.right, delta);
                    }
                    transform.RotateAround(mousePosition, Vector3.up, Input.GetAxis("Mouse X") * sensitivity * Time.deltaTime);

                    // These checks use the angles read before this step's rotations. If they fall
                    // outside the range, the rotation is overwritten with the clamped pitch and
                    // the earlier yaw and roll.
                    if (eulerAngles.x < 10)
                    {
                        transform.eulerAngles = new Vector3(10, eulerAngles.y, eulerAngles.z);
                    }
                    else if (eulerAngles.x > 90)
                    {
                        transform.eulerAngles = new Vector3(90, eulerAngles.y, eulerAngles.z);
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Returns global position of the mouse
        /// </summary>
        public Vector3 GetMousePosition()
        {
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            if (Physics.Raycast(ray, out RaycastHit raycastHit))
            {
                return raycastHit.point;
            }
            else
            {
                // With no physics hit, this intersects the ray with the plane y = 0. Example:
                // origin y 20, direction y −0.5 gives distance 40. A horizontal ray gives a
                // non-finite result.
                float distance = -ray.origin.y / ray.direction.y;
                return ray.origin + ray.direction * distance;
            }
        }
        #endregion

        #region operators

        /// <summary>
        /// Implicit conversion CameraController -> Camera
        /// </summary>
        public static implicit operator Camera(CameraController c)
        {
            // This lets a CameraController be passed where a Camera is expected, and it yields
            // null before Awake.
            return c.cam;
        }
        #endregion
    }
}
