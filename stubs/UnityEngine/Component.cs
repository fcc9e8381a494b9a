// Stand-in for the engine: components and behaviours attached to a GameObject.
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject.transform; } }

        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }
    }

    /// <summary>A component that can be switched on and off; OnEnable / OnDisable follow.</summary>
    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        /// <summary>Awake has run (or would have, for a component without one).</summary>
        internal bool awoken;

        /// <summary>OnEnable has run and OnDisable not since.</summary>
        internal bool live;

        internal bool started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                Simulation.Refresh(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs routine up to its first yield now; it then resumes once a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Simulation.StartCoroutine(this, routine);
        }
    }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int lastStepFrame;
        internal bool done;
    }
}
