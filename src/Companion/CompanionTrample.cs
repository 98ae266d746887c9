using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Run-over damage: a species opts in through its TrampleDamage setting, and the blunt
    /// damage laid down is that value scaled by the companion's AttackMultiplier. It hits
    /// enemies but not friends, and only hits characters at all while moving faster than
    /// halfway between walking and running.
    ///
    /// The run hit's own values are saved when the trample is made and restored the moment
    /// it no longer applies.
    /// </summary>
    internal sealed class CompanionTrample
    {
        private readonly RiftCompanion _pet;
        private readonly Character _character;
        private readonly CompanionSpecies _species;
        private readonly Aoe _aoe;
        private readonly Rigidbody _body;
        private readonly bool _prefabHitCharacters;
        private readonly bool _prefabHitEnemy;
        private readonly bool _prefabHitFriendly;
        private readonly float _prefabBlunt;
        private bool _changed;

        private CompanionTrample(RiftCompanion pet, Character character, CompanionSpecies species,
            Aoe aoe, Rigidbody body)
        {
            _pet = pet;
            _character = character;
            _species = species;
            _aoe = aoe;
            _body = body;
            // Captured at construction, before this instance's Update writes anything, so Restore
            // puts back what the run hit had then.
            _prefabHitCharacters = aoe.m_hitCharacters;
            _prefabHitEnemy = aoe.m_hitEnemy;
            _prefabHitFriendly = aoe.m_hitFriendly;
            _prefabBlunt = aoe.m_damage.m_blunt;
        }

        /// <summary>Null unless the creature has both the run hit and its body: not every creature runs.</summary>
        internal static CompanionTrample For(RiftCompanion pet, Character character, CompanionSpecies species)
        {
            MovementDamage movement = character.GetComponent<MovementDamage>();
            Aoe aoe = movement != null && movement.m_runDamageObject != null
                ? movement.m_runDamageObject.GetComponent<Aoe>()
                : null;
            Rigidbody body = character.GetComponent<Rigidbody>();
            return aoe != null && body != null ? new CompanionTrample(pet, character, species, aoe, body) : null;
        }

        internal void Update()
        {
            // A missing TrampleDamage counts as zero, and zero or negative turns trample off.
            float baseDamage = _species.TrampleDamage != null ? _species.TrampleDamage.Value : 0f;

            // Species without trample damage leave the run hit as it was.
            if (baseDamage <= 0f)
            {
                Restore();
                return;
            }

            // Set before the writes so Restore knows there is something to put back; until then
            // Restore does nothing.
            _changed = true;
            // A TrampleDamage of 20 with an AttackMultiplier of 1.5 gives 30 blunt.
            _aoe.m_damage.m_blunt = baseDamage * _pet.AttackMultiplier;
            _aoe.m_hitEnemy = true;
            _aoe.m_hitFriendly = false;

            // Only faster than halfway from walk to run does it hit characters at all.
            float hitSpeed = (_character.m_speed + _character.m_runSpeed) * 0.5f;
            // With a walk speed of 2 and a run speed of 8 the line is 5. This is the full
            // velocity, so rising or falling counts too.
            _aoe.m_hitCharacters = _body.linearVelocity.magnitude > hitSpeed;
        }

        internal void Restore()
        {
            // Undoes only what Update changed, and only once. Calling it again, or before any
            // Update, leaves the run hit alone.
            if (!_changed) return;
            _changed = false;
            _aoe.m_damage.m_blunt = _prefabBlunt;
            _aoe.m_hitCharacters = _prefabHitCharacters;
            _aoe.m_hitEnemy = _prefabHitEnemy;
            _aoe.m_hitFriendly = _prefabHitFriendly;
        }
    }

    /// <summary>
    /// Distance kept while following: vanilla stops with the pet's centre 3m from its owner —
    /// right against a wolf or a lox — and that gap has to grow with whatever the pet is.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
    internal static class FollowDistance
    {
        private const float VanillaStop = 3f;
        private const float VanillaRun = 10f;

        /// <summary>Clear of the owner's capsule by this much — footsteps, not contact.</summary>
        private const float Gap = 2.4f;

        /// <summary>Beyond this far past the stop line the pet comes on at a run.</summary>
        private const float RunPast = 7f;

        /// <summary>
        /// Returning false skips the vanilla Follow. Every path that returns true leaves following
        /// to vanilla.
        /// </summary>
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            if (go == null || __instance.m_character == null) return true;

            // For a reach of 1.2 the pet keeps 3.6m. Any reach up to 0.6 stays at the vanilla 3.
            float keep = Mathf.Max(VanillaStop, Reach(__instance.m_character) + Gap);
            if (keep <= VanillaStop) return true; // nothing to widen; vanilla exactly

            // Measured centre to centre in three dimensions, so a height difference counts toward
            // the gap.
            float distance = Vector3.Distance(go.transform.position, __instance.transform.position);
            if (distance < keep)
            {
                __instance.StopMoving();
            }
            else
            {
                // Runs only beyond the farther of 10m and keep plus 7: past 10.6m for a keep of
                // 3.6, past 12m for a keep of 5.
                __instance.MoveTo(dt, go.transform.position, 0f,
                    distance > Mathf.Max(VanillaRun, keep + RunPast));
            }

            return false;
        }

        /// <summary>
        /// The farthest the capsule sticks out horizontally — the radius, or half the length
        /// once the capsule is lying on its side.
        /// </summary>
        internal static float Reach(Character character)
        {
            CapsuleCollider capsule = character.GetCollider();
            // No collider gives a reach of 0, which leaves the keep at 3 and following to vanilla.
            if (capsule == null) return 0f;

            Vector3 scale = capsule.transform.lossyScale;
            // The radius spans both horizontal axes, so the larger of the two scales is used.
            float horizontal = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float reach = capsule.radius * horizontal;
            // Direction 1 is the Y axis, and an upright capsule reaches out only by its radius. 0
            // is X and 2 is Z, each scaled along its own axis.
            if (capsule.direction != 1)
            {
                float along = capsule.direction == 0 ? Mathf.Abs(scale.x) : Mathf.Abs(scale.z);
                // Height runs end to end, so half of it reaches from the centre to a tip: a 4m
                // capsule at scale 1 reaches 2m.
                reach = Mathf.Max(reach, capsule.height * 0.5f * along);
            }

            return reach;
        }
    }
}
