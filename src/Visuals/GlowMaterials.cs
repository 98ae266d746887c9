using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// Shared glowing materials for the rift effects, one per purpose, built
    /// from the first shader that can be found.
    /// </summary>
    internal static class GlowMaterials
    {
        /// <summary>Candidate shaders, most likely first.</summary>
        private static readonly string[] AdditiveShaders =
        {
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive",
            "Mobile/Particles/Additive",
            "Sprites/Default",
            "Particles/Standard Unlit",
            "Unlit/Transparent",
            "Legacy Shaders/Particles/Alpha Blended",
        };

        private static readonly string[] TransparentShaders =
        {
            "Sprites/Default",
            "Particles/Standard Unlit",
            "Unlit/Transparent",
            "Legacy Shaders/Particles/Alpha Blended",
        };

        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        private static Texture2D _white;
        private static Texture2D _softEdge;

        /// <summary>
        /// Adds where it lands, which ordinary alpha blending cannot do.
        /// Tracers, rays, impacts.
        /// </summary>
        internal static Material Additive(string purpose, Texture texture)
        {
            return Build(purpose, texture, (int)RenderQueue.Transparent + 100, AdditiveShaders);
        }

        /// <summary>
        /// Ordinary alpha blending on the transparent queue.
        /// </summary>
        internal static Material Transparent(string purpose, Texture texture)
        {
            return Build(purpose, texture, (int)RenderQueue.Transparent, TransparentShaders);
        }

        private static Material Build(string purpose, Texture texture, int queue, string[] shaders)
        {
            if (Cache.TryGetValue(purpose, out Material cached) && cached != null)
                return cached;

            Shader shader = ShaderLookup.Find(purpose, shaders);
            if (shader == null) return null;

            Material material = new Material(shader)
            {
                renderQueue = queue,
            };
            if (material.HasProperty("_MainTex"))  material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (material.HasProperty("_Color"))    material.SetColor("_Color", Color.white);

            Cache[purpose] = material;
            return material;
        }

        /// <summary>Fades a material through whichever colour property its
        /// shader has.</summary>
        internal static void SetAlpha(Material material, float alpha)
        {
            if (material == null) return;
            alpha = Mathf.Clamp01(alpha);

            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f * alpha));
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
        }

        /// <summary>Solid white, for when the vertex colours are the whole of the look.</summary>
        internal static Texture2D White()
        {
            if (_white != null) return _white;
            _white = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            _white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            _white.Apply();
            return _white;
        }

        /// <summary>
        /// White in the middle, gone at both ends of its own height, for a tube
        /// so that only its two ends dissolve while its sides stay put.
        /// </summary>
        internal static Texture2D SoftEdge()
        {
            if (_softEdge != null) return _softEdge;

            const int Height = 32;
            _softEdge = new Texture2D(2, Height, TextureFormat.RGBA32, false)
            {
                wrapMode  = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            // The fade runs along the rows; both columns are the same.
            for (int y = 0; y < Height; y++)
            {
                float t = (y + 0.5f) / Height * 2f - 1f;
                float across = Mathf.Clamp01(1f - t * t);
                across *= across;

                Color tint = new Color(1f, 1f, 1f, across);
                _softEdge.SetPixel(0, y, tint);
                _softEdge.SetPixel(1, y, tint);
            }
            _softEdge.Apply();
            return _softEdge;
        }
    }
}
