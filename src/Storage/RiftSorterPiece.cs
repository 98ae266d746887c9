using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Items;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Storage
{
    /// <summary>
    /// The Rift Sorting Chest: a clone of the Grausten chest (so it opens and stores exactly
    /// like one), recoloured violet with gold on its metal and given eyes, a glowing seam, a
    /// light, rising motes and the <see cref="RiftSorter"/> that does the sorting. It costs the
    /// stock chest's materials plus Molten Cores, and is built with the hammer.
    /// </summary>
    internal static class RiftSorterPiece
    {
        internal const string PrefabName = "RM_RiftSortingChest";
        private const string CloneSource = "piece_chest_grausten";
        private const string MoltenCore = "MoltenCore";

        private static readonly Color Body = new Color(0.78f, 0.62f, 1f);
        /// <summary>
        /// The spot colour at 35% strength, used as a faint emission.
        /// </summary>
        private static readonly Color SpotGlow = new Color(0.45f, 0.15f, 0.85f) * 0.35f;
        private static readonly Color Gold = new Color(1f, 0.76f, 0.3f);
        private static readonly Color Glow = new Color(0.6f, 0.25f, 1f);
        private const float GoldShine = 0.12f;
        private const float LightRange = 3.5f;
        private const float LightIntensity = 0.8f;
        private const float MoteRate = 0.6f;
        internal static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            {"riftmagic_piece_riftsorter", "Rift Sorting Chest"},
            {"riftmagic_piece_riftsorter_desc", "A Grausten chest with a Molten Core's heat let into it through the rift. Whatever goes in is carried off to the chests nearby that already hold the same thing and have room for it. What finds no such chest waits here."},
            {"riftmagic_sorter_sorted", "Sorted into nearby chests:"}
        };

        internal static void Register()
        {
            // Null when the source prefab cannot be found or cloned.
            GameObject chest = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneSource);
            if (chest == null)
            {
                Jotunn.Logger.LogError($"Could not clone '{CloneSource}'; the Rift Sorting Chest is unavailable.");
                return;
            }
            Piece piece = chest.GetComponent<Piece>();
            Container container = chest.GetComponent<Container>();
            if (piece == null || container == null)
            {
                Jotunn.Logger.LogError($"'{CloneSource}' is no longer a chest piece; the Rift Sorting Chest is unavailable.");
                return;
            }

            // The chest's own name rather than the stock chest's.
            container.m_name = "$riftmagic_piece_riftsorter";
            chest.AddComponent<RiftSorter>();

            GameObject eyes = new GameObject("rift_eyes");
            eyes.transform.SetParent(chest.transform, false);
            eyes.AddComponent<RiftSorterEyes>();

            GameObject seam = new GameObject("rift_seam");
            seam.transform.SetParent(chest.transform, false);
            seam.AddComponent<RiftSorterSeam>();

            Bounds bounds = LocalBounds(chest);
            Tint(chest);
            AddGlow(chest, bounds);
            // Motes rise from a thin slab across the chest's top.
            RiftMotes.Attach(
                chest.transform,
                new Bounds(bounds.center + Vector3.up * bounds.extents.y, new Vector3(bounds.size.x, 0.1f, bounds.size.z)),
                MoteRate);

            // The stock chest's own cost and crafting station, plus the configured Molten Cores.
            List<RequirementConfig> costs = new List<RequirementConfig>();
            foreach (Piece.Requirement cost in piece.m_resources)
            {
                // Requirements with no item are dropped.
                if (cost.m_resItem != null)
                {
                    costs.Add(new RequirementConfig
                    {
                        Item = cost.m_resItem.name,
                        Amount = cost.m_amount,
                        Recover = cost.m_recover
                    });
                }
            }
            costs.Add(new RequirementConfig
            {
                Item = MoltenCore,
                // Always at least one core.
                Amount = Mathf.Max(1, RiftConfig.SorterMoltenCores.Value),
                Recover = true
            });
            PieceConfig config = new PieceConfig
            {
                Name = "$riftmagic_piece_riftsorter",
                Description = "$riftmagic_piece_riftsorter_desc",
                PieceTable = "Hammer",
                Category = piece.m_category.ToString(),
                CraftingStation = piece.m_craftingStation != null ? piece.m_craftingStation.name : null,
                Requirements = costs.ToArray()
            };

            CustomPiece custom = new CustomPiece(chest, false, config);
            PieceManager.Instance.AddPiece(custom);

            // Logged so the configured cost can be checked against what was registered.
            List<string> listed = new List<string>();
            foreach (RequirementConfig cost in costs)
            {
                listed.Add($"{cost.Item} x{cost.Amount}");
            }
            Jotunn.Logger.LogInfo(
                $"Rift Sorting Chest registered: Hammer > {piece.m_category}, " +
                $"station {(piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")}, " +
                $"costs {string.Join(", ", listed)}.");
            // The icon is rendered from the tinted chest and set later through the callback.
            IconMaker.RenderIcon(chest, sprite => piece.m_icon = sprite);
        }

        /// <summary>
        /// Recolours a cloned chest, giving it materials of its own so the stock materials are
        /// not recoloured too.
        /// </summary>
        private static void Tint(GameObject chest)
        {
            // Particle renderers share their system's material; painting one of those touches
            // the shared effects.
            Dictionary<Material, Material> painted = new Dictionary<Material, Material>();
            // Each source material is copied once, so renderers that shared a material share its
            // copy.
            foreach (Renderer renderer in chest.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }
                Material[] tinted = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    // A missing material stays null in the new array.
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    if (!painted.TryGetValue(materials[i], out Material recoloured))
                    {
                        recoloured = Repaint(materials[i]);
                        painted[materials[i]] = recoloured;
                    }
                    tinted[i] = recoloured;
                }
                // sharedMaterials hands back a copy, so the whole array has to be assigned back.
                renderer.sharedMaterials = tinted;
            }
        }

        /// <summary>
        /// Copies a material and recolours it from its own maps: the main texture is tinted by
        /// the body colour and blended toward gold where the metallic map is strong, and a new
        /// emission map carries the source emission in the spot colour plus a faint gold shine
        /// on the metal.
        ///
        /// A material without a main or metallic map is tinted wholesale.
        /// </summary>
        private static Material Repaint(Material source)
        {
            Material material = new Material(source);
            Texture skin = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            Texture metal = material.HasProperty("_MetallicTex") ? material.GetTexture("_MetallicTex") : null;
            Texture emission = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
            if (skin == null || metal == null)
            {
                if (material.HasProperty("_Color"))
                {
                    material.SetColor("_Color", Body);
                }
                SetEmission(material, SpotGlow);
                return material;
            }

            int width = skin.width;
            int height = skin.height;
            // Every map is read at the main texture's size so their pixels line up index for
            // index; Blit scales them to fit.
            Color[] body = ReadPixels(skin, width, height, false);
            // The metallic and emission maps hold data rather than colour, so they are read
            // linear; the body is read as sRGB.
            Color[] metallic = ReadPixels(metal, width, height, true);
            Color[] shine = emission != null ? ReadPixels(emission, width, height, true) : null;
            Color[] wood = new Color[body.Length];
            Color[] glow = new Color[body.Length];
            for (int i = 0; i < body.Length; i++)
            {
                Color lit = body[i];
                // Metalness comes from the red channel.
                float metalness = Mathf.Clamp01(metallic[i].r);
                // Darker texels still give bright gold. For example, grayscale 0.5 gives 0.9, and
                // anything from about 0.61 up gives 1.
                float value = Mathf.Clamp01(0.45f + 0.9f * lit.grayscale);
                Color gold = Gold * value;
                Color tinted = lit * Body;
                // Metalness 0 keeps the tinted wood, and 1 gives pure gold.
                wood[i] = Color.Lerp(tinted, gold, metalness);
                wood[i].a = lit.a;
                float spot = shine != null ? shine[i].grayscale : 0f;
                // Where the source glowed, the spot colour shows; the gold shine appears only away
                // from those spots. For example, metalness 1 with spot 0 gives Gold * 0.12.
                glow[i] = SpotGlow * spot + Gold * (GoldShine * metalness * (1f - spot));
                glow[i].a = 1f;
            }
            material.SetTexture("_MainTex", MakeTexture(skin.name + "_rift", width, height, wood, skin.wrapMode));
            if (material.HasProperty("_Color"))
            {
                // The tint is already baked into the texture, so a white colour keeps it from
                // being applied twice.
                material.SetColor("_Color", Color.white);
            }
            if (material.HasProperty("_MetalColor"))
            {
                material.SetColor("_MetalColor", Color.white);
            }
            if (material.HasProperty("_EmissionMap"))
            {
                material.SetTexture("_EmissionMap", MakeTexture(skin.name + "_rift_e", width, height, glow, skin.wrapMode));
                // The new map carries the colour, so the emission colour is white.
                SetEmission(material, Color.white);
            }
            else
            {
                // Without an emission map, the material only gets the faint spot colour.
                SetEmission(material, SpotGlow);
            }
            return material;
        }

        private static void SetEmission(Material material, Color colour)
        {
            if (!material.HasProperty("_EmissionColor"))
            {
                return;
            }
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", colour);
        }

        private static Color[] ReadPixels(Texture texture, int width, int height, bool linear)
        {
            RenderTexture staging = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, staging);
                RenderTexture.active = staging;
                // The read-back uses the same colour space as the staging texture, so the values
                // come back unchanged.
                Texture2D readback = new Texture2D(width, height, TextureFormat.RGBA32, false, linear);
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                Color[] pixels = readback.GetPixels();
                Object.Destroy(readback);
                return pixels;
            }
            finally
            {
                // The previously active render target is restored and the temporary one released,
                // even if the read fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(staging);
            }
        }

        private static Texture2D MakeTexture(string name, int width, int height, Color[] pixels, TextureWrapMode wrap)
        {
            // Colour data with mipmaps. Apply(true, true) builds the mips and drops the CPU-side
            // copy.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false) {name = name};
            texture.wrapMode = wrap;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            texture.SetPixels(pixels);
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// The chest's own light, a violet point light just above its mesh.
        /// </summary>
        private static void AddGlow(GameObject chest, Bounds bounds)
        {
            GameObject glow = new GameObject("rift_glow");
            glow.transform.SetParent(chest.transform, false);
            // 0.3 above the top of the mesh bounds.
            glow.transform.localPosition = bounds.center + Vector3.up * (bounds.extents.y + 0.3f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Glow;
            light.range = LightRange;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// The union of the chest's visible meshes in its own local space. The stock chest's LODs
        /// stack identically-placed meshes (a full one, then short cheap ones), so counting them
        /// all would balloon the sampled bounds; the LOD group member and any lower-detail
        /// entry are skipped.
        /// </summary>
        private static Bounds LocalBounds(GameObject chest)
        {
            // Stays false until a corner is seen, so the union starts at a real corner rather than
            // the origin.
            bool first = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            Transform root = chest.transform;
            foreach (MeshFilter filter in chest.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                if (filter.GetComponent<LODGroup>() != null || filter.name.ToLowerInvariant().Contains("lod"))
                {
                    continue;
                }
                Bounds mesh = filter.sharedMesh.bounds;
                Matrix4x4 toLocal = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? mesh.min.x : mesh.max.x,
                        (i & 2) == 0 ? mesh.min.y : mesh.max.y,
                        (i & 4) == 0 ? mesh.min.z : mesh.max.z);
                    Vector3 point = toLocal.MultiplyPoint3x4(corner);
                    if (!first)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        first = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            if (!first)
            {
                // A nominal chest's worth, so the glow still stands somewhere sensible.
                return new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.6f, 1f, 1f));
            }
            return bounds;
        }
    }
}
