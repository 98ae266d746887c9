using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// The Serpent's Pearl (RM_SerpentPearl): cloned from Amber Pearl, scaled up and given
    /// a nacre glaze, usable as fishing bait.
    ///
    /// One drop is patched onto MineRock.RPC_Hit: when a hit breaks an area of a Leviathan's
    /// rock on the owning peer, a roll at a configurable chance spawns a pearl at the hit.
    ///
    /// The other is patched onto FishingFloat.Catch: a catch by the local player in the
    /// ocean rolls at a configurable chance for a pearl alongside the fish.
    /// </summary>
    internal static class SerpentPearlItem
    {
        internal const string PrefabName = "RM_SerpentPearl";
        internal const string NameToken = "$riftmagic_item_serpentpearl";

        internal static readonly RiftMotes.Palette Motes =
            new RiftMotes.Palette("pearl",
                new Color(0.55f, 0.85f, 0.9f), new Color(0.95f, 1f, 1f), new Color(0.5f, 0.95f, 1f) * 2.4f);
        private const string DescToken = "$riftmagic_item_serpentpearl_desc";

        private const string CloneSource = "AmberPearl";

        private const int MaxStack = 10;
        private const string BaitSource = "FishingBait";

        private static bool _registered;
        private static readonly Color Nacre = new Color(0.93f, 0.95f, 0.97f);
        private static readonly Color Sheen = new Color(0.55f, 0.8f, 0.85f);
        private const float Scale = 1.8f;
        private const float MoteRate = 1.5f;
        private const float SheenStrength = 0.35f;

        // Glossiness over the clone's material, with a faint emission.
        private const float Gloss = 0.95f;

        /// <summary>
        /// Clones, polishes and registers the pearl once.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            // Set before the clone, so a failed clone is not retried on a later call.
            _registered = true;

            GameObject pearl = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneSource);
            if (pearl == null)
            {
                Jotunn.Logger.LogError("Could not clone '" + CloneSource + "'; the Serpent's Pearl is unavailable.");
                return;
            }

            pearl.transform.localScale *= Scale;
            Polish(pearl);

            ItemDrop.ItemData.SharedData shared = pearl.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = DescToken;
            shared.m_maxStackSize = MaxStack;
            // Clears the value carried over from the Amber Pearl clone.
            shared.m_value = 0;

            // Cast as bait: the item type and ammo type come from the fishing bait.
            MakeBait(shared);

            IconMaker.RenderIcon(pearl, shared, false);

            // Motes attach only when at least one mesh was found; a prefab without meshes gets
            // none.
            if (ItemBounds(pearl, out Bounds bounds))
            {
                RiftMotes.Attach(pearl.transform, bounds, MoteRate, Motes);
            }

            ItemManager.Instance.AddItem(new CustomItem(pearl, false));
        }

        /// <summary>
        /// Copies every material with a nacre color, high gloss, a little metallic and a
        /// faint sheen.
        /// </summary>
        private static void Polish(GameObject pearl)
        {
            foreach (Renderer renderer in pearl.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep the source's materials; only mesh materials take the
                // nacre glaze.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Material[] sources = renderer.sharedMaterials;
                // Same length as the source array, so each slot keeps its index; null source slots
                // stay null.
                Material[] fresh = new Material[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                {
                    if (sources[i] == null)
                    {
                        continue;
                    }

                    // A copy, so the shared source material, and every Amber Pearl using it, stays
                    // untouched.
                    Material clone = new Material(sources[i]) { name = sources[i].name + " (serpent pearl)" };
                    // Each property is set only if the shader has it; a shader without one keeps
                    // its own value for it.
                    if (clone.HasProperty("_Color"))
                    {
                        clone.SetColor("_Color", Nacre);
                    }

                    if (clone.HasProperty("_Glossiness"))
                    {
                        clone.SetFloat("_Glossiness", Gloss);
                    }

                    if (clone.HasProperty("_Metallic"))
                    {
                        clone.SetFloat("_Metallic", 0.3f);
                    }

                    if (clone.HasProperty("_EmissionColor"))
                    {
                        // The keyword is needed for the emission color to render at all.
                        clone.EnableKeyword("_EMISSION");
                        // Sheen times 0.35 gives about (0.19, 0.28, 0.30): a faint cyan glow.
                        clone.SetColor("_EmissionColor", Sheen * SheenStrength);
                    }

                    fresh[i] = clone;
                    // Reports which of the four properties this shader had, since missing ones
                    // were skipped silently.
                    Jotunn.Logger.LogInfo("Serpent's Pearl material '" + sources[i].name +
                                          "': shader '" + clone.shader.name + "', " +
                                          $"gloss {clone.HasProperty("_Glossiness")}, metallic {clone.HasProperty("_Metallic")}, emission {clone.HasProperty("_EmissionColor")}.");
                }

                renderer.sharedMaterials = fresh;
            }
        }

        /// <summary>
        /// Reads the item type and ammo type off the fishing bait prefab.
        /// </summary>
        private static void MakeBait(ItemDrop.ItemData.SharedData shared)
        {
            GameObject bait = PrefabManager.Instance.GetPrefab(BaitSource);
            // A missing prefab or a prefab without ItemDrop both end as null and leave the pearl
            // as it was.
            ItemDrop.ItemData.SharedData baitData = bait != null ? bait.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
            if (baitData == null)
            {
                Jotunn.Logger.LogWarning("Could not find '" + BaitSource + "'; the Serpent's Pearl cannot be cast as bait.");
                return;
            }

            // Only the item type and ammo type are copied; stack size, name and the rest stay as
            // set above.
            shared.m_itemType = baitData.m_itemType;
            shared.m_ammoType = baitData.m_ammoType;
        }

        /// <summary>
        /// The prefab's mesh bounds in its own space, obtained by transforming every mesh's
        /// local bounds by the mesh-to-root transform.
        /// </summary>
        private static bool ItemBounds(GameObject go, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds local = filter.sharedMesh.bounds;
                // Maps mesh space into root space, so the root's own transform is left out of the
                // bounds.
                Matrix4x4 toRoot = go.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Vector3 position = toRoot.MultiplyPoint3x4(local.center);
                // Rotation or negative scale can turn size components negative; the next line
                // makes them positive.
                Vector3 size = toRoot.MultiplyVector(local.size);
                Bounds transformed = new Bounds(position, size);
                transformed.size = new Vector3(Mathf.Abs(transformed.size.x), Mathf.Abs(transformed.size.y), Mathf.Abs(transformed.size.z));
                // The first mesh seeds the bounds, so the default bounds at the origin is never
                // encapsulated.
                if (found)
                {
                    bounds.Encapsulate(transformed);
                }
                else
                {
                    bounds = transformed;
                }

                found = true;
            }

            return found;
        }

        private static bool Roll(float percent)
        {
            // Percent is on a 0 to 100 scale: 2.5 drops when the roll lands below 2.5. Zero or
            // less never drops.
            return percent > 0f && UnityEngine.Random.value * 100f < percent;
        }

        /// <summary>
        /// MineRock.RPC_Hit: the area's state is read before and after the hit; a hit that
        /// breaks an intact area of a Leviathan's rock rolls for a pearl at the hit point.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        private static class LeviathanDrop
        {
            /// <summary>
            /// __state carries the area's pre-hit state into Postfix.
            /// </summary>
            private static void Prefix(MineRock __instance, int hitAreaIndex, out bool __state)
            {
                __state = IsIntactLeviathanArea(__instance, hitAreaIndex);
            }

            private static void Postfix(MineRock __instance, HitData hit, int hitAreaIndex, bool __state)
            {
                // Only a change from intact to not intact rolls. A hit on an already broken area,
                // or one that leaves health above zero, rolls nothing; a non-owner always reads
                // false before the hit and so never rolls.
                if (!__state || IsIntactLeviathanArea(__instance, hitAreaIndex))
                {
                    return;
                }
                if (!Roll(RiftConfig.PearlLeviathanChance.Value))
                {
                    return;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
                if (prefab == null)
                {
                    return;
                }

                // Pulled 0.2 back against the hit direction, off the rock surface, with up to 0.3
                // of random jitter.
                Vector3 spawn = hit.m_point - hit.m_dir * 0.2f
                    + UnityEngine.Random.insideUnitSphere * 0.3f;
                GameObject pearl = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.identity);
                ItemDrop.OnCreateNew(pearl, false);
            }

            /// <summary>
            /// True for an area of a Leviathan's rock, on the owning peer, whose stored
            /// health is above zero.
            /// </summary>
            private static bool IsIntactLeviathanArea(MineRock rock, int area)
            {
                if (rock.GetComponent<Leviathan>() == null)
                {
                    return false;
                }

                ZNetView view = rock.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return false;
                }

                // Health is stored per area; an area with no stored value falls back to the rock's
                // full health and counts as intact.
                return view.GetZDO().GetFloat("Health" + area, rock.GetHealth()) > 0f;
            }
        }

        /// <summary>
        /// FishingFloat.Catch: postfixed so the catch still happens normally and the pearl
        /// rides alongside, for the local player fishing in the ocean.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
        private static class OceanFishingDrop
        {
            private static void Postfix(Fish fish, Character owner, ref string __result)
            {
                // Only the local player's own catch rolls, so one catch is not rolled on every
                // peer.
                if (!(owner is Player player) || player != Player.m_localPlayer || fish == null)
                {
                    return;
                }
                // The biome is taken where the fish is, not where the player stands.
                if (Heightmap.FindBiome(fish.transform.position) != Heightmap.Biome.Ocean)
                {
                    return;
                }
                if (!Roll(RiftConfig.PearlFishingChance.Value))
                {
                    return;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(PrefabName);
                if (prefab == null)
                {
                    return;
                }

                // Goes into the inventory when there is room; otherwise it drops one unit above
                // the player.
                if (player.GetInventory().CanAddItem(prefab, 1))
                {
                    player.GetInventory().AddItem(prefab, 1);
                }
                else
                {
                    ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(prefab,
                        player.transform.position + Vector3.up, Quaternion.identity), false);
                }

                // Appended to the text Catch returns, naming the pearl after the fish.
                __result += " & $riftmagic_item_serpentpearl";
            }
        }
    }
}
