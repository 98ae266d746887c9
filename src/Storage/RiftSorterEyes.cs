using RiftMagic.Config;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Storage
{
    /// <summary>
    /// Two glowing eyes set into the front of the <see cref="RiftSorter"/> chest. The config sets
    /// their size, spacing and position. While the lid is open, eyes set above its seam ride
    /// along with it. A size of zero hides them.
    /// </summary>
    internal class RiftSorterEyes : MonoBehaviour
    {
        private Transform _left;
        private Transform _right;
        private Light _light;
        private float _seed;
        private RiftSorterLid _lid;
        private bool _lidSought;

        private void Awake()
        {
            // Each chest gets its own noise row, so neighbouring chests do not pulse together.
            _seed = Random.value * 10f;

            Material material = GlowMaterials.Additive("Companion eyes", EyeGlow.Texture());
            // With no material no quads are made, and LateUpdate stops at the null eye.
            if (material == null)
            {
                return;
            }
            _left = MakeGlow("eyeL", material);
            _right = MakeGlow("eyeR", material);

            _light = EyeGlow.MakeLight(transform);
        }

        private Transform MakeGlow(string glowName, Material material)
        {
            GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = glowName;
            glow.transform.SetParent(transform, false);
            // A glow is only something to look at, so the quad's collider goes.
            Collider collider = glow.GetComponent<Collider>();
            if (collider != null)
            {
                DestroyImmediate(collider);
            }
            MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return glow.transform;
        }

        // Placed in world space from the chest's own axes every frame.
        private void LateUpdate()
        {
            if (_left == null || RiftConfig.SorterEyeSize == null)
            {
                return;
            }
            float size = RiftConfig.SorterEyeSize.Value;
            bool visible = size > 0f;
            _left.gameObject.SetActive(visible);
            _right.gameObject.SetActive(visible);
            bool hasLight = _light != null;
            if (hasLight)
            {
                _light.enabled = visible;
            }
            if (!visible)
            {
                return;
            }

            // The eyes object hangs under the chest, so the parent's axes are used.
            Transform chest = transform.parent != null ? transform.parent : transform;
            Vector3 center = chest.position
                             + chest.forward * RiftConfig.SorterEyeForward.Value
                             + chest.up * RiftConfig.SorterEyeUp.Value;
            Vector3 side = chest.right * (RiftConfig.SorterEyeSpacing.Value * 0.5f);
            Vector3 forward = chest.forward;

            // Eyes set above the seam sit on the lid, so while it is open they are carried from
            // the closed lid to the open one.
            if (!_lidSought)
            {
                // Searched once only; a null result is kept and not searched again.
                _lid = RiftSorterLid.Find(chest);
                _lidSought = true;
            }
            if (_lid != null && _lid.IsOpen && RiftConfig.SorterEyeUp.Value > _lid.SeamHeight)
            {
                Matrix4x4 swing = _lid.ClosedToOpen;
                center = swing.MultiplyPoint3x4(center);
                side = swing.MultiplyVector(side);
                forward = swing.MultiplyVector(forward);
            }
            // The pulse runs from 0.85 to about 1.0. For example, noise 0.5 gives 0.925.
            float pulse = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 3f, _seed);

            Transform camera = GameCamera.instance != null
                ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            // The scale is kept at 0.001 or more, even for a collapsed or negative scale.
            float scale = Mathf.Max(0.001f, transform.lossyScale.x);
            EyeGlow.Place(_left, center - side, size * pulse, scale, camera);
            EyeGlow.Place(_right, center + side, size * pulse, scale, camera);

            if (!hasLight)
            {
                return;
            }
            // The light sits 5 cm in front of the eyes.
            _light.transform.position = center + forward * 0.05f;
            // Eleven times the eye size, but at least 0.5. For example, size 0.04 gives 0.44,
            // which is raised to 0.5.
            _light.range = Mathf.Max(0.5f, size * 11f);
            _light.intensity = 1.4f * pulse;
        }
    }
}
