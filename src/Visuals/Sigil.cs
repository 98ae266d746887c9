using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// The casting sigil: a flat violet runic circle on the ground.
    /// </summary>
    internal static class Sigil
    {
        /// <summary>
        /// Where the painted ring sits inside the quad, as a fraction of its half-width. The quad is
        /// scaled up by it so that the ring itself has the asked diameter.
        /// </summary>
        internal const float RingFraction = 0.92f;
        internal static readonly Color Purple = new Color(0.62f, 0.35f, 0.95f);

        private const int TextureSize = 256;

        private static Texture2D _texture;

        /// <summary>
        /// A flat quad carrying the sigil, its ring <paramref name="ringDiameter"/> across.
        /// </summary>
        /// <remarks>
        /// With <paramref name="ownMaterial"/> the caller gets a copy of the material it may retint;
        /// otherwise <paramref name="material"/> is the shared one.
        /// </remarks>
        internal static Transform Create(Transform parent, float ringDiameter, bool ownMaterial, out Material material)
        {
            material = null;
            // With no material there is no quad, and material is left null.
            Material source = GlowMaterials.Transparent("Rift sigil", Texture());
            if (source == null)
            {
                return null;
            }
            // With ownMaterial, every call makes a new material that belongs to the caller.
            material = ownMaterial ? new Material(source) : source;

            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "sigil";
            quad.transform.SetParent(parent, false);

            // The quad needs no collider.
            var collider = quad.GetComponent<Collider>();
            if (collider != null)
            {
                // DestroyImmediate removes the collider at once rather than at the end of the
                // frame.
                Object.DestroyImmediate(collider);
            }

            // Flat on the ground, face up.
            quad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            var renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            SetRingDiameter(quad.transform, ringDiameter);
            return quad.transform;
        }

        /// <summary>Scales the quad so that the painted ring is <paramref name="ringDiameter"/> across.</summary>
        internal static void SetRingDiameter(Transform quad, float ringDiameter)
        {
            if (quad == null)
            {
                return;
            }
            // A 3 m ring needs a 3 / 0.92 ≈ 3.26 m quad. The 0.01 floor keeps zero or negative
            // diameters from collapsing the quad. Z stays 1 because the quad is flat in its local
            // XY plane.
            float scale = Mathf.Max(0.01f, ringDiameter) / RingFraction;
            quad.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Turns the quad about its own normal - the circle's axis.
        /// </summary>
        internal static void Spin(Transform quad, float degrees)
        {
            if (quad != null)
            {
                // The quad lies in its local XY plane, so its local Z axis is the circle's axis.
                quad.Rotate(Vector3.forward, degrees, Space.Self);
            }
        }

        private static Texture2D Texture()
        {
            if (_texture != null)
            {
                return _texture;
            }

            var pixels = new Color[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    // Offsets are taken from pixel centres, so the radius is 1 at the quad's
                    // half-width: pixel x = 0 gives dx = -127.5.
                    float dx = x + 0.5f - TextureSize / 2f;
                    float dy = y + 0.5f - TextureSize / 2f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy) / (TextureSize / 2f);

                    float alpha = 0f;
                    alpha = Mathf.Max(alpha, Ring(radius, RingFraction, 0.02f));
                    alpha = Mathf.Max(alpha, Ring(radius, 0.8f, 0.01f));
                    alpha = Mathf.Max(alpha, Ring(radius, 0.46f, 0.014f));

                    // Rune marks every 30 degrees in the band between the two outer rings.
                    if (radius > 0.8f && radius < RingFraction)
                    {
                        // The heading is folded into 0 to 30 degrees, so each mark spans 4 degrees
                        // on either side of every multiple of 30. That makes twelve 8-degree
                        // marks.
                        float heading = Mathf.Repeat(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 180f, 30f);
                        if (heading < 4f || heading > 26f)
                        {
                            alpha = Mathf.Max(alpha, 0.85f);
                        }
                    }

                    // A faint glow filling the centre.
                    if (radius < 0.46f)
                    {
                        // The glow is 0.18 × 0.35 = 0.063 at the centre and fades to about 0.035
                        // at the inner ring.
                        alpha = Mathf.Max(alpha, Mathf.SmoothStep(0.18f, 0f, radius) * 0.35f);
                    }

                    if (radius > 0.98f)
                    {
                        // Clearing everything past 0.98 keeps the square quad's corners and edge
                        // invisible.
                        alpha = 0f;
                    }

                    // Every pixel has the same purple; only alpha draws the pattern.
                    pixels[y * TextureSize + x] = new Color(Purple.r, Purple.g, Purple.b, Mathf.Clamp01(alpha));
                }
            }

            // There are no mipmaps. HideAndDontSave also keeps the cached texture from being
            // unloaded as unused.
            _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
            };
            _texture.SetPixels(pixels);
            _texture.Apply();
            return _texture;
        }

        /// <summary>1 on a circle's line, 0 a width away from it.</summary>
        private static float Ring(float radius, float at, float width)
        {
            float distance = Mathf.Abs(radius - at);
            // The fall-off is linear: half a width from the line gives 0.5.
            return distance > width ? 0f : 1f - distance / width;
        }
    }
}
