using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// Coloured motes copied from the Wisplight's embers and sparks.
    /// </summary>
    /// <remarks>
    /// The Wisplight glow's ember and spark systems are copied once per palette into inactive
    /// templates of our own, stripped of their children, retuned and recoloured; copies of those
    /// templates are then attached wherever motes are wanted.
    /// </remarks>
    internal static class RiftMotes
    {
        private const string SourceItem = "Demister";
        private const string SourceBall = "demister_ball";

        private struct Tuning
        {
            internal float PerSecond;
            internal float PerMetre;
            internal float Lifetime;
            internal float Size;
            internal float Gravity;
        }

        /// <summary>
        /// The two systems worth copying, by name, and how each is retuned.
        /// </summary>
        private static readonly Dictionary<string, Tuning> Tunings =
            new Dictionary<string, Tuning>
            {
                ["embers"]       = new Tuning { PerSecond = 2f,   PerMetre = 0f,   Lifetime = 2f,    Size = 0.03f,  Gravity = -0.03f },
                ["sparcs_front"] = new Tuning { PerSecond = 0.5f, PerMetre = 1.2f, Lifetime = 0.6f,  Size = 0.045f, Gravity = 0f    },
            };

        /// <summary>A colourway for the motes.</summary>
        internal sealed class Palette
        {
            internal readonly string Name;
            internal readonly Color  Deep;
            internal readonly Color  Bright;

            /// <summary>
            /// Values may exceed 1; the Rift palette's red comes to 0.6 × 3.2 = 1.92.
            /// </summary>
            internal readonly Color SparkEmission;

            internal Palette(string name, Color deep, Color bright, Color sparkEmission)
            {
                Name          = name;
                Deep          = deep;
                Bright        = bright;
                SparkEmission = sparkEmission;
            }
        }

        /// <summary>Purple to pale lavender.</summary>
        internal static readonly Palette Rift = new Palette(
            "rift",
            new Color(0.55f, 0.2f, 1f),
            new Color(0.85f, 0.6f, 1f),
            new Color(0.6f, 0.18f, 1f) * 3.2f);

        /// <summary>
        /// The template copies, one list per palette.
        /// </summary>
        private static readonly Dictionary<Palette, List<GameObject>> Templates
            = new Dictionary<Palette, List<GameObject>>();

        /// <summary>
        /// Recoloured materials, per palette, keyed by their source material.
        /// </summary>
        private static readonly Dictionary<Palette, Dictionary<Material, Material>> Recoloured
            = new Dictionary<Palette, Dictionary<Material, Material>>();

        /// <summary>A copy of the motes, nested in <paramref name="parent"/> and scattered through <paramref name="area"/>.</summary>
        internal static void Attach(Transform parent, Bounds area, float rate, Palette palette = null)
        {
            // A null parent or a rate of zero or less attaches nothing.
            if (parent == null || rate <= 0f)
            {
                return;
            }

            // A null palette falls back to Rift. If no templates could be built, the list is empty
            // and nothing is attached.
            foreach (GameObject template in Prepare(palette ?? Rift))
            {
                // The templates are active themselves and are held back only by their inactive
                // holder, so a copy under an active parent starts playing.
                GameObject mote = Object.Instantiate(template, parent, false);
                // Instantiate appends "(Clone)" to the name; the template's name is restored.
                mote.name = template.name;
                mote.transform.localPosition = area.center;
                mote.transform.localRotation = Quaternion.identity;
                mote.transform.localScale    = Vector3.one;

                ParticleSystem ps = mote.GetComponent<ParticleSystem>();

                ParticleSystem.ShapeModule shape = ps.shape;
                // Each axis is floored at 0.01, so flat bounds such as (2, 0, 2) still give a (2,
                // 0.01, 2) box.
                shape.scale = Vector3.Max(area.size, Vector3.one * 0.01f);

                // Multipliers, so each system keeps its own tuned rate.
                ParticleSystem.EmissionModule emission = ps.emission;
                // A rate of 0.5 turns the embers' 2 per second into 1, and the sparks' 1.2 per
                // metre into 0.6.
                emission.rateOverTimeMultiplier     *= rate;
                emission.rateOverDistanceMultiplier *= rate;
            }
        }

        /// <summary>
        /// Builds, once per palette, the templates copied from the Wisplight glow's ember and spark systems.
        /// </summary>
        private static List<GameObject> Prepare(Palette palette)
        {
            // An empty list is cached too, so a missing Wisplight is looked for and reported only
            // once per palette.
            if (Templates.TryGetValue(palette, out List<GameObject> found))
            {
                return found;
            }
            var templates = new List<GameObject>();
            // The list is stored before it is filled, so the early return below still leaves it
            // cached.
            Templates[palette] = templates;

            Transform ball = FindBall();
            if (ball == null)
            {
                Jotunn.Logger.LogWarning("Could not find the Wisplight's glow to copy; nothing will give off " + palette.Name + " motes.");
                return templates;
            }

            // An inactive holder keeps the templates from playing.
            if (_holder == null)
            {
                // One holder is shared by every palette, and it survives scene loads.
                _holder = new GameObject("RM_RiftMotes");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            foreach (ParticleSystem source in ball.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Only systems whose names exactly match a Tunings key are copied.
                if (!Tunings.TryGetValue(source.name, out Tuning tuning))
                {
                    continue;
                }

                // Copying under the inactive holder keeps the copy from starting to play.
                GameObject copy = Object.Instantiate(source.gameObject, _holder.transform, false);
                copy.name = "RM_mote_" + palette.Name + "_" + source.name;

                // Only the system itself is kept; its children go.
                foreach (Transform child in copy.transform)
                {
                    // Destroy takes effect later in the frame, so the children still exist while
                    // the loop runs.
                    Object.Destroy(child.gameObject);
                }

                // The copy is activated but stays dormant under the inactive holder; copies made
                // from it in Attach come out active.
                copy.SetActive(true);

                Retune(copy.GetComponent<ParticleSystem>(), tuning, palette);

                var renderer = copy.GetComponent<ParticleSystemRenderer>();
                // Null slots stay null. The source materials are left untouched.
                if (renderer != null)
                {
                    // One recoloured copy per source material and palette.
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(m => Recolour(m, palette)).ToArray();
                }

                templates.Add(copy);
            }

            Jotunn.Logger.LogInfo(templates.Count > 0
                ? "Motes copied from the Wisplight: " + string.Join(", ", templates.Select(t => t.name)) + "."
                : "The Wisplight's glow has no ember or spark systems to copy; nothing will give off " + palette.Name + " motes.");
            return templates;
        }

        private static Transform FindBall()
        {
            // The glow is looked up first through the Demister's equip status effect, then by the
            // ball prefab's name.
            GameObject item = PrefabManager.Instance.GetPrefab(SourceItem);
            var data = item == null ? null : item.GetComponent<ItemDrop>();
            SE_Demister effect = data != null ? data.m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
            if (effect != null && effect.m_ballPrefab != null)
            {
                return effect.m_ballPrefab.transform;
            }
            // Otherwise the ball prefab by its own name.
            GameObject fallback = PrefabManager.Instance.GetPrefab(SourceBall);
            return fallback == null ? null : fallback.transform;
        }

        /// <summary>
        /// Sets the copy's lifetime, size, rates, colours and a box shape from
        /// <paramref name="tuning"/> and <paramref name="palette"/>.
        /// </summary>
        private static void Retune(ParticleSystem ps, Tuning tuning, Palette palette)
        {
            ParticleSystem.MainModule main = ps.main;
            // In world space, emitted motes stay where they were left instead of moving with the
            // parent.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // Parent scale then enlarges the box the motes come from, not the motes themselves.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.loop            = true;
            // Without prewarm a fresh copy starts empty.
            main.prewarm         = false;
            main.playOnAwake     = true;
            main.startLifetime   = tuning.Lifetime;
            main.startSize       = tuning.Size;
            // A negative value such as the embers' -0.03 lets them drift slowly upward.
            main.gravityModifier = tuning.Gravity;
            // Each mote starts at a random colour between Deep and Bright.
            main.startColor      = new ParticleSystem.MinMaxGradient(palette.Deep, palette.Bright);

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = tuning.PerSecond;
            // Per-metre emission only happens while the emitter moves; the embers' 0 keeps them to
            // the per-second rate.
            emission.rateOverDistance = tuning.PerMetre;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The source's offsets are cleared so the box is centred on the mote object, which
            // Attach places at the area's centre.
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;

            // Directions are fully randomised rather than following the box's own facing.
            shape.sphericalDirectionAmount = 1f;

            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            // A system without colour over lifetime keeps its start colours unchanged.
            if (colour.enabled)
            {
                Gradient source = colour.color.mode == ParticleSystemGradientMode.Gradient
                    ? colour.color.gradient
                    : null;

                // White colour keys leave the palette's start colour untouched and keep only the
                // alpha fade. The fallback fade is opaque until 60% of a mote's life, then falls
                // to clear.
                var wash = new Gradient();
                wash.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f),
                    },
                    source != null && source.alphaKeys.Length > 0
                        ? source.alphaKeys
                        : new[]
                        {
                            new GradientAlphaKey(1f, 0f),
                            new GradientAlphaKey(1f, 0.6f),
                            new GradientAlphaKey(0f, 1f),
                        });

                colour.color = new ParticleSystem.MinMaxGradient(wash);
            }
        }

        /// <returns>
        /// A copy of <paramref name="source"/> for the palette, made once and cached.
        /// </returns>
        private static Material Recolour(Material source, Palette palette)
        {
            if (source == null)
            {
                return null;
            }

            if (!Recoloured.TryGetValue(palette, out Dictionary<Material, Material> forPalette))
            {
                Recoloured[palette] = forPalette = new Dictionary<Material, Material>();
            }

            if (forPalette.TryGetValue(source, out Material cached))
            {
                return cached;
            }

            // The copy carries the recolour, so the Wisplight's own material keeps its colours.
            var copy = new Material(source) { name = source.name + " (" + palette.Name + ")" };

            // Only where the shader has an emission colour.
            if (copy.HasProperty("_EmissionColor"))
            {
                copy.SetColor("_EmissionColor", palette.SparkEmission);
            }

            forPalette[source] = copy;
            return copy;
        }

        private static GameObject _holder;
    }
}
