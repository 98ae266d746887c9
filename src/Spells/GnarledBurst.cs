using System;
using RiftMagic.Config;
using RiftMagic.Effects;
using RiftMagic.Harvest;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Spells;

/// <summary>
/// Gnarled bolt impact: applies poison + heal to anything living in the radius, then disposes of
/// itself. Visual is the vanilla poison arrow burst.
/// </summary>
public class GnarledBurst : MonoBehaviour, IProjectile
{
    /// <summary>
    /// Effects are applied once at the spawn point. The object is always destroyed, even if
    /// applying the effects throws.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        try
        {
            // The radius is floored at 0.1 m, so a zero setting still reaches something.
            float radius = Mathf.Max(0.1f, RiftConfig.GnarledBurstRadius.Value);
            EffectRegistry.ApplyToArea(transform.position, radius,
                RiftConfig.GnarledBoltPoison.Value,
                RiftConfig.GnarledBoltHeal.Value,
                owner);
            RiftEffects.Play(RiftEffects.PoisonHit, transform.position);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Gnarled burst failed: {ex}");
        }
        finally
        {
            Destroy(gameObject);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return string.Empty;
    }
}
