// Stand-in for the engine: the base of every scene object and asset. A destroyed object equals
// null and is false as a bool; Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private string m_Name = "";

        /// <summary>Set once the end of a frame has carried out Destroy.</summary>
        internal bool destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Destroys a GameObject (with its children) or a component at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            Simulation.QueueDestroy(obj);
        }

        /// <summary>
        /// Clones the hierarchy of original (a GameObject or a component's GameObject) into the
        /// scene and returns the clone of original.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, (position, rotation));
        }

        /// <summary>The first live component of type T on an active object, in scene order.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Simulation.FindAll<T>())
                return found;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return new List<T>(Simulation.FindAll<T>()).ToArray();
        }
    }
}
