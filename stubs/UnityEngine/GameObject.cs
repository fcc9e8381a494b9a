// Stand-in for the engine: a named scene object holding a Transform and components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        /// <summary>A template (an asset): not in the scene, gets no callbacks, only cloned.</summary>
        internal bool isTemplate;

        public int layer;
        public string tag = "Untagged";

        /// <summary>A new object in the scene; typeof(RectTransform) among the types gives it a RectTransform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform t = rect ? new RectTransform() : new Transform();
            Attach(t);
            transform = t;
            Simulation.Register(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform { get; private set; }

        public bool activeInHierarchy
        {
            get
            {
                return activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            activeSelfValue = value;
            Simulation.RefreshHierarchy(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a new component; in a running scene its Awake and OnEnable run at once.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Simulation.Added(c);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found && !c.destroyed)
                    return found;
            return default(T);
        }
    }
}
