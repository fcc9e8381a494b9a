// Stand-in for the engine: the part of the engine's loop the player drives. It holds the scene
// (objects in creation order), calls the scripts' callbacks by name, runs coroutines, carries out
// Destroy at the end of each frame and reloads the scene when SceneManager.LoadScene asks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Simulation
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> callbacks = new Dictionary<(Type, string), MethodInfo>();
        private static int templateDepth;
        private static double fixedAccumulator;
        private static int? pendingLoad;

        /// <summary>True while a scene is being built: callbacks wait for StartScene.</summary>
        public static bool Loading { get; private set; }

        /// <summary>Player: builds the scene of that build index (SceneManager.LoadScene calls it).</summary>
        public static Action<int> SceneBuilder;

        /// <summary>The exceptions the scripts' callbacks threw; each was also logged, as the engine does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>The scene's objects in creation order (templates excluded).</summary>
        public static IReadOnlyList<GameObject> Objects { get { return objects; } }

        /// <summary>Player: clears the scene and every device, seeds Random, and starts building a scene.</summary>
        public static void Reset(int seed)
        {
            DestroyAll();
            coroutines.Clear();
            destroyQueue.Clear();
            Errors.Clear();
            fixedAccumulator = 0;
            pendingLoad = null;
            Time.Reset();
            Input.Reset();
            GL.Reset();
            Screen.width = 1440;
            Screen.height = 900;
            Random.InitState(seed);
            Loading = true;
        }

        /// <summary>Player: the scene is whole; Awake then OnEnable run for each component in scene order.</summary>
        public static void StartScene()
        {
            Loading = false;
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray())
                        Wake(c);
        }

        /// <summary>
        /// Player: a template object (an asset, as a prefab is): outside the scene, no callbacks,
        /// only cloned by Object.Instantiate. Objects parented to it become part of it.
        /// </summary>
        public static GameObject Template(string name, params Type[] components)
        {
            templateDepth++;
            try
            {
                return new GameObject(name, components);
            }
            finally
            {
                templateDepth--;
            }
        }

        /// <summary>Player: runs one frame.</summary>
        public static void Frame()
        {
            if (Loading)
                StartScene();
            Time.frameCount++;
            Time.time += Time.frameTime;

            RunStarts();
            fixedAccumulator += Time.frameTime;
            // Every fixed step that is due runs in this frame, with no cap like Unity's maximum
            // delta time, so a long frameTime gives many FixedUpdate calls in one frame.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-7)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    CallAll("FixedUpdate", true);
                }
                finally
                {
                    Time.inFixedStep = false;
                }
            }
            RunStarts();
            CallAll("Update", true);
            StepCoroutines();
            CallAll("LateUpdate", true);
            CallAll("OnRenderObject", false);
            // OnGUI runs once per frame here, while Unity calls it several times a frame, once for
            // each GUI event.
            CallAll("OnGUI", false);

            GL.EndFrame();
            Input.EndFrame();
            ProcessDestroys();

            // Unity finishes LoadScene in the next frame; here the old scene is torn down, and the
            // new one is built and woken, at the end of the frame that asked for it.
            if (pendingLoad.HasValue)
            {
                int index = pendingLoad.Value;
                pendingLoad = null;
                DestroyAll();
                Loading = true;
                SceneBuilder?.Invoke(index);
                StartScene();
            }
        }

        internal static void RequestLoad(int index)
        {
            pendingLoad = index;
        }

        internal static void Register(GameObject go)
        {
            if (templateDepth > 0)
                go.isTemplate = true;
            else
                objects.Add(go);
        }

        /// <summary>An object moved under a template becomes part of the template.</summary>
        internal static void Reparented(GameObject go)
        {
            Transform parent = go.transform.parent;
            if (parent == null || !parent.gameObject.isTemplate || go.isTemplate)
                return;
            foreach (GameObject g in Subtree(go))
            {
                g.isTemplate = true;
                objects.Remove(g);
                foreach (Component c in g.components)
                    if (c is MonoBehaviour mb)
                        behaviours.Remove(mb);
            }
        }

        internal static void Added(Component c)
        {
            if (c.gameObject.isTemplate)
                return;
            if (c is MonoBehaviour mb)
                behaviours.Add(mb);
            if (!Loading && c.gameObject.activeInHierarchy)
                Wake(c);
        }

        /// <summary>Awake (once), then OnEnable if the behaviour is enabled.</summary>
        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.awoken || b.destroyed)
                return;
            b.awoken = true;
            Call(b, "Awake");
            Refresh(b);
        }

        /// <summary>Calls OnEnable or OnDisable when the behaviour's enabled or active state has changed.</summary>
        internal static void Refresh(Behaviour b)
        {
            if (!b.awoken || b.destroyed || b.gameObject.isTemplate)
                return;
            bool should = b.enabled && b.gameObject.activeInHierarchy;
            if (should && !b.live)
            {
                b.live = true;
                Call(b, "OnEnable");
            }
            else if (!should && b.live)
            {
                b.live = false;
                Call(b, "OnDisable");
            }
        }

        /// <summary>SetActive: wakes or refreshes every component below go.</summary>
        internal static void RefreshHierarchy(GameObject go)
        {
            if (go.isTemplate || Loading)
                return;
            foreach (GameObject g in Subtree(go))
                foreach (Component c in g.components.ToArray())
                    if (c is Behaviour b)
                    {
                        if (!b.awoken && g.activeInHierarchy)
                            Wake(b);
                        else
                            Refresh(b);
                    }
        }

        internal static IEnumerable<T> FindAll<T>() where T : Object
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy)
                    continue;
                if (go is T g)
                    yield return g;
                foreach (Component c in go.components.ToArray())
                    if (c is T found && !c.destroyed)
                        yield return found;
            }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            var stack = new Stack<Transform>();
            stack.Push(root.transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.Add(t.gameObject);
                for (int i = t.children.Count - 1; i >= 0; i--)
                    stack.Push(t.children[i]);
            }
            return list;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && !b.started && !b.destroyed)
                {
                    b.started = true;
                    Call(b, "Start");
                }
        }

        private static void CallAll(string name, bool needsStart)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && !b.destroyed && (b.started || !needsStart))
                    Call(b, name);
        }

        private static void Call(Behaviour b, string name)
        {
            if (!(b is MonoBehaviour))
                return;
            MethodInfo m = FindCallback(b.GetType(), name);
            if (m == null)
                return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException ?? e);
            }
        }

        private static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogError(e);
        }

        /// <summary>A parameterless instance method of that name, private ones and base classes' included.</summary>
        private static MethodInfo FindCallback(Type type, string name)
        {
            if (callbacks.TryGetValue((type, name), out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            callbacks[(type, name)] = found;
            return found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine, lastStepFrame = Time.frameCount };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            try
            {
                // Whatever the routine yields is ignored and each step waits exactly one frame, so
                // WaitForSeconds or a yielded coroutine does not delay it as it does in Unity.
                if (!c.routine.MoveNext())
                    c.done = true;
            }
            catch (Exception e)
            {
                c.done = true;
                Report(e);
            }
        }

        /// <summary>Resumes each coroutine once a frame; those of destroyed or inactive objects stop.</summary>
        private static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done)
                    continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)
                    c.done = true;
                else if (c.lastStepFrame < Time.frameCount)
                {
                    c.lastStepFrame = Time.frameCount;
                    Step(c);
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !destroyQueue.Contains(obj))
                destroyQueue.Add(obj);
        }

        /// <summary>Carries out the queued Destroy calls: OnDisable, then OnDestroy, then the object is gone.</summary>
        private static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (obj.destroyed)
                    continue;
                // A Transform passed to Destroy is skipped here without any message, while Unity
                // logs an error for it.
                if (obj is GameObject go)
                    DestroyObjects(Subtree(go));
                else if (obj is Component c && !(c is Transform))
                {
                    DestroyComponents(new List<Component> { c });
                    c.gameObject.components.Remove(c);
                }
                else if (!(obj is Component))
                    obj.destroyed = true;
            }
        }

        private static void DestroyObjects(List<GameObject> list)
        {
            var all = new List<Component>();
            foreach (GameObject g in list)
                all.AddRange(g.components);
            DestroyComponents(all);
            foreach (GameObject g in list)
            {
                g.destroyed = true;
                objects.Remove(g);
            }
            Transform root = list[0].transform;
            if (root.parent != null)
                root.parent.children.Remove(root);
        }

        private static void DestroyComponents(List<Component> list)
        {
            foreach (Component c in list)
                if (c is Behaviour b && b.live)
                {
                    b.live = false;
                    Call(b, "OnDisable");
                }
            foreach (Component c in list)
                if (c is Behaviour b && b.awoken)
                    Call(b, "OnDestroy");
            foreach (Component c in list)
            {
                c.destroyed = true;
                if (c is MonoBehaviour mb)
                    behaviours.Remove(mb);
            }
        }

        private static void DestroyAll()
        {
            destroyQueue.Clear();
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null)
                    destroyQueue.Add(go);
            ProcessDestroys();
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
        }
    }
}
