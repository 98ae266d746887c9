// Stand-in for the Unity engine (UnityEngine.dll): the frame driver, time, coroutines, random numbers and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The frame driver the host calls: <see cref="Step"/> advances <see cref="Time"/> and runs, on every
    /// active script, Start (once), FixedUpdate (once per elapsed fixed step), Update, due Invokes,
    /// coroutines, LateUpdate, OnGUI, and finally the destroys queued by
    /// <see cref="Object.Destroy(Object)"/>.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<Component> s_components = new List<Component>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float Due;
            public float Rate;
        }

        public static void Step(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            RunStarts();
            while (Time.NextFixedStep())
            {
                RunStarts();
                ForEachScript(m => m.FixedUpdate);
            }
            Time.EndFixedSteps();
            RunStarts();
            ForEachScript(m => m.Update);
            RunInvokes();
            ResumeCoroutines();
            ForEachScript(m => m.LateUpdate);
            ForEachScript(m => m.OnGUI);
            RunDestroys();
        }

        internal static void Register(Component c)
        {
            s_components.Add(c);
        }

        internal static void Unregister(Component c)
        {
            RemoveRef(s_components, c);
        }

        /// <summary>Removes that very object (Unity's == would match any destroyed object).</summary>
        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0)
            {
                list.RemoveAt(i);
            }
        }

        /// <summary>The live components of type T on active objects, in creation order.</summary>
        internal static List<T> Live<T>() where T : Component
        {
            var result = new List<T>();
            foreach (Component c in s_components)
            {
                if (c is T t && !c.m_isDestroyed && c.m_gameObject != null && c.m_gameObject.activeInHierarchy)
                {
                    result.Add(t);
                }
            }
            return result;
        }

        private static bool Runnable(MonoBehaviour mb)
        {
            return !mb.m_isDestroyed && mb.m_awoken && mb.enabled && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy;
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
            {
                if (!mb.m_started && Runnable(mb))
                {
                    mb.m_started = true;
                    MethodInfo start = mb.Msg.Start;
                    if (start != null && typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                    {
                        mb.StartCoroutine((IEnumerator)Messages.Call(mb, start));
                    }
                    else
                    {
                        Messages.Call(mb, start);
                    }
                }
            }
        }

        private static void ForEachScript(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in Live<MonoBehaviour>())
            {
                MethodInfo m = pick(mb.Msg);
                if (m != null && mb.m_started && Runnable(mb))
                {
                    Messages.Call(mb, m);
                }
            }
        }

        // ------------------------------------------------------------------ coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            co.Advance();
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_coroutines)
            {
                if (co.m_owner == owner && (routine == null || co.m_routine == routine))
                {
                    co.m_done = true;
                }
            }
        }

        private static void ResumeCoroutines()
        {
            // Passes until nothing moves, so a coroutine waiting on one that just finished goes on this frame.
            bool moved = true;
            for (int pass = 0; moved && pass < 100; pass++)
            {
                moved = false;
                foreach (Coroutine co in s_coroutines.ToArray())
                {
                    if (!co.m_done && co.Ready())
                    {
                        co.Advance();
                        moved = true;
                    }
                }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ------------------------------------------------------------------ Invoke / InvokeRepeating

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            s_invokes.Add(new InvokeEntry { Owner = owner, Method = method, Due = Time.time + time, Rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_invokes.RemoveAll(e => e.Owner == (object)owner && (method == null || e.Method == method));
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.Owner.m_isDestroyed)
                {
                    s_invokes.Remove(e);
                    continue;
                }
                int guard = 0;
                while (e.Due <= Time.time && s_invokes.Contains(e) && guard++ < 1000)
                {
                    if (e.Rate > 0f)
                    {
                        e.Due += e.Rate;
                    }
                    else
                    {
                        s_invokes.Remove(e);
                    }
                    if (e.Owner.m_gameObject != null && e.Owner.m_gameObject.activeInHierarchy)
                    {
                        Messages.Call(e.Owner, Messages.Find(e.Owner.GetType(), e.Method));
                    }
                }
            }
        }

        // ------------------------------------------------------------------ deferred destroy

        internal static void QueueDestroy(Object obj, float due)
        {
            s_destroys.Add((obj, due));
        }

        private static void RunDestroys()
        {
            for (int pass = 0; pass < 100; pass++)
            {
                List<(Object obj, float due)> due = s_destroys.FindAll(e => e.due <= Time.time);
                if (due.Count == 0)
                {
                    return;
                }
                s_destroys.RemoveAll(e => e.due <= Time.time);
                foreach (var entry in due)
                {
                    Object.DestroyNow(entry.obj);
                }
            }
        }
    }

    /// <summary>The engine messages a script type declares (private or public, found by name), cached per type.</summary>
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake;
        public MethodInfo Start;
        public MethodInfo Update;
        public MethodInfo LateUpdate;
        public MethodInfo FixedUpdate;
        public MethodInfo OnGUI;
        public MethodInfo OnEnable;
        public MethodInfo OnDisable;
        public MethodInfo OnDestroy;

        public static Messages For(Type type)
        {
            if (!s_cache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = Find(type, "Awake"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    OnGUI = Find(type, "OnGUI"),
                    OnEnable = Find(type, "OnEnable"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                };
                s_cache[type] = m;
            }
            return m;
        }

        /// <summary>The most derived parameterless instance method of that name.</summary>
        public static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Calls the message; an exception is logged, as Unity does, and the frame goes on.</summary>
        public static object Call(object target, MethodInfo method)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }

    public static class Time
    {
        private static float s_time;
        private static double s_timeAsDouble;
        private static float s_deltaTime;
        private static float s_fixedTime;
        private static bool s_inFixedStep;

        /// <summary>Seconds since the start; inside FixedUpdate the time of the fixed step, as in Unity.</summary>
        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static double timeAsDouble => s_inFixedStep ? s_fixedTime : s_timeAsDouble;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float deltaTime)
        {
            s_deltaTime = deltaTime;
            s_timeAsDouble += deltaTime;
            s_time = (float)s_timeAsDouble;
            frameCount++;
        }

        internal static bool NextFixedStep()
        {
            // Runs every elapsed fixed step with no cap; Unity limits the fixed steps of one frame
            // through Time.maximumDeltaTime.
            if (fixedDeltaTime <= 0f || s_fixedTime + fixedDeltaTime > s_time + 1E-05f)
            {
                return false;
            }
            s_fixedTime += fixedDeltaTime;
            s_inFixedStep = true;
            return true;
        }

        internal static void EndFixedSteps()
        {
            s_inFixedStep = false;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>Waits seconds of frame time: the stand-in has no time scale, so real time is game time.</summary>
    public sealed class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    /// <summary>A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal bool m_done;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_resumeAt;
        private int m_yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            m_stack.Push(routine);
        }

        internal bool Ready()
        {
            if (m_owner.m_isDestroyed || m_owner.m_gameObject == null || !m_owner.m_gameObject.activeInHierarchy)
            {
                m_done = true;
                return false;
            }
            if (Time.frameCount <= m_yieldFrame)
            {
                return false;
            }
            switch (m_wait)
            {
                case WaitForSeconds _:
                case WaitForSecondsRealtime _:
                    return Time.time >= m_resumeAt;
                case Coroutine other:
                    return other.m_done;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return true;
            }
        }

        /// <summary>Runs the coroutine to its next yield.</summary>
        internal void Advance()
        {
            while (!m_done)
            {
                if (m_stack.Count == 0)
                {
                    m_done = true;
                    return;
                }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_wait = y;
                m_yieldFrame = Time.frameCount;
                if (y is WaitForSeconds w)
                {
                    m_resumeAt = Time.time + w.m_Seconds;
                }
                else if (y is WaitForSecondsRealtime r)
                {
                    m_resumeAt = Time.time + r.waitTime;
                }
                return;
            }
        }
    }

    /// <summary>Unity's global random numbers: seedable with InitState, otherwise seeded from the clock.</summary>
    public static class Random
    {
        private static System.Random s_rng = new System.Random();

        public static void InitState(int seed)
        {
            s_rng = new System.Random(seed);
        }

        public static float value => (float)s_rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            return minInclusive < maxExclusive ? s_rng.Next(minInclusive, maxExclusive) : s_rng.Next(maxExclusive + 1, minInclusive + 1);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f)
                    {
                        return v;
                    }
                }
            }
        }
    }

    /// <summary>Unity's log: lines go to the console (errors to standard error).</summary>
    public static class Debug
    {
        public static void LogWarning(object message)
        {
            System.Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            System.Console.Error.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            System.Console.Error.WriteLine(exception);
        }
    }

    public static class Application
    {
        /// <summary>False once <see cref="Quit"/> is called; the host's frame loop stops on it.</summary>
        public static bool isPlaying { get; private set; } = true;

        public static event Action quitting;

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void Quit()
        {
            if (!isPlaying)
            {
                return;
            }
            isPlaying = false;
            quitting?.Invoke();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes that the host may set; Unity's Screen.width and Screen.height are read-only
        /// and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in PlayerLoop.Live<Camera>())
                {
                    if (c.enabled && c.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }
}
