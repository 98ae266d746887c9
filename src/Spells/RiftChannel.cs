using System;
using RiftMagic.Config;
using RiftMagic.Harvest;
using RiftMagic.Items;
using RiftMagic.Net;
using RiftMagic.Visuals;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Spells;

/// <summary>
/// The anchor/rift channel, driven locally while the staff is equipped: hold the secondary attack
/// on a staff without an anchor to plant one at the aim; hold it with an anchor to fire a rift at
/// the aimed cube; hold both attacks together to take that anchor back. Nothing is spent until the
/// act completes, and walking away from the start point breaks a channel.
/// </summary>
internal static class RiftChannel
{
    /// <summary>
    /// Rift covers both planting and firing; FireRift picks between them at completion by checking
    /// the anchor.
    /// </summary>
    private enum Mode { None, Rift, Cancel }

    /// <summary>
    /// Leash is a 3D distance in metres, so vertical movement counts too.
    /// </summary>
    private const float Leash = 4f;
    private const float ArrivalDelay = 0.6f;

    private static Mode _mode;
    private static float _elapsed;
    private static Vector3 _startPos;
    private static float _nextPulse;
    /// <summary>
    /// Set after an act completes or is refused. It blocks a new channel until both attack buttons
    /// are released.
    /// </summary>
    private static bool _latched;

