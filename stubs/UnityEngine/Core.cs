// Stand-in for the Unity engine (UnityEngine.dll): plain types that let the mod run outside Unity (object model).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null and converts to false,
    /// as in Unity.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = Interlocked.Increment(ref s_nextId);
        private string m_objectName;
        internal bool m_isDestroyed;
        internal bool m_destroyQueued;

        public virtual string name
        {
            get => m_objectName ?? "";
            set => m_objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_isDestroyed;

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == (Object)other;
        }

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, false, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Cloner.Instantiate(original, parent, worldPositionStays, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Instantiate(original, null, false, (position, rotation));
        }

        /// <summary>Destroys the object at the end of the current frame step (or the first step after <paramref name="t"/> seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj.m_destroyQueued)
            {
                return;
            }
            obj.m_destroyQueued = true;
            PlayerLoop.QueueDestroy(obj, Time.time + Math.Max(0f, t));
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so an asset is destroyed either way;
        /// Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            DestroyNow(obj);
        }

        /// <summary>There is one scene that is never unloaded, so every object already survives loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead (" + t.name + ").");
            }
            else if (obj is Component c)
            {
                c.DestroyComponent(true);
            }
            else
            {
                // A destroyed ScriptableObject gets only OnDestroy in this stub, while Unity sends
                // it OnDisable first.
                if (obj is ScriptableObject)
                {
                    Messages.Call(obj, Messages.For(obj.GetType()).OnDestroy);
                }
                obj.m_isDestroyed = true;
            }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject != null ? m_gameObject.transform : null;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                {
                    m_gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>Removes the component from its object, running OnDisable / OnDestroy on a script.</summary>
        internal virtual void DestroyComponent(bool detach)
        {
            if (m_isDestroyed)
            {
                return;
            }
            m_isDestroyed = true;
            PlayerLoop.Unregister(this);
            if (detach && m_gameObject != null)
            {
                PlayerLoop.RemoveRef(m_gameObject.m_components, this);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                {
                    return;
                }
                m_enabled = value;
                if (this is MonoBehaviour mb && mb.m_awoken && !m_isDestroyed && gameObject != null && gameObject.activeInHierarchy)
                {
                    Messages.Call(mb, value ? mb.Msg.OnEnable : mb.Msg.OnDisable);
                }
            }
        }

        public bool isActiveAndEnabled => !m_isDestroyed && m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// A script. Awake runs when it first becomes active, Start before its first frame, then
    /// Update / LateUpdate / FixedUpdate / OnGUI each <see cref="PlayerLoop.Step"/>.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        private Messages m_messages;

        internal Messages Msg => m_messages ?? (m_messages = Messages.For(GetType()));

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }
            if (m_isDestroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            PlayerLoop.StopCoroutines(this, null);
        }

        public void Invoke(string methodName, float time)
        {
            PlayerLoop.AddInvoke(this, methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke()
        {
            PlayerLoop.CancelInvoke(this, null);
        }

        /// <summary>Awake (once), then OnEnable if enabled: the script has just become active.</summary>
        internal void Activate()
        {
            if (m_isDestroyed)
            {
                return;
            }
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Call(this, Msg.Awake);
            }
            if (enabled && !m_isDestroyed && gameObject.activeInHierarchy)
            {
                Messages.Call(this, Msg.OnEnable);
            }
        }

        internal void Deactivate()
        {
            PlayerLoop.StopCoroutines(this, null);
            if (m_awoken && enabled)
            {
                Messages.Call(this, Msg.OnDisable);
            }
        }

        private bool m_dying;

        /// <summary>OnDisable and OnDestroy, once: as in Unity, all the scripts of a destroyed object hear them before any is gone.</summary>
        internal void WillDestroy()
        {
            if (m_isDestroyed || m_dying)
            {
                return;
            }
            m_dying = true;
            if (gameObject != null && gameObject.activeInHierarchy)
            {
                Deactivate();
            }
            PlayerLoop.StopCoroutines(this, null);
            PlayerLoop.CancelInvoke(this, null);
            if (m_awoken)
            {
                Messages.Call(this, Msg.OnDestroy);
            }
        }

        internal override void DestroyComponent(bool detach)
        {
            if (m_isDestroyed)
            {
                return;
            }
            WillDestroy();
            base.DestroyComponent(detach);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages m = Messages.For(type);
            Messages.Call(so, m.Awake);
            Messages.Call(so, m.OnEnable);
            return so;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            AttachComponent(m_transform);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// This stub keeps any int as the layer, while Unity accepts only 0 to 31 and logs an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// This stub stores any string as the tag, while Unity throws when the tag is not defined
        /// in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => new SceneManagement.Scene(m_isDestroyed ? 0 : 1);

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }
                return !m_isDestroyed;
            }
        }

        /// <summary>
        /// An undefined tag just gives false here, unlike Unity, which reports an error for a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is a new one with only its name set, where Unity gives its shared built-in
            // primitive mesh.
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // In this stub Plane and Quad each get a BoxCollider that is flat on one axis,
                // while Unity gives both a MeshCollider.
                case PrimitiveType.Plane:
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                default:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_isDestroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy)
            {
                ActivationChanged(this, !was, true);
            }
        }

        /// <summary>Runs Awake / OnEnable (or OnDisable) down a subtree whose hierarchy activity just flipped.</summary>
        internal static void ActivationChanged(GameObject go, bool nowActive, bool isRoot)
        {
            if (!isRoot && !go.m_activeSelf)
            {
                return;
            }
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_isDestroyed && mb.m_gameObject == go)
                {
                    if (nowActive)
                    {
                        if (go.activeInHierarchy)
                        {
                            mb.Activate();
                        }
                    }
                    else
                    {
                        mb.Deactivate();
                    }
                }
            }
            foreach (Transform child in go.m_transform.m_children.ToArray())
            {
                ActivationChanged(child.m_gameObject, nowActive, false);
            }
        }

        internal void AttachComponent(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            PlayerLoop.Register(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// The type's RequireComponent and DisallowMultipleComponent attributes are not honoured
        /// here; Unity adds the required components and refuses a second disallowed one.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (m_isDestroyed)
            {
                return null;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is Transform t)
            {
                m_transform.ReplaceWith(t);
                return t;
            }
            AttachComponent(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Activate();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found && !c.m_isDestroyed)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && !c.m_isDestroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            CollectOwn(result);
            return result.ToArray();
        }

        private void CollectOwn<T>(List<T> result)
        {
            foreach (Component c in m_components)
            {
                if (c is T found && !c.m_isDestroyed)
                {
                    result.Add(found);
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        /// <summary>Depth first from this object; an inactive object (and what is under it) counts only with includeInactive.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectChildren(includeInactive, result);
        }

        private void CollectChildren<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !m_activeSelf)
            {
                return;
            }
            CollectOwn(result);
            foreach (Transform child in m_transform.m_children)
            {
                child.m_gameObject.CollectChildren(includeInactive, result);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (includeInactive || go.m_activeSelf)
                {
                    T found = go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default;
        }

        /// <summary>Disables and destroys every script on this object and under it, then detaches it from its parent.</summary>
        internal void DestroyTree()
        {
            if (m_isDestroyed)
            {
                return;
            }
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true))
            {
                mb.WillDestroy();
            }
            foreach (Component c in m_components.ToArray())
            {
                if (!(c is Transform))
                {
                    c.DestroyComponent(false);
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject.DestroyTree();
            }
            m_transform.DestroyComponent(false);
            if (m_transform.m_parent != null)
            {
                PlayerLoop.RemoveRef(m_transform.m_parent.m_children, m_transform);
                m_transform.m_parent = null;
            }
            m_isDestroyed = true;
        }
    }

    /// <summary>Position, rotation and scale relative to a parent; world values are derived through the chain.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null)
                {
                    t = t.m_parent;
                }
                return t;
            }
        }

        public int childCount => m_children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_children[index];

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent)
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own descendant " + parent.name + ".");
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (m_parent != null)
            {
                PlayerLoop.RemoveRef(m_parent.m_children, this);
            }
            m_parent = parent;
            if (parent != null)
            {
                parent.m_children.Add(this);
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                if (parent == null)
                {
                    m_localScale = worldScale;
                }
                else
                {
                    Vector3 ps = parent.lossyScale;
                    m_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                }
            }
            if (gameObject.activeInHierarchy != wasActive)
            {
                GameObject.ActivationChanged(gameObject, !wasActive, true);
            }
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent != null ? m_parent.InverseTransformPoint(position) : position;
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return new Vector3(Div(p.x, m_localScale.x), Div(p.y, m_localScale.y), Div(p.z, m_localScale.z));
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self)
            {
                localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            }
        }

        /// <summary>AddComponent of a Transform subclass (RectTransform): the new one takes this one's place.</summary>
        internal void ReplaceWith(Transform t)
        {
            GameObject go = m_gameObject;
            t.m_localPosition = m_localPosition;
            t.m_localRotation = m_localRotation;
            t.m_localScale = m_localScale;
            t.m_parent = m_parent;
            if (m_parent != null)
            {
                m_parent.m_children[m_parent.m_children.FindIndex(x => ReferenceEquals(x, this))] = t;
            }
            foreach (Transform child in m_children)
            {
                child.m_parent = t;
                t.m_children.Add(child);
            }
            m_children.Clear();
            m_parent = null;
            t.m_gameObject = go;
            go.m_components[go.m_components.FindIndex(x => ReferenceEquals(x, this))] = t;
            go.m_transform = t;
            PlayerLoop.Unregister(this);
            PlayerLoop.Register(t);
            m_isDestroyed = true;
        }

        internal void CopyLocal(Transform from)
        {
            m_localPosition = from.m_localPosition;
            m_localRotation = from.m_localRotation;
            m_localScale = from.m_localScale;
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_handle;

        internal Scene(int handle)
        {
            m_handle = handle;
        }

        public bool IsValid() => m_handle != 0;
    }
}
