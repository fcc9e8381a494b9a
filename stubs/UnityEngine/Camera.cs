// Stand-in for the engine: a camera's projection, used to turn screen points into rays. Nothing
// is rendered.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;
        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private float m_NearClipPlane = 0.3f;
        [SerializeField] private Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in Simulation.FindAll<Camera>())
                    if (c.enabled && c.gameObject.tag == "MainCamera")
                        return c;
                return null;
            }
        }

        public bool orthographic { get { return m_Orthographic; } set { m_Orthographic = value; } }

        /// <summary>Half the height of the view in world units (orthographic).</summary>
        public float orthographicSize { get { return m_OrthographicSize; } set { m_OrthographicSize = value; } }

        /// <summary>Vertical field of view in degrees (perspective).</summary>
        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }

        /// <summary>The part of the screen drawn to, in 0..1 of the screen.</summary>
        public Rect rect { get { return m_Rect; } set { m_Rect = value; } }

        /// <summary>
        /// The ray from the near plane through a screen point (pixels, origin bottom-left), along the
        /// view direction when orthographic, from the eye otherwise.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float px = m_Rect.x * Screen.width, py = m_Rect.y * Screen.height;
            float pw = m_Rect.width * Screen.width, ph = m_Rect.height * Screen.height;
            float nx = (pos.x - px) / pw * 2f - 1f;
            float ny = (pos.y - py) / ph * 2f - 1f;
            float aspect = pw / ph;
            Transform t = transform;
            Vector3 forward = t.forward, right = t.right, up = t.up;
            if (m_Orthographic)
            {
                Vector3 origin = t.position + right * (nx * m_OrthographicSize * aspect) + up * (ny * m_OrthographicSize)
                    + forward * m_NearClipPlane;
                return new Ray(origin, forward);
            }
            float tan = System.MathF.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 dir = (forward + right * (nx * tan * aspect) + up * (ny * tan)).normalized;
            return new Ray(t.position + dir * (m_NearClipPlane / Vector3.Dot(dir, forward)), dir);
        }
    }
}
