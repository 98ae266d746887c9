using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace RiftMagic.Harvest
{
    /// <summary>
    /// Looks up and spawns the rift's effect prefabs.
    /// </summary>
    internal static class RiftEffects
    {
        /// <summary>Object dissolving away.</summary>
        internal const string Dissolve = "vfx_RockDestroyed";
        internal const string DissolveLarge = "vfx_RockDestroyed_large";

        /// <summary>The return beam at your feet.</summary>
        internal const string Arrive = "vfx_spawn";
        internal const string ArriveLarge = "vfx_spawn_large";

        /// <summary>Anchor being set.</summary>
        internal const string AnchorSet = "vfx_spawn_small";

        /// <summary>Blink departure and arrival flash.</summary>
        internal const string Blink = "vfx_spawn_small";

        /// <summary>A mob struck by the poison bolt.</summary>
        internal const string PoisonHit = "vfx_poisonarrow_hit";

        /// <summary>Poison cloud where the bolt strikes.</summary>
        internal const string PoisonCloud = "vfx_BombBlob_explode_poison";

        /// <summary>A skill taking a level.</summary>
        internal const string LevelUp = "vfx_skilllevelup";
        internal const string LevelUpSound = "sfx_levelup";

        private static readonly Dictionary<string, GameObject> Cache = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        internal static GameObject Get(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || Missing.Contains(prefabName)) return null;

            if (Cache.TryGetValue(prefabName, out GameObject cached) && cached != null)
                return cached;

            // Falls back to Jotunn's prefab registry when the scene is not up yet
            // or does not know the prefab.
            GameObject named = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (named == null) named = PrefabManager.Instance.GetPrefab(prefabName);
            if (named == null)
            {
                Missing.Add(prefabName);
                Jotunn.Logger.LogWarning($"Effect prefab '{prefabName}' not found; rift will cast without it.");
                return null;
            }

            Cache[prefabName] = named;
            return named;
        }

        internal static GameObject DissolvePrefab()
        {
            return Get(Dissolve);
        }

        /// <summary>
        /// Spawns an effect at a position. Without a local player only networked
        /// prefabs are spawned.
        /// </summary>
        internal static void Play(string prefabName, Vector3 position)
        {
            GameObject prefab = Get(prefabName);
            if (prefab == null) return;
            if (Player.m_localPlayer == null && prefab.GetComponent<ZNetView>() == null) return;

            Object.Instantiate(prefab, position, Quaternion.identity);
        }

        /// <summary>Spawns an effect on this client only, with ZNetView
        /// initialization disabled so no ZDO is created.</summary>
        internal static void PlayLocal(string prefabName, Vector3 position)
        {
            if (Player.m_localPlayer == null) return;
            GameObject prefab = Get(prefabName);
            if (prefab == null) return;

            ZNetView.m_forceDisableInit = true;
            try { Object.Instantiate(prefab, position, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
        }
    }
}
