// Stand-in for the Unity engine (UnityEngine.dll): Object.Instantiate, copying objects the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Copies a GameObject hierarchy with all its components, or a single engine object. A copied field
    /// that points into the copied hierarchy points at the copy. What is copied follows Unity: public
    /// (or engine-owned) fields; lists and arrays are new with their elements copied the same way;
    /// [Serializable] data classes are copied deeply; other references are shared; private script state,
    /// readonly fields, delegates and dictionaries keep what the new object's constructor gave them.
    /// </summary>
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? placement)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (!(original is GameObject) && !(original is Component))
            {
                Object copy = (Object)Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.hideFlags = original.hideFlags;
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject)
                {
                    Messages m = Messages.For(copy.GetType());
                    Messages.Call(copy, m.Awake);
                    Messages.Call(copy, m.OnEnable);
                }
                return copy;
            }

            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var pairs = new List<(object src, object dst)>();
            GameObject root = CloneTree(source, map, pairs);
            root.name = source.name + "(Clone)";
            foreach (var (src, dst) in pairs)
            {
                CopyFields(src, dst, map);
                if (src is Behaviour b)
                {
                    ((Behaviour)dst).enabled = b.enabled;
                }
            }

            Transform rt = root.transform;
            Transform st = source.transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
            }
            if (placement != null)
            {
                rt.position = placement.Value.position;
                rt.rotation = placement.Value.rotation;
            }
            else if (parent == null || worldPositionStays)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
                if (parent != null)
                {
                    Vector3 ws = st.lossyScale;
                    Vector3 ps = parent.lossyScale;
                    rt.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
                }
            }
            if (root.activeInHierarchy)
            {
                GameObject.ActivationChanged(root, true, true);
            }
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<(object, object)> pairs)
        {
            var go = new GameObject(src.name)
            {
                layer = src.layer,
                tag = src.tag,
                hideFlags = src.hideFlags,
            };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;

            Transform st = src.transform;
            Transform dt = go.transform;
            if (st.GetType() != typeof(Transform))
            {
                var replacement = (Transform)Create(st.GetType());
                dt.ReplaceWith(replacement);
                dt = replacement;
                pairs.Add((st, dt));
            }
            dt.CopyLocal(st);
            map[st] = dt;

            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_isDestroyed)
                {
                    continue;
                }
                var copy = (Component)Create(c.GetType());
                go.AttachComponent(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in st.m_children)
            {
                GameObject childCopy = CloneTree(child.m_gameObject, map, pairs);
                childCopy.m_transform.m_parent = dt;
                dt.m_children.Add(childCopy.m_transform);
            }
            return go;
        }

        private static object Create(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        private static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;

        /// <summary>The fields a copy carries, from the type up to (not into) the engine's base classes.</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached))
            {
                return cached;
            }
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(GameObject))
                {
                    break;
                }
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsLiteral)
                    {
                        continue;
                    }
                    if (!IsEngine(t))
                    {
                        bool serialized = f.IsPublic || HasAttribute(f, "SerializeField");
                        if (!serialized || f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                        {
                            continue;
                        }
                    }
                    list.Add(f);
                }
            }
            cached = list.ToArray();
            s_fields[type] = cached;
            return cached;
        }

        /// <summary>
        /// Any attribute whose type is named SerializeField counts here, whatever its namespace,
        /// while Unity recognises only its own SerializeField.
        /// </summary>
        private static bool HasAttribute(FieldInfo f, string name)
        {
            foreach (object a in f.GetCustomAttributes(false))
            {
                if (a.GetType().Name == name || a.GetType().Name == name + "Attribute")
                {
                    return true;
                }
            }
            return false;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object value = CopyValue(f.GetValue(src), IsEngine(f.DeclaringType), map);
                if (value != Skip)
                {
                    f.SetValue(dst, value);
                }
            }
        }

        private static object CopyValue(object v, bool engine, Dictionary<object, object> map)
        {
            // A null field of a [Serializable] class stays null in the copy here, while Unity's
            // serializer gives the clone a new default instance.
            if (v == null)
            {
                return null;
            }
            if (v is Object o)
            {
                return map.TryGetValue(o, out object mapped) ? mapped : o;
            }
            Type t = v.GetType();
            if (t.IsValueType || v is string || v is Delegate)
            {
                return v;
            }
            if (v is Array array)
            {
                Type element = t.GetElementType();
                // An array of rank above one is copied shallowly here, while Unity's serializer
                // does not copy multidimensional arrays at all, so the clone keeps its own value.
                if (t.GetArrayRank() != 1 || element.IsValueType || element == typeof(string))
                {
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object e = CopyValue(array.GetValue(i), engine, map);
                    copy.SetValue(e == Skip ? array.GetValue(i) : e, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)v;
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in source)
                {
                    object e = CopyValue(item, engine, map);
                    copy.Add(e == Skip ? item : e);
                }
                return copy;
            }
            if (engine)
            {
                return v;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly && !(v is IEnumerable))
            {
                return DeepClone(v, map);
            }
            return v is IEnumerable ? Skip : v;
        }

        private static object DeepClone(object v, Dictionary<object, object> map)
        {
            // An object reached twice keeps one shared copy here, and cycles are followed; Unity's
            // serializer gives each field its own copy of a [Serializable] class and stops at a
            // fixed nesting depth.
            if (map.TryGetValue(v, out object done))
            {
                return done;
            }
            object copy = Create(v.GetType());
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }
}