    // Sampled while channelling a rift: the aimed cube's centre, and the floor point its sigil sits on.
    private static Vector3 _center;
    private static Vector3 _sigilPoint;
    /// <summary>
    /// True once a cast sigil has been broadcast. Reset sends the end only in that case.
    /// </summary>
    private static bool _sigilShared;

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            Reset();
            return;
        }

        ItemDrop.ItemData right = player.m_rightItem;
        if (right == null || !StaffFactory.IsRiftStaff(right))
        {
            Reset();
            return;
        }

        Mode desired = DesiredMode(player, right);
        if (desired != _mode)
        {
            // A rift that cannot be paid for is refused before the channel starts.
            if (desired == Mode.Rift && HasAnchor(right) && !CanAfford(player, out string refusal))
            {
                RiftAiming.Message(refusal);
                _latched = true;
                Reset();
                return;
            }

            // A mode change restarts the timer, the pulse and the leash origin, e.g. adding
            // primary mid-rift switches to a fresh Cancel.
            _mode = desired;
            _elapsed = 0f;
            _nextPulse = 0f;
            _startPos = player.transform.position;
        }

        if (_mode == Mode.None)
        {
            RiftCastSigil.Hide();
            return;
        }

        // Walking away from the start point breaks the channel.
        if (Vector3.Distance(player.transform.position, _startPos) > Leash)
        {
            RiftAiming.Message("$riftmagic_msg_interrupted");
            Reset();
            return;
        }

        // Time advances only after the leash check passes.
        _elapsed += Time.deltaTime;
        // A rift at an existing anchor shows the cast sigil where the cube will be taken.
        if (_mode == Mode.Rift && HasAnchor(right))
        {
            UpdateTarget(player);
            RiftCastSigil.Show(_sigilPoint, CubeEdge(), Progress);
        }
        else
        {
            RiftCastSigil.Hide();
        }
        // The first pulse fires on the channel's first frame, then every 0.5 s.
        if (_elapsed >= _nextPulse)
        {
            _nextPulse = _elapsed + 0.5f;
            PlayPulse(player, right);
        }

        // Duration is re-read every frame, so skill or config changes move the finish mid-channel.
        if (_elapsed < Duration())
        {
            return;
        }

        if (_mode == Mode.Cancel)
        {
            ClearAnchor(right);
        }
        else
        {
            FireRift(player, right);
        }

        // Held-through buttons do not immediately recast.
        _latched = true;
        Reset();
    }

    private static Mode DesiredMode(Player player, ItemDrop.ItemData item)
    {
        bool hasAnchor = HasAnchor(item);
        bool primaryHeld = player.m_attackHold;
        bool secondaryHeld = player.m_secondaryAttackHold;

        if (_latched)
        {
            // While latched, any held button keeps the mode at None; releasing both clears the
            // latch.
            if (primaryHeld || secondaryHeld) return Mode.None;
            _latched = false;
        }

        if (!secondaryHeld) return Mode.None;

        // Both buttons without an anchor still mean Rift, which plants one. Primary alone already
        // returned None above.
        return primaryHeld ? (hasAnchor ? Mode.Cancel : Mode.Rift) : Mode.Rift;
    }

    private static float Duration()
    {
        // Cancel time ignores mastery. Both times are floored at 0.1 s; e.g. 3 s × 0.6 factor =
        // 1.8 s.
        return _mode == Mode.Cancel
            ? Mathf.Max(0.1f, RiftConfig.AnchorCancelSeconds.Value)
            : Mathf.Max(0.1f, RiftConfig.RiftChannelSeconds.Value * RiftMastery.ChannelFactor(Player.m_localPlayer));
    }

    private static void Reset()
    {
        _mode = Mode.None;
        _elapsed = 0f;
        _nextPulse = 0f;
        RiftCastSigil.Hide();
        if (_sigilShared)
        {
            _sigilShared = false;
            RiftFx.CastSigilEnd();
        }
    }

    internal static bool Active => _mode != Mode.None;
    internal static float Progress => _mode == Mode.None ? 0f : Mathf.Clamp01(_elapsed / Duration());
    internal static string Label
    {
        get
        {
            string loc = _mode == Mode.Cancel ? "$riftmagic_hud_cancel"
                : Player.m_localPlayer != null && HasAnchor(Player.m_localPlayer.m_rightItem) ? "$riftmagic_hud_rift"
                : "$riftmagic_hud_anchor";
            return Localization.instance == null ? loc : Localization.instance.Localize(loc);
        }
    }

    private static bool HasAnchor(ItemDrop.ItemData item)
    {
        return RiftAnchor.TryGet(item, out _);
    }

    private static float CubeEdge() => Mathf.Max(1, RiftConfig.RiftCubeSize.Value);

    /// <summary>
    /// Never negative; 0 makes the rift free of cores.
    /// </summary>
    private static int CoreCost() => Mathf.Max(0, RiftConfig.RiftCoreCost.Value);

    // ---------- the real act, on completion ----------

    /// <summary>The shared affordability test: true when the player can afford a rift.</summary>
    private static bool CanAfford(Player player, out string refusal)
    {
        int cost = CoreCost();
        // Cores are checked before Eitr, so the core refusal wins when both are short.
        if (RiftAiming.CountCores(player.GetInventory()) < cost)
        {
            refusal = "$riftmagic_msg_nocores " + cost;
            return false;
        }
        if (!player.HaveEitr(EitrCost(player)))
        {
            refusal = "$riftmagic_msg_noeitr";
            return false;
        }
        refusal = null;
        return true;
    }

    /// <summary>
    /// Samples the aim: the grid-snapped cube centre, and the floor point inside that cube the
    /// sigil sits on, searched from just above the aim point down to the cube's floor.
    /// </summary>
    private static void UpdateTarget(Player player)
    {
        Vector3 aim = RiftAiming.AimPoint(player, Vector3.zero);
        _center = RiftAiming.SnapToGrid(aim);

        // Example: edge 4 and centre y 10 give floor 8 and top 12. The probe runs from aim.y + 1
        // down to 8; a miss falls back to aim.y, and the result is clamped to 8..12.
        float half = CubeEdge() * 0.5f;
        float floor = _center.y - half;
        Vector3 probe = new Vector3(_center.x, aim.y + 1f, _center.z);
        bool hit = RiftGround.FloorBelow(probe, probe.y - floor, out float surfaceY);
        float y = hit ? surfaceY : aim.y;
        _sigilPoint = new Vector3(_center.x, Mathf.Clamp(y, floor, _center.y + half), _center.z);
    }

    private static float EitrCost(Player player)
    {
        float baseCost = RiftConfig.RiftEitrCost.Value;
        // A non-positive base cost gives 0, never a negative charge.
        return baseCost <= 0f ? 0f : baseCost * RiftMastery.EitrFactor(player);
    }

    private static void PlayPulse(Player player, ItemDrop.ItemData item)
    {
        // With an anchor, each pulse rebroadcasts the sigil with the remaining time. Otherwise it
        // only puffs at the aim.
        if (_mode == Mode.Rift && HasAnchor(item))
        {
            RiftEffects.Play("vfx_spawn_small", _center);
            RiftFx.CastSigil(_sigilPoint, CubeEdge(), Progress, Mathf.Max(0f, Duration() - _elapsed));
            _sigilShared = true;
        }
        else
        {
            RiftEffects.Play("vfx_spawn_small", RiftAiming.AimPoint(player, Vector3.zero));
        }
    }

    private static void ClearAnchor(ItemDrop.ItemData item)
    {
        RiftAnchorMarker.Remove(item);
        RiftAnchor.Clear(item);
        RiftAiming.Message("$riftmagic_msg_anchorcleared");
    }

    private static void PlantAnchor(Player player, ItemDrop.ItemData item)
    {
        Vector3 anchor = RiftAiming.AimPoint(player, Vector3.zero);
        RiftAnchor.Set(item, anchor);
        RiftAnchorMarker.Place(item, anchor);
        RiftEffects.Play(RiftEffects.AnchorSet, anchor);
        RiftAiming.Message("$riftmagic_msg_anchorset " + RiftAnchor.Describe(anchor));
    }

    private static void FireRift(Player player, ItemDrop.ItemData item)
    {
        // Without an anchor, the channel plants one at the aim.
        if (!RiftAnchor.TryGet(item, out Vector3 anchor))
        {
            PlantAnchor(player, item);
            return;
        }

        // Re-checked at completion because cores or Eitr may have changed during the channel.
        if (!CanAfford(player, out string why))
        {
            RiftAiming.Message(why);
            return;
        }

        // Fire at the cube the cast sigil already showed, not a fresh hit test.
        Vector3 center = _center;
        HarvestManifest manifest;
        try
        {
            // A harvest exception leaves everything unpaid and unbroadcast.
            manifest = RiftHarvester.Harvest(center, player);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Rift harvest failed at {center}: {ex}");
            RiftAiming.Message("$riftmagic_msg_failed");
            return;
        }

        foreach (string notice in manifest.Notices)
        {
            RiftAiming.Message(notice);
        }

        // Nothing is paid when the cube was empty and no boss was struck.
        if (manifest.IsEmpty && manifest.BossesStruck == 0)
        {
            RiftAiming.Message("$riftmagic_msg_nothing");
            return;
        }

        // Cores are taken after the harvest. If taking them fails it is only logged, and the
        // harvest stands.
        if (!RiftAiming.ConsumeCores(player.GetInventory(), CoreCost()))
        {
            Logger.LogWarning("Rift fired but its Surtling Core cost could not be taken.");
        }

        player.UseEitr(EitrCost(player));
        float half = CubeEdge() * 0.5f;

        RiftEffects.Play(RiftEffects.DissolveLarge, center);
        if (manifest.IsEmpty)
        {
            // A boss-only hit shows the band on the cube alone: same start and end, delay -1, no
            // delivery.
            RiftFx.Broadcast(_sigilPoint, _sigilPoint, half, -1f);
        }
        else
        {
            // The band arms the span's sigil on every client, then washes across to the anchor.
            RiftFx.Broadcast(_sigilPoint, RiftAnchorMarker.GroundPoint(anchor), half, ArrivalDelay);
        }
        if (!manifest.IsEmpty)
        {
            RiftNetwork.RequestDelivery(manifest, anchor);
            RiftAiming.Message("$riftmagic_msg_sent " + manifest.TotalItems());
        }

        // Casting a rift trains the caster's rift school.
        Skills skills = player.GetSkills();
        if (skills != null) skills.RaiseSkill(RiftSkills.Skill, 3f);
    }
}
