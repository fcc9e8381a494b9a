// Stand-in for the engine: Object.Instantiate. Each component of the clone is built anew (its
// constructor and field initialisers run); only serialised fields (public, or [SerializeField])
// are copied, and references into the template are pointed at the matching part of the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        internal static Object Clone(Object original, (Vector3 position, Quaternion rotation)? place)
        {
            GameObject root = original is Component oc ? oc.gameObject : original as GameObject;
            if (root == null)
                return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var made = new List<GameObject>();
            GameObject clone = CloneObject(root, null, map, pairs, made);
            clone.name = root.name + "(Clone)";

            foreach (var (from, to) in pairs)
                CopyFields(from, to, map);
            if (place.HasValue)
            {
                clone.transform.position = place.Value.position;
                clone.transform.rotation = place.Value.rotation;
            }

            foreach (GameObject g in made)
                foreach (Component c in g.components)
                    if (!(c is Transform))
                        Simulation.Added(c);
            return map[original];
        }

        /// <summary>A copy of an asset that is not a scene object (a Material, a ScriptableObject...).</summary>
        private static Object CloneAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs, List<GameObject> made)
        {
            var types = source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes;
            var go = new GameObject(source.name, types);
            made.Add(go);
            go.layer = source.layer;
            go.tag = source.tag;
            go.activeSelfValue = source.activeSelfValue;
            map[source] = go;
            map[source.transform] = go.transform;
            if (parent != null)
                go.transform.SetParent(parent, false);
            pairs.Add((source.transform, go.transform));

            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed)
                    continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in source.transform.children)
                CloneObject(child.gameObject, go.transform, map, pairs, made);
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (IsSerialized(f))
                        f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, map, depth));
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || (f.Attributes & FieldAttributes.NotSerialized) != 0)
                return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                return false;
            return IsSerializable(f.FieldType, true);
        }

        /// <summary>Types the engine stores: plain values, objects by reference, [Serializable] types, and arrays or lists of those.</summary>
        private static bool IsSerializable(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                return true;
            if (type.IsArray)
                return allowCollection && type.GetArrayRank() == 1 && IsSerializable(type.GetElementType(), false);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return allowCollection && IsSerializable(type.GetGenericArguments()[0], false);
            if (type.IsAbstract || type.IsInterface || type.IsGenericType || typeof(Delegate).IsAssignableFrom(type))
                return false;
            return (type.Attributes & TypeAttributes.Serializable) != 0 && (type.Namespace == null || !type.Namespace.StartsWith("System"));
        }

        private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null in this stub. Unity's copy instead gives a null string,
            // array, list or [Serializable] class field an empty or newly constructed value.
            if (value == null)
                return null;
            if (value is Object o)
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string)
                return value;
            if (depth >= MaxDepth)
                return null;
            if (value is Array array)
            {
                Type element = declared.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), element, map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                Type element = declared.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(declared);
                foreach (object item in list)
                    copy.Add(CopyValue(item, element, map, depth + 1));
                return copy;
            }
            // A [Serializable] class or struct is stored by value, as its declared type.
            object result = declared.IsValueType || declared.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(declared, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(declared);
            CopyFields(value, result, map, depth + 1);
            return result;
        }
    }
}
