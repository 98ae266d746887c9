using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Patches
{
    /// <summary>
    /// Objects whose prefab does not exist on this side are skipped instead of being
    /// created; each one is logged once.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class MissingPrefabs
    {
        /// <summary>
        /// This is keyed by the ZDO id, so each object warns only once. The set is never cleared.
        /// </summary>
        private static readonly HashSet<ZDOID> Reported = new HashSet<ZDOID>();

        private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            int hash = zdo?.GetPrefab() ?? 0;
            // A hash of 0 or a prefab that is known lets the original CreateObject run unchanged.
            if (hash == 0 || __instance.GetPrefab(hash) != null)
                return true;

            if (Reported.Add(zdo.m_uid))
            {
                Vector3 at = zdo.GetPosition();
                Jotunn.Logger.LogWarning(
                    $"Missing prefab {hash} for an object at ({at.x:0}, {at.y:0}, {at.z:0}), " +
                    $"owner {zdo.GetOwner()}; it is skipped, and not reported again.");
            }

            // Returning false skips the original method, and the caller receives null instead of
            // an object.
            __result = null;
            return false;
        }
    }
}
