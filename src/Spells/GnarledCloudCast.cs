using System;
using RiftMagic.Config;
using RiftMagic.Effects;
using RiftMagic.Harvest;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Spells;

/// <summary>
/// Spell projectile: on setup, a poison cloud is summoned at the caster's position and the
/// projectile itself is removed.
/// </summary>
public class GnarledCloudCast : MonoBehaviour, IProjectile
{
    // A null/destroyed prefab degrades the cast to "nothing happens".
    internal static GameObject CloudPrefab;

    /// <summary>
    /// The projectile only triggers the cast; finally always removes it.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        try
        {
            Cast(owner);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Gnarled cloud cast failed: {ex}");
        }
        finally
        {
            Destroy(gameObject);
        }
    }

    private static void Cast(Character owner)
    {
        if (CloudPrefab == null)
        {
            Logger.LogWarning("Gnarled cloud prefab missing; nothing cast.");
            return;
        }

        // No owner means no cloud. The prefab check comes first so a missing prefab is always
        // logged.
        if (owner == null) return;

        // The cloud spawns at the owner's feet, not where the projectile is; velocity is ignored.
        Vector3 at = owner.transform.position;
        GameObject go = UnityEngine.Object.Instantiate(CloudPrefab, at, Quaternion.identity);
        GnarledCloud cloud = go.GetComponent<GnarledCloud>();
        // A prefab without the component is still instantiated, but nothing drives it.
        if (cloud != null)
        {
            cloud.Configure(owner);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return string.Empty;
    }
}

/// <summary>
/// Lingering poison cloud: deals nothing directly, it bursts through <see cref="EffectRegistry"/> on a
/// fixed interval for a fixed lifetime, then removes itself. Only the owner of the networked object
/// applies the bursts.
/// </summary>
public class GnarledCloud : MonoBehaviour
{
    /// <summary>
    /// Set only through Configure. Any other instance passes a null owner to ApplyToArea.
    /// </summary>
    private Character _owner;
    private ZNetView _nview;
    private float _life;
    /// <summary>
    /// Starts at 0, so the first burst fires on the owner's first frame.
    /// </summary>
    private float _timer;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    internal void Configure(Character owner)
    {
        _owner = owner;
    }

    private void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            Logger.LogError($"Gnarled cloud failed and was dispersed: {ex}");
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        // Duration is read every frame, so a config change affects clouds already alive.
        float duration = Mathf.Max(0.1f, RiftConfig.GnarledCloudDuration.Value);
        _life += Time.deltaTime;
        if (_life >= duration)
        {
            // A networked cloud is destroyed only by its owner through ZNetView. Non-owners keep
            // returning here until that removal reaches them.
            if (_nview != null && _nview.IsValid())
            {
                if (_nview.IsOwner()) _nview.Destroy();
            }
            else
            {
                Destroy(gameObject);
            }

            return;
        }

        // Non-owners age the cloud but never apply bursts.
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
        {
            return;
        }

        _timer -= Time.deltaTime;
        if (_timer > 0f) return;

        // The interval resets rather than accumulates, so frame overshoot is dropped. With a 1 s
        // interval and 5 s duration, bursts land near 0, 1, 2, 3 and 4 s.
        _timer = Mathf.Max(0.1f, RiftConfig.GnarledCloudInterval.Value);
        RiftEffects.Play(RiftEffects.PoisonCloud, transform.position);
        EffectRegistry.ApplyToArea(transform.position,
            Mathf.Max(0.1f, RiftConfig.GnarledCloudRadius.Value),
            RiftConfig.GnarledCloudPoison.Value,
            RiftConfig.GnarledCloudHeal.Value,
            _owner);
    }
}
