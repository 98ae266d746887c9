using System.Collections.Generic;
using HarmonyLib;
using RiftMagic.Companion;
using UnityEngine;

namespace RiftMagic.Companion;

/// <summary>
/// Which saddles you have earned, on this character.
///
/// The list is remembered in `m_customData`, so it belongs to the character and not to
/// the creature or a config file. A species is learned by taming it near the player, or
/// by being near a tame of that species; `Player.HaveRequirements` then refuses the
/// saddle recipes of species not yet learned.
/// </summary>
internal static class SaddleUnlocks
{
    private const string KeyPrefix = "riftmagic.tamed.";

    internal static bool HasTamed(Player player, string species)
    {
        if (player == null || string.IsNullOrEmpty(species)) return false;
        // Only the key's presence counts; the stored value is never read.
        return player.m_customData != null && player.m_customData.TryGetValue(KeyPrefix + species, out _);
    }

    internal static void Remember(Player player, string species)
    {
        // Returning early for a known species keeps the center message to the first time it is
        // learned.
        if (player == null || string.IsNullOrEmpty(species) || HasTamed(player, species)) return;
        if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
        player.m_customData[KeyPrefix + species] = "1";

        // Only species with a saddle are worth a message.
        SaddleCatalog.Entry entry = SaddleCatalog.ForSpecies(species);
        // Species without a catalog entry are still remembered, only silently.
        if (entry != null && player == Player.m_localPlayer)
            player.Message(MessageHud.MessageType.Center, "$riftmagic_saddle_learned " + entry.Token);
    }

    /// <summary>
    /// Every tamed creature within reach of the local player counts, checked every few
    /// seconds.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < _nextScan) return;
        // The next scan is set before the player check, so even with no local player the loop runs
        // at most once per ScanInterval.
        _nextScan = Time.time + ScanInterval;

        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (Character tame in Character.GetAllCharacters())
        {
            if (tame == null || !tame.IsTamed() || Vector3.Distance(tame.transform.position, player.transform.position) > ScanRange) continue;
            // The prefab name is the species key, stored as KeyPrefix plus that name.
            Remember(player, Utils.GetPrefabName(tame.gameObject));
        }
    }

    private const float ScanInterval = 3f;
    private const float ScanRange = 40f;
    private static float _nextScan;

    /// <summary>
    /// Gates the saddle recipes. Never offers a saddle for a species you have not tamed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    private static class PlayerHaveRequirements
    {
        private static void Postfix(Player __instance, Recipe recipe, ref bool __result)
        {
            // Only ever turns a true result into false, so a recipe already refused or without an
            // item is left alone.
            if (!__result || recipe == null || recipe.m_item == null) return;
            SaddleCatalog.Entry entry = SaddleCatalog.Of(recipe.m_item.m_itemData);
            // Universal saddles need no tame.
            if (entry == null || entry.Universal) return;
            if (!SaddleUnlocks.HasTamed(__instance, entry.Species)) __result = false;
        }
    }

    /// <summary>
    /// A creature tamed near the local player teaches its saddle.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    private static class TameableTame
    {
        private static void Postfix(Tameable __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance == null) return;
            // This reach, 80 units, is twice the 40 of the periodic scan.
            if (Vector3.Distance(__instance.transform.position, player.transform.position) > 80f) return;
            SaddleUnlocks.Remember(player, Utils.GetPrefabName(__instance.gameObject));
        }
    }
}
