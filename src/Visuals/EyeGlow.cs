using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// The purple of a rift's energy: what lights an eye and what the sigils
    /// are drawn in.
    /// </summary>
    internal static class EyeGlow
    {
        internal static readonly Color Colour = new Color(0.72f, 0.40f, 1f);

        private static Texture2D _texture;

        /// <summary>
        /// Puts the eye at the given position and world size, facing away from
        /// the camera.
        /// </summary>
        /// <remarks>
        /// The eye is pulled toward the camera by up to half its size and
        /// scaled down by the same factor, so it keeps its apparent size while
        /// staying in front of the surface it sits on. The scale is divided by
        /// what the parent chain already contributes.
        /// </remarks>
        internal static void Place(Transform eye, Vector3 position, float size, float inherited, Transform cam)
        {
            if (eye == null) return;

            if (cam != null)
            {
                Vector3 toward = cam.position - position;
                float distance = toward.magnitude;
                // Below this the direction is undefined and the division would blow up, so the eye
                // keeps its position and size.
                if (distance > 0.05f)
                {
                    // Apparent size goes as size over distance, so the shrink matches the pull.
                    // With size 2 at distance 10, the eye moves 1 toward the camera and becomes
                    // 1.8, and 1.8/9 equals 2/10. Capping at half the distance keeps the eye from
                    // reaching the camera.
                    float pull = Mathf.Min(size * 0.5f, distance * 0.5f);
                    position += toward / distance * pull;
                    size *= (distance - pull) / distance;
                }

                eye.rotation = Quaternion.LookRotation(position - cam.position);
            }

            eye.position = position;
            // inherited is the uniform scale the parent chain already applies and must not be
            // zero. A world size of 1.8 under an inherited 0.5 gives a local scale of 3.6.
            float scale = size / inherited;
            eye.localScale = new Vector3(scale, scale, scale);
        }

        // ----------------------------------------------------------------

        /// <summary>
        /// The eyes' point light, on an object of its own under the eyes: moving it must not
        /// carry the glowing quads along.
        /// </summary>
        internal static Light MakeLight(Transform parent)
        {
            GameObject glow = new GameObject("eyeLight");
            glow.transform.SetParent(parent, false);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Colour;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// A soft disc in the rift's purple with a near-white core.
        /// </summary>
        /// <remarks>
        /// The colour moves toward white and the alpha fades toward the edge,
        /// neither with a hard stop, which keeps it from reading as a flat disc.
        /// </remarks>
        internal static Texture2D Texture()
        {
            // Built once and shared. HideAndDontSave keeps it across scene loads, and nothing here
            // destroys it.
            if (_texture != null) return _texture;

            const int Size = 32;
            _texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                wrapMode  = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centres mapped onto -1..1. x = 0 gives -0.96875. The clamp sends the
                    // corners, where r would reach about 1.37, to r = 1, so they are fully
                    // transparent.
                    float nx = (x + 0.5f) / Size * 2f - 1f;
                    float ny = (y + 0.5f) / Size * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(nx * nx + ny * ny));

                    // White weight is 0.0625 at r = 0.5 and about 0.83 at the centre pixels, so
                    // only the core is near white.
                    Color tint = Color.Lerp(Colour, Color.white, Mathf.Pow(1f - r, 4f));
                    tint.a = (1f - r) * (1f - r);
                    _texture.SetPixel(x, y, tint);
                }
            }
            // The SetPixel writes only reach the GPU once this runs.
            _texture.Apply();
            return _texture;
        }
    }
}
