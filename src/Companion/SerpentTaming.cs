/*
 * Makes the stock Serpent prefab tameable and changes how wild and tamed serpents behave. A
 * ZNetScene.Awake postfix adds a Tameable to the prefab once, borrowing the Wolf's taming effects
 * minus any entry that carries sound. Harmony prefixes on Tameable then blank the hover text of
 * wild serpents and give tamed ones a fixed status string, and an OnDeath postfix drops a pearl. A
 * cheat console command picks a wild serpent and hands it to Tame, which claims network ownership
 * before taming and then sets the serpent to follow.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// A Serpent friend.
    ///
    /// Stock Serpents carry no Tameable component, so this adds one to the prefab at
    /// ZNetScene.Awake: commandable, never tamed by time, and with the Wolf's taming
    /// effects stripped of their sounds.
    /// </summary>
    internal static class SerpentTaming
    {
        internal const string Prefab = "Serpent";

        /// <summary>Whose taming effects the serpent borrows.</summary>
        private const string EffectSource = "Wolf";

        private const float TameCommandRange = 40f;

        internal static bool IsSerpent(Component c) => c != null && Utils.GetPrefabName(c.gameObject) == Prefab;

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class AddTameable
        {
            private static void Postfix(ZNetScene __instance) => Prepare(__instance);
        }

        private static void Prepare(ZNetScene scene)
        {
            GameObject prefab = scene.GetPrefab(Prefab);
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("No Serpent prefab found; Serpents cannot be tamed.");
                return;
            }

            // If Awake runs again on a prefab that already has a Tameable, nothing is added or
            // overwritten, so the component is never duplicated.
            if (prefab.GetComponent<Tameable>() != null) return;

            Tameable t = prefab.AddComponent<Tameable>();
            t.m_commandable = true;
            t.m_tamingTime = float.MaxValue;

            // Without a Wolf prefab or its Tameable, the serpent keeps the Tameable's default
            // effect lists.
            Tameable wolf = scene.GetPrefab(EffectSource)?.GetComponent<Tameable>();
            if (wolf != null)
            {
                t.m_petEffect = VisualsOnly(wolf.m_petEffect);
                t.m_tamedEffect = VisualsOnly(wolf.m_tamedEffect);
                t.m_sootheEffect = VisualsOnly(wolf.m_sootheEffect);
            }

            Jotunn.Logger.LogInfo("Serpents can now be tamed.");
        }

        /// <summary>
        /// Keeps only the effect entries whose prefab carries no AudioSource and no ZSFX.
        /// </summary>
        internal static EffectList VisualsOnly(EffectList list)
        {
            // A null list or null entry array becomes an empty array, so the result is never null.
            // The children search includes inactive objects, so a disabled sound child still
            // removes its entry. With three entries of which one has a ZSFX, two remain.
            var effects = (list?.m_effectPrefabs ?? new EffectList.EffectData[0])
                .Where(e => e != null && e.m_prefab != null && e.m_prefab.GetComponentInChildren<AudioSource>(true) == null && e.m_prefab.GetComponentInChildren<ZSFX>(true) == null)
                .ToArray();
            return new EffectList { m_effectPrefabs = effects };
        }

        /// <summary>A wild Serpent shows no hover text.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class WildHover
        {
            private static bool Prefix(Tameable __instance, ref string __result)
            {
                // Returning true runs the original method, so other creatures and tamed serpents
                // keep their normal hover text.
                if (!IsSerpent(__instance) || __instance.IsTamed()) return true;
                __result = "";
                return false;
            }
        }

        /// <summary>Tamed: happy, or frightened while alerted.</summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
        private static class NeverHungry
        {
            private static bool Prefix(Tameable __instance, ref string __result)
            {
                // A tamed serpent skips the stock status check entirely, so it never shows a
                // hunger status.
                if (!IsSerpent(__instance) || !__instance.IsTamed()) return true;

                var ai = __instance.GetComponent<MonsterAI>();
                // The alerted state is the only thing that picks the frightened string; a serpent
                // without MonsterAI always reads as happy.
                __result = ai != null && ai.IsAlerted() ? "$hud_tamefrightened" : "$hud_tamehappy";
                return false;
            }
        }

        /// <summary>
        /// A tamed Serpent drops a pearl when it dies; only the owner spawns it.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnDeath))]
        private static class DropPearl
        {
            private static void Postfix(Tameable __instance)
            {
                if (!IsSerpent(__instance) || !__instance.IsTamed()) return;

                ZNetView nview = __instance.m_nview;
                // Only the owning peer gets past this check, so a death spawns one pearl rather
                // than one per connected client.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                GameObject pearl = ZNetScene.instance.GetPrefab("RM_SerpentPearl");
                if (pearl == null) return;

                var c = __instance.GetComponent<Character>();
                // Without a Character, the pearl appears one metre above the object's origin.
                Vector3 at = c != null ? c.GetCenterPoint() : __instance.transform.position + Vector3.up;
                ItemDrop.OnCreateNew(Object.Instantiate(pearl, at, Quaternion.identity), false);
            }
        }

        internal class TameCommand : ConsoleCommand
        {
            public override string Name => "rift_tameserpent";
            public override string Help => "- tame the Serpent you are looking at, or the nearest one, and have it follow you";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;

                // The creature under the crosshair wins; the 40 m search runs only when that is
                // not a wild serpent.
                Tameable serpent = Looked(player) ?? Nearest(player.transform.position);
                if (serpent == null)
                {
                    Print($"No wild Serpent within {TameCommandRange:0} m.");
                    return;
                }

                Print(Tame(serpent, player)
                    ? $"Tamed the Serpent {Vector3.Distance(player.transform.position, serpent.transform.position):0} m away; it follows you."
                    : "That Serpent could not be tamed.");
            }

            private static void Print(string text) { if (Console.instance != null) Console.instance.Print(text); }

            private static Tameable Looked(Player player)
            {
                Tameable t = player.GetHoverCreature()?.gameObject.GetComponent<Tameable>();
                return t != null && IsSerpent(t) && !t.IsTamed() ? t : null;
            }

            private static Tameable Nearest(Vector3 from)
            {
                var within = new System.Collections.Generic.List<Character>();
                Character.GetCharactersInRange(from, TameCommandRange, within);

                // Characters without a Tameable, other species and tamed serpents are dropped. An
                // empty list gives null, which Run reports as no serpent found.
                return within.Select(c => c.GetComponent<Tameable>())
                    .Where(t => t != null && IsSerpent(t) && !t.IsTamed())
                    .OrderBy(t => Vector3.Distance(from, t.transform.position))
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Tames a wild Serpent at once and, given a tamer, has it follow the tamer.
        /// </summary>
        internal static bool Tame(Tameable serpent, Player tamer)
        {
            if (serpent == null || !IsSerpent(serpent) || serpent.IsTamed()) return false;

            ZNetView nview = serpent.m_nview;
            if (nview == null || !nview.IsValid()) return false;

            // Ownership is claimed first so the local peer owns the serpent's networked state when
            // Tame writes to it.
            nview.ClaimOwnership();
            serpent.Tame();
            // Tame can leave the serpent untamed, so the result is checked again before any
            // command is given.
            if (!serpent.IsTamed()) return false;

            if (tamer != null) serpent.Command(tamer, false);
            return true;
        }
    }
}
