using System.Linq;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Companion
{
    // A ridden companion: its saddle (Sadle) decides whether someone is steering it. While
    // ridden, this sets the species' ride speeds (with the saddle's bonus and the pet's
    // stars), the swim speed and stamina drain of a sea mount, the mount's jump and air
    // jumps, and the Feathered Cape's feather fall on mount and rider where the species
    // has it. When the ride ends, everything is put back.
    internal sealed class CompanionRiding
    {
        internal const string JumpRpc = "RM_PetJump";
        private const string FeatherCape = "CapeFeather";

        private readonly Character _character;
        private readonly ZNetView _nview;
        private readonly CompanionSpecies _species;
        private readonly Sadle _saddle;
        private readonly RiftCompanion _pet;
        private readonly float _baseRunSpeed;
        private readonly float _baseSprintSpeed;
        private readonly bool _seaMount;
        private readonly float _baseSwimSpeed;
        private readonly float _baseSwimDrain;
        private readonly MountHeadLift _headLift;

        private bool _ridden;
        private int _airJumpsUsed;
        private bool _mountFeather;

        internal CompanionRiding(Character character, ZNetView nview, CompanionSpecies species, Sadle saddle)
        {
            _character = character;
            _nview = nview;
            _species = species;
            _saddle = saddle;
            _pet = character != null ? character.GetComponent<RiftCompanion>() : null;
            // The base speeds are the values at construction, and RestoreSpeeds always returns to
            // them.
            _baseRunSpeed = character.m_speed;
            _baseSprintSpeed = character.m_runSpeed;

            // A creature whose AI avoids land is a sea mount: it is steered by its swim speed.
            MonsterAI ai = character.GetComponent<MonsterAI>();
            _seaMount = ai != null && ai.m_avoidLand;
            _baseSwimSpeed = character.m_swimSpeed;
            _baseSwimDrain = saddle != null ? saddle.m_swimStaminaDrain : 0f;

            _headLift = MountHeadLift.Attach(character, species, saddle);
        }

        internal CompanionSpecies Species => _species;
        internal bool SeaMount => _seaMount;

        // Speeds follow whether somebody is steering, on every peer; air jumps and the
        // feather fall are only the owner's to apply.
        internal void Update()
        {
            bool riding = _saddle != null && _saddle.isActiveAndEnabled && _saddle.HaveValidUser();

            if (riding)
            {
                // Stars add to the saddle's riding bonus.
                float bonus = _pet != null ? _pet.SaddleRidingBonus * (1f + _pet.Stars * Mathf.Max(0f, RiftConfig.PetStarRidingSpeed.Value)) : 1f;

                float runSpeed = _species.RideRunSpeed.Value;
                float sprintSpeed = _species.RideSprintSpeed.Value;

                // A setting of 0 or less keeps the creature's own speed. A positive value is at
                // least 0.5, so 0.2 rides as 0.5 × bonus.
                _character.m_speed = (runSpeed > 0f ? Mathf.Max(0.5f, runSpeed) : _baseRunSpeed) * bonus;
                _character.m_runSpeed = (sprintSpeed > 0f ? Mathf.Max(0.5f, sprintSpeed) : _baseSprintSpeed) * bonus;

                if (_seaMount)
                {
                    // A sea mount swims at the ride speed, running or not, and only drains
                    // the saddle's stamina while running.
                    bool running = _character.m_run;
                    // Set every frame so that switching between running and walking takes effect
                    // at once.
                    _character.m_swimSpeed = running ? _character.m_runSpeed : _character.m_speed;
                    _saddle.m_swimStaminaDrain = running ? _saddle.m_runStaminaDrain : 0f;
                }
            }
            else if (_ridden)
                RestoreSpeeds();

            _ridden = riding;

            // Speeds are set on every peer above; from here on, only the owner acts.
            if (!_nview.IsValid() || !_nview.IsOwner()) return;

            if (_character.IsOnGround() || _character.IsSwimming())
                _airJumpsUsed = 0;

            SetMountFeatherFall(riding && _species.RideFeatherFall.Value);
        }

        // The companion is no longer a mount: put the speeds, the head and the feather
        // fall back.
        internal void Release()
        {
            RestoreSpeeds();
            _ridden = false;

            if (_headLift != null) _headLift.Detach();

            if (_nview.IsValid() && _nview.IsOwner()) SetMountFeatherFall(false);
        }

        private void RestoreSpeeds()
        {
            _character.m_speed = _baseRunSpeed;
            _character.m_runSpeed = _baseSprintSpeed;

            if (_seaMount)
            {
                _character.m_swimSpeed = _baseSwimSpeed;
                if (_saddle != null) _saddle.m_swimStaminaDrain = _baseSwimDrain;
            }
        }

        // The rider's jump, sent to the mount's owner with the rider's jump force.
        internal void RequestJump(Player rider)
        {
            // A jump height of 0 or less disables mount jumps, and no RPC is sent.
            if (_species.RideJumpHeight.Value <= 0f || !_nview.IsValid()) return;

            _nview.InvokeRPC(JumpRpc, rider.m_jumpForce);
        }

        internal void RPC_Jump(long sender, float riderJumpForce)
        {
            // Only the owner moves the body, and a jump that arrives after the ride ended is
            // ignored.
            if (!_nview.IsOwner() || !_ridden) return;
            if (_character.IsDead() || _character.IsSwimming() || _character.IsStaggering()) return;

            bool onGround = _character.IsOnGround();
            // A ground jump resets the counter. In the air, at most RideAirJumps extra jumps are
            // allowed until landing or swimming.
            if (onGround)
                _airJumpsUsed = 0;
            else if (_airJumpsUsed >= _species.RideAirJumps.Value)
                return;

            float height = _species.RideJumpHeight.Value * (_pet != null ? _pet.SaddleRidingBonus : 1f);
            // Force grows with the square root of the height. Height 4 with a bonus of 1 gives
            // twice the rider's jump force.
            float force = riderJumpForce * Mathf.Sqrt(Mathf.Max(0f, height));

            float cost = Mathf.Max(0f, onGround ? _species.RideJumpStamina.Value : _species.RideAirJumpStamina.Value);
            float stamina = _saddle.GetStamina();
            // Short on stamina, a ground jump still happens, weakened by the tired factor and
            // using what stamina is left; an air jump is refused.
            if (stamina < cost)
            {
                if (!onGround) return;
                force *= _character.m_jumpForceTiredFactor;
                cost = stamina;
            }

            _saddle.SetStamina(Mathf.Max(0f, stamina - cost));
            _saddle.m_staminaRegenTimer = 1f;

            Vector3 velocity = _character.m_body.linearVelocity;
            // A ground jump adds to any upward velocity and ignores downward velocity. An air jump
            // replaces the vertical velocity, so a fall is cancelled.
            velocity.y = onGround ? Mathf.Max(velocity.y, 0f) + force : force;
            _character.ForceJump(velocity, false);
            if (!onGround) _airJumpsUsed++;
        }

        private void SetMountFeatherFall(bool on)
        {
            // Acts only on a change, so the effect is not added again every frame.
            if (on == _mountFeather) return;

            StatusEffect effect = FeatherFall;
            // Without the cape's effect nothing changes, and _mountFeather stays as it was.
            if (effect == null) return;

            SEMan sem = _character.GetSEMan();
            if (on) sem.AddStatusEffect(effect, true, 0, 0f, -1);
            else sem.RemoveStatusEffect(effect.NameHash(), true);
            _mountFeather = on;
        }

        private static StatusEffect _featherFall;
        private static bool _featherSearched;

        // The Feathered Cape's feather fall: the cape's equip status effect.
        private static StatusEffect FeatherFall
        {
            get
            {
                // Searched only once, but not before ObjectDB exists; until then, null is returned
                // and the search is tried again later.
                if (_featherSearched || ObjectDB.instance == null) return _featherFall;
                _featherSearched = true;

                GameObject cape = ObjectDB.instance.GetItemPrefab(FeatherCape);
                ItemDrop item = cape != null ? cape.GetComponent<ItemDrop>() : null;
                _featherFall = item != null ? item.m_itemData.m_shared.m_equipStatusEffect : null;
                if (_featherFall == null) Jotunn.Logger.LogWarning("Could not find the Feather Cape's effect; RideFeatherFall will do nothing.");
                return _featherFall;
            }
        }

        // The companion the player is riding, or null; looked up again only when the
        // saddle changes.
        private static Sadle _lastSaddle;
        private static CompanionRiding _lastRiding;

        internal static CompanionRiding Controlled(Player player)
        {
            Sadle saddle = player != null ? player.m_doodadController as Sadle : null;
            if (saddle == null) return null;

            // The cached ride is tied to the saddle object; a different saddle triggers a new
            // lookup.
            if (saddle != _lastSaddle)
            {
                _lastSaddle = saddle;
                RiftCompanion pet = saddle.GetComponentInParent<RiftCompanion>();
                _lastRiding = pet != null ? pet.Riding : null;
            }
            return _lastRiding;
        }

        private static Player _featherRider;

        // The feather fall on the local rider while the ride has it. After the ride it is
        // taken off on the next landing, unless the rider wears the cape themselves.
        internal static void RiderTick()
        {
            Player local = Player.m_localPlayer;
            // A different local player means a different SEMan, so the added effect is forgotten.
            if (local != _featherRider) _featherRider = null;
            if (local == null) return;

            StatusEffect effect = FeatherFall;
            if (effect == null) return;

            CompanionRiding ride = Controlled(local);
            bool want = ride != null && ride._species.RideFeatherFall.Value;
            SEMan sem = local.GetSEMan();

            if (want && _featherRider == null)
            {
                // A rider who already has the effect, for instance from the cape, is not marked,
                // so the effect is never removed from them here.
                if (sem.HaveStatusEffect(effect.NameHash())) return;
                sem.AddStatusEffect(effect, true, 0, 0f, -1);
                _featherRider = local;
            }
            else if (!want && _featherRider != null)
            {
                // Removal waits for landing, swimming or death so the rider does not lose feather
                // fall in mid-air.
                if (local.IsOnGround() || local.IsSwimming() || local.IsDead())
                {
                    if (!WearsFeatherCape(local, effect))
                        sem.RemoveStatusEffect(effect.NameHash(), true);
                    _featherRider = null;
                }
            }
        }

        private static bool WearsFeatherCape(Player player, StatusEffect effect)
        {
            ItemDrop.ItemData shoulder = player.m_shoulderItem;
            return shoulder != null && shoulder.m_shared.m_equipStatusEffect != null &&
                   shoulder.m_shared.m_equipStatusEffect.NameHash() == effect.NameHash();
        }

        // While riding a sea mount, the camera may zoom out as far as it does on a boat;
        // the usual limit is given back after the camera update.
        [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class SeaMountZoom
        {
            private static void Prefix(GameCamera __instance, out float __state)
            {
                // -1 tells the Postfix that nothing was changed.
                __state = -1f;
                CompanionRiding ride = Controlled(Player.m_localPlayer);
                if (ride == null || !ride._seaMount) return;

                __state = __instance.m_maxDistance;
                // Only ever raises the limit; a normal limit above the boat's is kept.
                __instance.m_maxDistance = Mathf.Max(__instance.m_maxDistance, __instance.m_maxDistanceBoat);
            }

            private static void Postfix(GameCamera __instance, float __state)
            {
                if (__state >= 0f) __instance.m_maxDistance = __state;
            }
        }
    }
}
