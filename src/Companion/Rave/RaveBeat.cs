using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Companion.Rave
{
    /// <summary>
    /// One beat, shared, so every effect the rave makes lands on the same one.
    ///
    /// The beat runs off the network clock where there is one, so every peer counts the
    /// same beats. The beat itself is 152 BPM.
    /// </summary>
    internal static class RaveBeat
    {
        internal const float Bpm = 152f;
        /// <summary>
        /// At 152 BPM one beat lasts 60 / 152 ≈ 0.3947 s.
        /// </summary>
        internal const float Seconds = 60f / Bpm;

        /// <summary>Offset of the first beat, in seconds.</summary>
        internal const float FirstBeat = 0.064f;

        /// <summary>
        /// Where a ZNet instance exists, every peer reads the same network time. Without one, the
        /// local clock is used, and beats agree only on this machine.
        /// </summary>
        internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        /// <summary>Beats elapsed since `start`; zero on the beat itself.</summary>
        internal static float Beats(double start) => (float)((Now - start - FirstBeat) / Seconds);

        /// <summary>
        /// Mathf.Repeat keeps the phase in [0, 1). This holds even before start + FirstBeat, where
        /// Beats is negative.
        /// </summary>
        internal static float Phase(double start) => Mathf.Repeat(Beats(start), 1f);

        /// <summary>A colour off the wheel; fully saturated by default.</summary>
        internal static Color Hue(float h, float saturation = 1f) =>
            Color.HSVToRGB(Mathf.Repeat(h, 1f), saturation, 1f);

        /// <summary>
        /// Random.value can return 1. Hue wraps 1 to 0, so both ends give the same colour.
        /// </summary>
        internal static Color RandomColour() => Hue(UnityEngine.Random.value);

        #region tempo

        /// <summary>
        /// The animation speed that fits a whole number of cycles into a beat, given the
        /// length of one cycle at speed 1; at least one cycle per `atLeast` beats, clamped
        /// to 0.8-6.
        /// </summary>
        internal static float SpeedFor(float natural, float atLeast = 1f)
        {
            // Cycles this short or non-positive are left at normal speed rather than divided into.
            if (natural <= 0.05f) return 1f;
            // Example with atLeast 1: natural 1.2 s gives 1.2 / 0.3947 ≈ 3.04, floored to 3
            // cycles. Speed is then 1.2 / (3 × 0.3947) ≈ 1.013. Under one beat, cycles is held at
            // 1.
            int cycles = Mathf.Max(1, Mathf.FloorToInt(natural / (Seconds * atLeast)));
            // The clamp wins over the fit. For natural 0.2 the raw speed of about 0.51 becomes
            // 0.8.
            return Mathf.Clamp(natural / (cycles * Seconds), 0.8f, 6f);
        }

        #endregion

        #region the poof

        /// <summary>
        /// The puff of the character's own ragdoll removal, or the fallback prefab's.
        /// </summary>
        internal static EffectList PuffOf(Character character, string fallback)
        {
            if (character != null && character.m_deathEffects?.m_effectPrefabs != null)
            {
                foreach (var e in character.m_deathEffects.m_effectPrefabs)
                {
                    var ragdoll = e != null && e.m_prefab != null ? e.m_prefab.GetComponent<Ragdoll>() : null;
                    // Ragdolls whose removal effect is empty are skipped. The first death-effect
                    // ragdoll with a non-empty one is used.
                    if (ragdoll != null && ragdoll.m_removeEffect != null && ragdoll.m_removeEffect.m_effectPrefabs.Length > 0)
                        return ragdoll.m_removeEffect;
                }
            }
            // This may return null when no scene exists or the prefab is not registered. Burst
            // accepts null.
            return Stock(fallback);
        }

        /// <summary>
        /// The removal puff of a ragdoll prefab, or the fallback prefab's.
        /// </summary>
        internal static EffectList RagdollPuff(string ragdoll, string fallback)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(ragdoll) : null;
            var r = prefab != null ? prefab.GetComponent<Ragdoll>() : null;
            if (r == null || r.m_removeEffect == null || r.m_removeEffect.m_effectPrefabs.Length == 0)
                return Stock(fallback);

            return r.m_removeEffect;
        }

        private static EffectList Stock(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // A new single-entry list is built on each call and never cached.
            return p == null ? null : new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = p } } };
        }

        /// <summary>
        /// Instantiates a list at a point.
        ///
        /// Prefabs carrying a ZNetView are spawned only by the owner; plain GameObjects play
        /// everywhere.
        /// </summary>
        internal static void Burst(EffectList effects, Vector3 at, bool owner, float scale = 1f)
        {
            if (effects == null || effects.m_effectPrefabs == null) return;
            foreach (var e in effects.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null) continue;
                // Networked prefabs are created by the owner alone. If every peer spawned them,
                // each peer would add its own networked copy.
                if (e.m_prefab.GetComponent<ZNetView>() != null && !owner) continue;

                var instance = UnityEngine.Object.Instantiate(e.m_prefab, at, Quaternion.identity);
                // Scale multiplies the prefab's own local scale rather than replacing it.
                if (scale != 1f) instance.transform.localScale *= scale;
            }
        }

        #endregion

        #region glow

        /// <summary>
        /// The stick's material: additive and plain white, so the vertex colour alone sets
        /// its glow.
        /// </summary>
        internal static Material Glow => _glow != null ? _glow : (_glow = GlowMaterials.Additive("Rave glow", GlowMaterials.White()));
        /// <summary>
        /// The != null test uses Unity's null, so a destroyed material is rebuilt on next access.
        /// </summary>
        private static Material _glow;

        /// <summary>
        /// The halo's material: additive, over a soft round texture.
        /// </summary>
        internal static Material Halo => _halo != null ? _halo : (_halo = GlowMaterials.Additive("Rave halo round", HaloTexture()));
        private static Material _halo;

        /// <summary>
        /// Alpha at the halo's centre. Edge 0.9 so the rim fades before the quad's own edge
        /// reads as a cut.
        /// </summary>
        private const float HaloPeak = 0.3f;
        /// <summary>
        /// Alpha reaches zero at 90% of the half-width, leaving a transparent band before the
        /// quad's border.
        /// </summary>
        private const float HaloEdge = 0.9f;
        private static Texture2D HaloTexture()
        {
            const int n = 128;
            // The last argument makes the texture linear, so alpha values are used as written.
            // Mipmaps are generated.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { name = "RM_rave_halo" };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;

            var px = new Color[n * n];
            float mid = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // This is the distance from the centre, as a fraction of the 0.9 radius.
                    // Corners clamp to 1.
                    float r = Mathf.Clamp01(Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid / HaloEdge);
                    // Smoothstep falloff: r = 0 gives 0.3, r = 0.5 gives 0.3 × (1 − 0.5) = 0.15,
                    // and r = 1 gives 0.
                    float a = HaloPeak * (1f - r * r * (3f - 2f * r));
                    px[y * n + x] = new Color(1f, 1f, 1f, a);
                }
            }

            t.SetPixels(px);
            // SetPixels must come first. Apply(true, true) rebuilds the mipmaps and then drops the
            // CPU copy, so the pixels cannot be read or set again.
            t.Apply(true, true);
            return t;
        }

        /// <summary>A glowstick with a halo in the hand, lit or unlit, at the same world size under any bone.</summary>
        internal static GameObject Glowstick(Transform hand, Color colour, bool lit, float scale = 1f)
        {
            // A child must cancel the parent bone's scale so the stick has the same world
            // size on every body.
            float boneScale = Mathf.Max(0.0001f, hand.lossyScale.x) / scale;
            var stick = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            stick.name = "RM_glowstick";
            // Destroy takes effect at the end of the frame. The collider is still present until
            // then.
            UnityEngine.Object.Destroy(stick.GetComponent<Collider>());
            stick.transform.SetParent(hand, false);
            // Example: for a hand with lossyScale 0.01 and scale 1, boneScale is 0.01. The local
            // size 5 × 14 × 5 then comes out as 0.05 × 0.14 × 0.05 in world space. Scale 2 doubles
            // this.
            stick.transform.localScale = new Vector3(0.05f, 0.14f, 0.05f) / boneScale;
            stick.transform.localPosition = Vector3.zero;
            // A capsule's long axis is Y. Turning 90° about Z lays it along the bone's X axis.
            stick.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);

            var mr = stick.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Glow;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Colour is not clamped, so doubling it makes the additive stick brighter than its
            // halo.
            Tint(stick, colour * 2f);

            // The halo: a quad that always faces the camera, so it reads as round from any
            // angle.
            var bubble = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bubble.name = "RM_glowstick_halo";
            UnityEngine.Object.Destroy(bubble.GetComponent<Collider>());
            bubble.transform.SetParent(hand, false);
            // The halo is 0.75 world units wide, with the same bone-scale compensation as the
            // stick.
            bubble.transform.localScale = Vector3.one * (0.75f / boneScale);
            var hr = bubble.GetComponent<MeshRenderer>();
            hr.sharedMaterial = Halo;
            hr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Tint(bubble, colour);
            // Billboard overwrites the quad's rotation every LateUpdate, so a rotation set here
            // would not last.
            bubble.AddComponent<Billboard>();

            if (lit)
            {
                // Only a lit stick carries a real light.
                var light = stick.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = colour;
                // The light's reach grows with scale. Intensity does not.
                light.range = 5f * scale;
                light.intensity = 2.4f;
                light.shadows = LightShadows.None;
            }

            // The halo is parented to the hand, not the stick, so destroying the returned object
            // leaves the halo in place.
            return stick;
        }

        /// <summary>
        /// Gives the object its own copy of its mesh, with every vertex in the colour.
        /// </summary>
        internal static void Tint(GameObject go, Color colour)
        {
            var mf = go.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            // Each call makes a new mesh copy. The shared primitive mesh, used by every other
            // capsule and quad, is left uncoloured.
            var mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
            var cs = new Color[mesh.vertexCount];
            for (int i = 0; i < cs.Length; i++) cs[i] = colour;
            mesh.colors = cs;
            mf.sharedMesh = mesh;
        }

        #endregion

        #region the horn

        /// <summary>
        /// An open cone along +Z: rings whose radius equals their distance from the tip,
        /// with both faces of every side and white vertex colours.
        /// </summary>
        internal static Mesh Cone => _cone ? _cone : (_cone = Build());
        /// <summary>
        /// Build assigns _cone itself, so the mesh is built once until Unity destroys it.
        /// </summary>
        private static Mesh _cone;

        /// <summary>Sides of the cone.</summary>
        internal const int ConeSides = 24;
        /// <summary>
        /// Each value is both a ring's radius and its distance along Z, running from the tip at 0
        /// to the mouth at 1. Rings are packed closer near the tip.
        /// </summary>
        internal static readonly float[] ConeRings = { 0f, 0.04f, 0.10f, 0.18f, 0.24f, 0.35f, 0.50f, 0.68f, 0.85f, 1f };

        private static Mesh Build()
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // The seam vertex is repeated at angle 0 and 2π, so each ring has 25 vertices. Ten
            // rings give 250.
            int ringVertices = ConeSides + 1;

            foreach (float r in ConeRings)
            {
                for (int i = 0; i <= ConeSides; i++)
                {
                    float a = i * Mathf.PI * 2f / ConeSides;
                    // The first ring has radius 0, so its 25 vertices all sit at the tip, and the
                    // first band of triangles narrows to a point.
                    verts.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, r));
                }
            }

            for (int ring = 0; ring < ConeRings.Length - 1; ring++)
            {
                for (int i = 0; i < ConeSides; i++)
                {
                    // Example for ring 0, side 0: a = 0, b = 1, c = 25, d = 26.
                    int a = ring * ringVertices + i, b = a + 1, c = a + ringVertices, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                    // The second pair repeats the first with reversed winding. This makes both
                    // faces visible without a double-sided shader.
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }

            _cone = new Mesh { name = "RM_rave_cone" };
            _cone.SetVertices(verts);
            var cs = new Color[verts.Count];
            for (int i = 0; i < cs.Length; i++) cs[i] = Color.white;
            _cone.colors = cs;
            _cone.SetTriangles(tris, 0);
            _cone.RecalculateBounds();
            return _cone;
        }

        #endregion

        #region hands

        /// <summary>
        /// The hand bone on the given side, found by name; the shortest matching name wins.
        /// </summary>
        internal static Transform Hand(Transform root, bool right)
        {
            Transform best = null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                // Attach points, fingers and thumbs often contain "hand" too, so they are
                // excluded.
                if (!n.Contains("hand") || n.Contains("attach") || n.Contains("finger") || n.Contains("thumb")) continue;

                // Names are lowercased first, so side markers match in any case.
                bool isRight = n.Contains("right") || n.EndsWith(".r") || n.EndsWith("_r") || n.StartsWith("r ") || n.StartsWith("r_");
                bool isLeft = n.Contains("left") || n.EndsWith(".l") || n.EndsWith("_l") || n.StartsWith("l ") || n.StartsWith("l_");
                if (right ? !isRight : !isLeft) continue;

                // The comparison is strict, so the first match found keeps ties.
                if (best == null || t.name.Length < best.name.Length) best = t;
            }
            // The result is null when no bone matches. Glowstick reads hand.lossyScale and needs a
            // non-null hand.
            return best;
        }

        #endregion
    }

    /// <summary>
    /// Turns the object to face the camera.
    /// </summary>
    internal class Billboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            // The game camera is preferred, with Camera.main used when it is absent.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return;

            // Forward points away from the camera. A Unity quad's visible face looks down −Z, so
            // that face turns toward the camera.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.position, cam.up);
        }
    }
}
