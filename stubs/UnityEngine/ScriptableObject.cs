// Stand-in for the engine: a data object that is not in a scene.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        /// <summary>A new instance (constructor and field initialisers run).</summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}
