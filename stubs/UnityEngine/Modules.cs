// Stand-in for the Unity engine (UnityEngine.dll): particles, animator, audio, IMGUI and UI text that keep the values set on them (nothing is simulated, drawn or heard).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds its settings on the system itself; the modules are views on it (as in Unity), so
    /// <c>var main = ps.main; main.startColor = c;</c> changes the system.
    /// </summary>
    public class ParticleSystem : Component
    {
        public float m_duration = 5f;
        public bool m_loop = true;
        public bool m_prewarm;
        public bool m_playOnAwake = true;
        public MinMaxCurve m_startLifetime = new MinMaxCurve(5f);
        public MinMaxCurve m_startSize = new MinMaxCurve(1f);
        public MinMaxCurve m_gravityModifier = new MinMaxCurve(0f);
        public MinMaxGradient m_startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        public ParticleSystemSimulationSpace m_simulationSpace = ParticleSystemSimulationSpace.Local;
        public float m_simulationSpeed = 1f;
        public ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        public ParticleSystemStopAction m_stopAction = ParticleSystemStopAction.None;

        public bool m_emissionEnabled = true;
        public MinMaxCurve m_rateOverTime = new MinMaxCurve(10f);
        public MinMaxCurve m_rateOverDistance = new MinMaxCurve(0f);

        public bool m_shapeEnabled = true;
        public ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        public Vector3 m_shapePosition;
        public Vector3 m_shapeRotation;
        public Vector3 m_shapeScale = new Vector3(1f, 1f, 1f);
        public float m_sphericalDirectionAmount;

        public bool m_colorOverLifetimeEnabled;
        public MinMaxGradient m_colorOverLifetime = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));

        /// <summary>Playing from the start (play on awake) until stopped.</summary>
        public bool m_playing = true;

        public MainModule main => new MainModule { m_system = this };

        public EmissionModule emission => new EmissionModule { m_system = this };

        public ShapeModule shape => new ShapeModule { m_system = this };

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { m_system = this };

        /// <summary>
        /// isPlaying starts true even when playOnAwake is false, and it stays true until Stop, even
        /// for a non-looping system past its duration. In Unity it is false until the system plays,
        /// and it turns false once a non-looping system has finished.
        /// </summary>
        public bool isPlaying => m_playing;

        /// <summary>
        /// stopBehavior is ignored here, since no particles exist to clear. In Unity,
        /// StopEmittingAndClear also removes the live particles, while StopEmitting lets them die
        /// out.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (withChildren)
            {
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                {
                    child.m_playing = false;
                }
            }
        }

        public struct MainModule
        {
            public ParticleSystem m_system;

            public float duration
            {
                get { return m_system.m_duration; }
                set { m_system.m_duration = value; }
            }

            public bool loop
            {
                get { return m_system.m_loop; }
                set { m_system.m_loop = value; }
            }

            public bool prewarm
            {
                get { return m_system.m_prewarm; }
                set { m_system.m_prewarm = value; }
            }

            public bool playOnAwake
            {
                get { return m_system.m_playOnAwake; }
                set { m_system.m_playOnAwake = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return m_system.m_startLifetime; }
                set { m_system.m_startLifetime = value; }
            }

            public MinMaxCurve startSize
            {
                get { return m_system.m_startSize; }
                set { m_system.m_startSize = value; }
            }

            public MinMaxCurve gravityModifier
            {
                get { return m_system.m_gravityModifier; }
                set { m_system.m_gravityModifier = value; }
            }

            public MinMaxGradient startColor
            {
                get { return m_system.m_startColor; }
                set { m_system.m_startColor = value; }
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get { return m_system.m_simulationSpace; }
                set { m_system.m_simulationSpace = value; }
            }

            public float simulationSpeed
            {
                get { return m_system.m_simulationSpeed; }
                set { m_system.m_simulationSpeed = value; }
            }

            public ParticleSystemScalingMode scalingMode
            {
                get { return m_system.m_scalingMode; }
                set { m_system.m_scalingMode = value; }
            }

            public ParticleSystemStopAction stopAction
            {
                get { return m_system.m_stopAction; }
                set { m_system.m_stopAction = value; }
            }
        }

        public struct EmissionModule
        {
            public ParticleSystem m_system;

            public bool enabled
            {
                get { return m_system.m_emissionEnabled; }
                set { m_system.m_emissionEnabled = value; }
            }

            public MinMaxCurve rateOverTime
            {
                get { return m_system.m_rateOverTime; }
                set { m_system.m_rateOverTime = value; }
            }

            public MinMaxCurve rateOverDistance
            {
                get { return m_system.m_rateOverDistance; }
                set { m_system.m_rateOverDistance = value; }
            }

            public float rateOverTimeMultiplier
            {
                get { return m_system.m_rateOverTime.constant; }
                set { m_system.m_rateOverTime.constant = value; }
            }

            public float rateOverDistanceMultiplier
            {
                get { return m_system.m_rateOverDistance.constant; }
                set { m_system.m_rateOverDistance.constant = value; }
            }
        }

        public struct ShapeModule
        {
            public ParticleSystem m_system;

            public bool enabled
            {
                get { return m_system.m_shapeEnabled; }
                set { m_system.m_shapeEnabled = value; }
            }

            public ParticleSystemShapeType shapeType
            {
                get { return m_system.m_shapeType; }
                set { m_system.m_shapeType = value; }
            }

            public Vector3 position
            {
                get { return m_system.m_shapePosition; }
                set { m_system.m_shapePosition = value; }
            }

            public Vector3 rotation
            {
                get { return m_system.m_shapeRotation; }
                set { m_system.m_shapeRotation = value; }
            }

            public Vector3 scale
            {
                get { return m_system.m_shapeScale; }
                set { m_system.m_shapeScale = value; }
            }

            public float sphericalDirectionAmount
            {
                get { return m_system.m_sphericalDirectionAmount; }
                set { m_system.m_sphericalDirectionAmount = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            public ParticleSystem m_system;

            public bool enabled
            {
                get { return m_system.m_colorOverLifetimeEnabled; }
                set { m_system.m_colorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return m_system.m_colorOverLifetime; }
                set { m_system.m_colorOverLifetime = value; }
            }
        }

        /// <summary>A constant value (the only form the stand-in keeps).</summary>
        public struct MinMaxCurve
        {
            public float constant;

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = default(Color);
                colorMax = default(Color);
                this.gradient = gradient;
            }

            public Color color
            {
                get { return colorMax; }
                set { colorMin = value; colorMax = value; }
            }
        }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemStopAction
    {
        None = 0,
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        Box = 5,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float length;
        public float speed;
        public float normalizedTime;
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;

        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>
    /// What an animator plays: its clips, and (the stand-in's record of the controller asset) its parameters and
    /// its states by full path ("Base Layer.Movement"); the first state is the default one. A state plays the clip
    /// named like the state's last part.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];

        public AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];

        public string[] m_states = new string[0];

        public string StateName(int fullPathHash)
        {
            foreach (string state in m_states)
            {
                if (Animator.StringToHash(state) == fullPathHash)
                {
                    return state;
                }
            }
            return null;
        }

        public AnimationClip ClipOf(string state)
        {
            if (state == null)
            {
                return null;
            }
            string shortName = state.Substring(state.LastIndexOf('.') + 1);
            foreach (AnimationClip clip in animationClips)
            {
                if (clip != null && clip.name == shortName)
                {
                    return clip;
                }
            }
            return null;
        }
    }

    /// <summary>Keeps its speed, parameter values and the state it was told to play; poses nothing.</summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController m_controller;

        /// <summary>Parameter values by name hash (triggers are bools). Replaced, never changed in place.</summary>
        public Dictionary<int, object> m_values = new Dictionary<int, object>();

        /// <summary>The state played on layer 0 (0 = the controller's default state).</summary>
        public int m_state;

        public float m_normalizedTime;

        public float m_transitionEnd = float.NegativeInfinity;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get
            {
                return m_controller;
            }
            set
            {
                m_controller = value;
                m_state = 0;
                m_normalizedTime = 0f;
            }
        }

        public AnimatorControllerParameter[] parameters => m_controller != null ? (AnimatorControllerParameter[])m_controller.m_parameters.Clone() : new AnimatorControllerParameter[0];

        /// <summary>Unity's hash of a name: CRC-32.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return unchecked((int)~crc);
        }

        private void Store(int id, object value)
        {
            var values = new Dictionary<int, object>(m_values);
            values[id] = value;
            m_values = values;
        }

        public void SetTrigger(string name)
        {
            SetTrigger(StringToHash(name));
        }

        /// <summary>
        /// The trigger stays true until a later SetBool or SetTrigger replaces it. In Unity, a
        /// transition that consumes a trigger resets it.
        /// </summary>
        public void SetTrigger(int id)
        {
            Store(id, true);
        }

        public void SetBool(string name, bool value)
        {
            SetBool(StringToHash(name), value);
        }

        public void SetBool(int id, bool value)
        {
            Store(id, value);
        }

        public bool GetBool(string name)
        {
            return GetBool(StringToHash(name));
        }

        public bool GetBool(int id)
        {
            return m_values.TryGetValue(id, out object value) && value is bool b && b;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(StringToHash(name), value);
        }

        public void SetFloat(int id, float value)
        {
            Store(id, value);
        }

        public float GetFloat(string name)
        {
            return GetFloat(StringToHash(name));
        }

        public float GetFloat(int id)
        {
            return m_values.TryGetValue(id, out object value) && value is float f ? f : 0f;
        }

        /// <summary>
        /// layerIndex is ignored, so a state on any layer counts. Unity checks only the given
        /// layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID)
        {
            return m_controller != null && m_controller.StateName(stateID) != null;
        }

        /// <summary>
        /// The state and time change at once and the layer is ignored. In Unity, Play takes effect
        /// at the animator's next update. A normalizedTime of negative infinity there means
        /// starting the state from its beginning, or keeping its time if it is already playing,
        /// rather than being stored as is.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            m_state = stateNameHash;
            m_normalizedTime = normalizedTime;
            m_transitionEnd = float.NegativeInfinity;
        }

        /// <summary>Switches to the state at once; in transition for the given seconds.</summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration)
        {
            // Here the target becomes the current state at once. During a transition Unity's
            // GetCurrentAnimatorStateInfo still reports the source state, and the target shows up
            // in GetNextAnimatorStateInfo.
            m_state = stateHashName;
            m_normalizedTime = 0f;
            m_transitionEnd = Time.time + fixedTransitionDuration;
        }

        public bool IsInTransition(int layerIndex)
        {
            return Time.time < m_transitionEnd;
        }

        private string CurrentState()
        {
            if (m_controller == null)
            {
                return null;
            }
            if (m_state == 0)
            {
                return m_controller.m_states.Length > 0 ? m_controller.m_states[0] : null;
            }
            return m_controller.StateName(m_state);
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            string state = CurrentState();
            AnimationClip clip = m_controller != null ? m_controller.ClipOf(state) : null;
            // speed is always 1 and normalizedTime never advances here, because nothing is
            // simulated. Unity reports the state's speed and advances normalizedTime as the state
            // plays.
            return new AnimatorStateInfo
            {
                fullPathHash = state != null ? StringToHash(state) : m_state,
                length = clip != null ? clip.length : 0f,
                speed = 1f,
                normalizedTime = m_normalizedTime,
            };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            AnimationClip clip = m_controller != null ? m_controller.ClipOf(CurrentState()) : null;
            return clip != null ? new[] { new AnimatorClipInfo { clip = clip, weight = 1f } } : new AnimatorClipInfo[0];
        }
    }

    /// <summary>A sound's name and length; the stand-in holds no samples.</summary>
    public class AudioClip : Object
    {
        public float length;
    }

    /// <summary>Keeps its settings and whether it is playing (by the clip's length on Time.time); makes no sound.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public float dopplerLevel { get; set; } = 1f;

        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool m_playing;

        public float m_startedAt;

        public float m_time;

        public float m_oneShotsEnd = float.NegativeInfinity;

        /// <summary>The playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (!m_playing || clip == null || clip.length <= 0f)
                {
                    return m_time;
                }
                float elapsed = Time.time - m_startedAt;
                return loop ? elapsed % clip.length : Math.Min(elapsed, clip.length);
            }
            set
            {
                m_time = value;
                m_startedAt = Time.time - value;
            }
        }

        public bool isPlaying
        {
            get
            {
                bool main = m_playing && clip != null && (loop || Time.time - m_startedAt < clip.length);
                return main || Time.time < m_oneShotsEnd;
            }
        }

        public void Play()
        {
            m_playing = clip != null;
            m_startedAt = Time.time - m_time;
        }

        public void Stop()
        {
            m_playing = false;
            m_time = 0f;
            m_oneShotsEnd = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null)
            {
                m_oneShotsEnd = Math.Max(m_oneShotsEnd, Time.time + clip.length);
            }
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20,
    }

    /// <summary>Immediate-mode GUI: draws nothing, keeps this frame's calls in <see cref="m_drawn"/>.</summary>
    public class GUI
    {
        public struct DrawCall
        {
            public string kind;
            public Rect position;
            public string text;
            public Texture image;
            public GUIStyle style;
        }

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>The calls made during frame <see cref="m_drawnFrame"/> (the latest frame that drew).</summary>
        public static List<DrawCall> m_drawn = new List<DrawCall>();

        public static int m_drawnFrame = -1;

        private static void Keep(DrawCall call)
        {
            if (m_drawnFrame != Time.frameCount)
            {
                m_drawn = new List<DrawCall>();
                m_drawnFrame = Time.frameCount;
            }
            m_drawn.Add(call);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Keep(new DrawCall { kind = "Label", position = position, text = text, style = style });
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Keep(new DrawCall { kind = "DrawTexture", position = position, image = image });
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;
    }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public FontStyle fontStyle { get; set; } = FontStyle.Normal;

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleCenter = 4,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    /// <summary>A UI transform: its rectangle is its size around its pivot.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Only sizeDelta and pivot make the rectangle; e.g. sizeDelta (100, 100) with pivot (0.5,
        /// 0.5) gives x = -50, y = -50, 100 by 100. In Unity the size also adds the parent's size
        /// times the gap between the anchors, so this matches Unity only when the anchors meet at
        /// one point.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : UnityEngine.Object
    {
    }
}

namespace UnityEngine.UI
{
    /// <summary>A UI element's colour; CrossFadeAlpha keeps the alpha it fades to.</summary>
    public class Graphic : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Color color { get; set; } = new UnityEngine.Color(1f, 1f, 1f, 1f);

        public float m_fadeAlpha = 1f;

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            // The alpha is kept at once, and duration and ignoreTimeScale are ignored. Unity fades
            // the CanvasRenderer's alpha over the duration. In both, color is left unchanged.
            m_fadeAlpha = alpha;
        }
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
