using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Garden;

/// <summary>
///     Growth on a bed: while a plant on a bed updates its health, it does not need cultivated
///     ground, and the roof and grow-space checks below know it is on a bed.
/// </summary>
[HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
internal static class GardenBedGrowth
{
    /// <summary>The plant standing on a bed for the duration of the current `UpdateHealth` call.</summary>
    internal static Plant OnBed;

    // The cultivated-ground requirement is lifted for the call and restored in the postfix.
    private static void Prefix(Plant __instance, out bool __state)
    {
        __state = false;

        // This is set on every call, so a plant that is off a bed clears any earlier value.
        OnBed = GardenBed.IsOnSoil(__instance.transform.position) ? __instance : null;

        // The flag is lifted only for plants that had it set. __state records that, so the postfix
        // never turns it on for a plant that did not need cultivated ground.
        if (OnBed != null && __instance.m_needCultivatedGround)
        {
            __instance.m_needCultivatedGround = false;
            __state = true;
        }
    }

    private static void Postfix(Plant __instance, bool __state)
    {
        if (__state)
            __instance.m_needCultivatedGround = true;

        // Cleared after the call, so the roof and grow-space patches act only inside this plant's
        // own UpdateHealth.
        OnBed = null;
    }
}

/// <summary>A plant on a bed counts as having no roof when the config allows beds under a roof.</summary>
[HarmonyPatch(typeof(Plant), nameof(Plant.HaveRoof))]
internal static class GardenBedRoof
{
    private static bool Prefix(Plant __instance, ref bool __result)
    {
        // Calls made outside UpdateHealth, or for another plant, run the stock check.
        if (GardenBedGrowth.OnBed != __instance || !RiftMagic.Config.RiftConfig.GardenBedUnderRoof.Value)
            return true;

        __result = false;
        return false;
    }
}

/// <summary>
///     Grow space on a bed: where the stock check failed, the bed's own colliders are ignored and
///     only a healthy other plant, a non-plant obstacle or a nearby vine still refuses the space.
/// </summary>
[HarmonyPatch(typeof(Plant), nameof(Plant.HaveGrowSpace))]
internal static class GardenBedGrowSpace
{
    private static readonly Collider[] Colliders = new Collider[64];

    private static void Postfix(Plant __instance, ref bool __result)
    {
        // This only overrides a failed stock check, and only for the plant currently updating on a
        // bed.
        if (__result || GardenBedGrowth.OnBed != __instance)
            return;

        // Falls back to an explicit layer list while the shared space mask is still zero.
        int mask = Plant.m_spaceMask != 0
            ? Plant.m_spaceMask
            : LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        // Colliders belonging to a garden bed never block; anything else that is not this plant
        // or a plant that is not healthy does.
        Vector3 position = __instance.transform.position;
        // At most 64 colliders are examined; any beyond that are ignored.
        int count = Physics.OverlapSphereNonAlloc(position, __instance.m_growRadius, Colliders, mask);
        for (int i = 0; i < count; i++)
        {
            // The parent lookup lets child colliders of a bed be skipped as well.
            if (Colliders[i].GetComponentInParent<GardenBed>() != null) continue;
            Plant plant = Colliders[i].GetComponent<Plant>();
            // A collider with no Plant is an obstacle and keeps the failed result.
            if (plant == null || (plant != __instance && plant.GetStatus() == Plant.Status.Healthy))
                return;
        }

        // The vine check is skipped when the plant has no positive vine radius.
        if (__instance.m_growRadiusVines > 0f)
        {
            count = Physics.OverlapSphereNonAlloc(position, __instance.m_growRadiusVines, Colliders, mask);
            for (int i = 0; i < count; i++)
            {
                if (Colliders[i].GetComponentInParent<Vine>() != null)
                    return;
            }
        }

        __result = true;
    }
}
