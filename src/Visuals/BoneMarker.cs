using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// A marker overlaid on whichever skeleton bone is selected: a cross along
    /// the world axes at the bone, and a stick from its parent, drawn on top of
    /// everything so it shows exactly where the selection is.
    /// </summary>
    /// <remarks>
    /// It is given the bone's Transform rather than a pose and reads it every
    /// frame, so it always shows the bone where it currently is.
    /// </remarks>
    internal class BoneMarker : MonoBehaviour
    {
        private const float ArmLength = 0.07f;
        private static readonly Color CrossColor = new Color(1f, 0.9f, 0.2f, 1f);
        private static readonly Color StickColor = new Color(1f, 0.9f, 0.2f, 0.45f);

        private static BoneMarker _instance;
        private static Material _material;

        private Transform _bone;
        private LineRenderer _cross;
        private LineRenderer _stick;

        /// <summary>The bone currently being marked, or null when nothing is.</summary>
        internal static Transform Current => _instance == null ? null : _instance._bone;

        internal static void Show(Transform bone)
        {
            if (_instance == null)
            {
                _instance = new GameObject("RM_BoneMarker").AddComponent<BoneMarker>();
                _instance._cross = _instance.Line("cross", CrossColor, 0.012f);
                _instance._stick = _instance.Line("stick", StickColor, 0.005f);
            }
            _instance._bone = bone;
            _instance.LateUpdate();
        }

        internal static void Hide()
        {
            if (_instance != null) Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        // ----------------------------------------------------------------
        // Building.

        private LineRenderer Line(string name, Color color, float width)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);

            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = SeeThrough();
            line.startColor = line.endColor = color;
            line.startWidth = line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.positionCount = 0;

            return line;
        }

        // ----------------------------------------------------------------
        // Per frame, after the bones have been driven.

        private void LateUpdate()
        {
            if (_bone == null) { Hide(); return; }

            Vector3 at = _bone.position;

            _cross.positionCount = 8;
            _cross.SetPositions(new[]
            {
                at + Vector3.right * ArmLength, at - Vector3.right * ArmLength, at,
                at + Vector3.up    * ArmLength, at - Vector3.up    * ArmLength, at,
                at + Vector3.forward * ArmLength, at - Vector3.forward * ArmLength,
            });

            Transform parent = _bone.parent;
            if (parent == null)
            {
                _stick.positionCount = 0;
                return;
            }

            _stick.positionCount = 2;
            _stick.SetPosition(0, parent.position);
            _stick.SetPosition(1, at);
        }

        // ----------------------------------------------------------------
        // See through the creature.

        /// <summary>
        /// Drawn last, with ZTest Always, so the bone is never left hidden
        /// behind the thing it is part of. Built once and shared.
        /// </summary>
        private static Material SeeThrough()
        {
            if (_material != null) return _material;

            Shader shader = ShaderLookup.Find("Bone marker", new[] { "Hidden/Internal-Colored" });
            if (shader == null)
                return _material = GlowMaterials.Additive("Bone marker", GlowMaterials.White());

            _material = new Material(shader)
            {
                renderQueue = 5000,
                hideFlags   = HideFlags.HideAndDontSave,
            };
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_Cull",     (int)UnityEngine.Rendering.CullMode.Off);
            _material.SetInt("_ZWrite",   0);
            _material.SetInt("_ZTest",    (int)UnityEngine.Rendering.CompareFunction.Always);
            return _material;
        }
    }
}
