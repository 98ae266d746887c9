/*
 * Moves the casting player instantly along the shot direction as soon as the projectile is set up,
 * then always destroys the projectile object, logging any exception instead of letting it escape.
 * Cast finds the direction, range and clearance radius. It can shove non-boss creatures off the
 * path first, sphere-casts for solid geometry to shorten the hop, then moves the player, plays
 * effects at both ends and a trail between them, and raises the rift skill. The two layer masks
 * are shared static fields filled lazily on the first cast.
 */
using System;
using System.Collections.Generic;
using RiftMagic.Config;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Spells;

/// <summary>
/// A short instant step in the direction of the shot. Wall-safe, sweeps aside small
/// creatures, leaves a distinct arcane trail. No casting time, no resource cost.
/// </summary>
public class BlinkSpell : MonoBehaviour, IProjectile
{
    /// <summary>
    /// Distance kept short of a wall the sweep hits: a wall at 6 m gives a 5.85 m hop.
    /// </summary>
    private const float WallMargin = 0.15f;

    /// <summary>
    /// Filled by EnsureMasks on first use; zero means not built yet.
    /// </summary>
    private static int _solidMask;
    private static int _characterMask;

    /// <summary>
    /// The finally block destroys the projectile whether the blink succeeds, returns early or
    /// throws.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        try
        {
            Cast(owner, velocity, item);
        }
        catch (Exception ex)
        {
            Logger.LogError($"Blink failed: {ex}");
        }
        finally
        {
            Destroy(gameObject);
        }
    }

    private static void EnsureMasks()
    {
        if (_solidMask != 0) return;
        _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        _characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
    }

    private static void Cast(Character owner, Vector3 velocity, ItemDrop.ItemData staff)
    {
        if (owner is not Player player || player.m_eye == null) return;
        EnsureMasks();

        // A velocity of near-zero length (squared length at or below 0.001) falls back to the
        // player's look direction, which the next line normalizes as well.
        Vector3 dir = velocity.sqrMagnitude > 0.001f ? velocity.normalized : player.GetLookDir();
        dir.Normalize();

        // Quality 1 is used when no staff item is passed.
        float range = RiftMastery.BlinkRange(player, staff != null ? staff.m_quality : 1);
        // The clearance radius is floored at 0.05 so a zero or negative setting still gives a
        // valid sphere sweep.
        float radius = Mathf.Max(0.05f, RiftConfig.BlinkClearanceRadius.Value);
        Vector3 eye = player.m_eye.position;

        // Caster's current offset from their feet, so arriving snaps them back to the floor
        // instead of leaving them hovering at their eye-line height.
        Vector3 footOffset = eye - player.transform.position;

        // Creature displacement sweeps the full range before the wall check, so it is not
        // shortened by a wall.
        if (RiftConfig.BlinkDisplaceEnemies.Value)
        {
            DisplaceCreaturesAlongPath(player, eye, dir, range, radius);
        }

        float traveled = range;
        if (Physics.SphereCast(eye, radius, dir, out RaycastHit wall, range, _solidMask, QueryTriggerInteraction.Ignore))
        {
            // Clamped at zero so a wall closer than the margin yields no hop rather than a
            // backwards one.
            traveled = Mathf.Max(0f, wall.distance - WallMargin);
        }

        // Hops under half a metre are refused with a message: no move, no effects, no skill gain.
        if (traveled < 0.5f)
        {
            ShowMessage("$riftmagic_msg_blinkblocked");
            return;
        }

        Vector3 arrival = eye + dir * traveled;
        // Subtracting the eye-to-feet offset turns the eye's arrival point into a foot position.
        // The eye point is passed alongside it.
        Vector3 target = RiftGround.LiftOntoFloor(arrival - footOffset, arrival);

        Vector3 from = player.transform.position;
        MoveInstantly(player, target);

        // Effects sit at 60% of the caster's eye height above the feet, at both the departure and
        // arrival points.
        Vector3 lift = footOffset * 0.6f;
        Harvest.RiftEffects.Play(Harvest.RiftEffects.Blink, from + lift);
        Harvest.RiftEffects.Play(Harvest.RiftEffects.Blink, target + lift);
        Visuals.TrailFx.Trail(from + lift, target + lift);

        // Blinking trains the caster's rift school.
        Skills skills = player.GetSkills();
        if (skills != null) skills.RaiseSkill(RiftSkills.Skill, 1f);
    }

    /// <summary>
    /// Each creature is moved once, even when several of its colliders are hit, because the
    /// HashSet.Add check skips repeats. The caster, every Player and bosses are left alone.
    /// </summary>
    private static void DisplaceCreaturesAlongPath(Player caster, Vector3 eye, Vector3 dir, float range, float radius)
    {
        RaycastHit[] hits = Physics.SphereCastAll(eye, radius, dir, range, _characterMask, QueryTriggerInteraction.Ignore);
        HashSet<Character> moved = new HashSet<Character>();
        foreach (RaycastHit hit in hits)
        {
            Character creature = hit.collider.GetComponentInParent<Character>();
            if (creature == null || creature == caster || creature is Player || creature.IsBoss() || !moved.Add(creature))
            {
                continue;
            }

            Vector3 fromCaster = creature.transform.position - caster.transform.position;
            fromCaster.y = 0f;
            // A creature almost exactly above or below the caster has no horizontal offset, so the
            // blink direction is used instead.
            if (fromCaster.sqrMagnitude < 0.01f) fromCaster = dir;
            fromCaster.Normalize();

            float spread = Mathf.Clamp(RiftConfig.BlinkEnemyPushSpread.Value, 0f, 180f);
            // Random yaw within plus or minus spread degrees: a spread of 30 turns the push
            // anywhere from -30 to 30 degrees off the line from the caster.
            Vector3 away = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), Vector3.up) * fromCaster;
            Vector3 target = creature.transform.position + away * RiftConfig.BlinkEnemyPushDistance.Value;

            if (Physics.Raycast(creature.transform.position, away, out RaycastHit wall,
                RiftConfig.BlinkEnemyPushDistance.Value, _solidMask, QueryTriggerInteraction.Ignore))
            {
                // Stops half a metre before a blocking wall: a 4 m push against a wall 2 m away
                // moves the creature 1.5 m.
                target = creature.transform.position + away * Mathf.Max(0f, wall.distance - 0.5f);
            }

            // Settle the shove target onto the floor at that point so the creature lands on it.
            target = RiftGround.LiftOntoFloor(target, target + Vector3.up * 2f);

            // Height from the creature's feet to its body centre, at least half a metre.
            float feetToCentre = Mathf.Max(0.5f, creature.GetCenterPoint().y - creature.transform.position.y);

            Harvest.RiftEffects.Play("vfx_spawn_small", creature.GetCenterPoint());
            MoveInstantly(creature, target);
            Harvest.RiftEffects.Play("vfx_spawn_small", target + Vector3.up * feetToCentre);
        }
    }

    /// <summary>
    /// Claims network ownership when the view is valid, then sets both transform and rigidbody
    /// positions and zeroes velocity so no momentum carries over.
    /// </summary>
    private static void MoveInstantly(Character character, Vector3 position)
    {
        if (character.m_nview != null && character.m_nview.IsValid())
        {
            character.m_nview.ClaimOwnership();
        }

        character.transform.position = position;
        if (character.m_body != null)
        {
            character.m_body.position = position;
            character.m_body.velocity = Vector3.zero;
        }
    }

    private static void ShowMessage(string token)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, token);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return string.Empty;
    }
}
