/*
 * Gives a companion a fire breath, scaled to its size. On the owning peer, Update checks the AI's
 * target a few times a second, and Emit fires when the target is close and in front; Breathe
 * reaches Emit on request with a boost. Emit spawns the cached flame Aoe prefab at the mouth,
 * sizes it, writes the mark and scale to its ZDO, turns on the flames and sets up fire damage. On
 * other peers, the Aoe Awake postfix reads that mark and scale and applies the same size and
 * flames.
 */
using Jotunn;
using Jotunn.Extensions;
using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Fire breath for companions whose species gives them one. Spawns the fenring's flame
    /// Aoe at the companion's mouth with its flame particles switched on.
    ///
    /// Every effect is scaled to the companion: its particles, the Aoe and the damage.
    /// The scale rides a ZDO flag so remote peers can match it.
    /// </summary>
    internal sealed class CompanionBreath
    {
        private const string FlamesPrefab = "Fenring_attack_flames_aoe";
        private const string FlamesChild = "vfx_fenring_flames";
        /// <summary>
        /// The breath scale is the companion's lossy x scale over this size, so a companion at
        /// scale 4.5 breathes at 1.5.
        /// </summary>
        private const float ReferenceSize = 3f;

        /// <summary>
        /// Only Aoes that Emit has marked are resized by the Awake postfix; every other Aoe is left
        /// as spawned.
        /// </summary>
        private static readonly int BreathMark = "RM_breath".GetStableHashCode();   // bool: custom scale to apply
        private static readonly int BreathScale = "RM_breath_scale".GetStableHashCode();

        /// <summary>Applies the recorded scale to a breath Aoe on every peer and switches its flames on.</summary>
        [HarmonyPatch(typeof(Aoe), "Awake")]
        private static class AoeAwake
        {
            private static void Postfix(Aoe __instance)
            {
                var nview = __instance.m_nview;
                // Aoes without a valid view or without the mark leave the postfix unchanged.
                if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool(BreathMark))
                {
                    return;
                }
                // A missing scale entry falls back to 1, which keeps the prefab's own size.
                var scale = nview.GetZDO().GetFloat(BreathScale, 1f);
                __instance.transform.localScale = Vector3.one * scale;
                ShowFlames(__instance.gameObject, scale);
            }
        }

        private static GameObject _flames;
        private static bool _flamesSearched;
        /// <summary>
        /// While ZNetScene is not up, this returns null without setting the searched flag, so a
        /// later call tries again. Once a lookup has run, its result is kept, even a null, and the
        /// warning is logged once.
        /// </summary>
        private static GameObject Flames
        {
            get
            {
                if (_flamesSearched || ZNetScene.instance == null)
                {
                    return _flames;
                }
                _flamesSearched = true;
                _flames = ZNetScene.instance.GetPrefab(FlamesPrefab);
                if (_flames == null)
                {
                    Jotunn.Logger.LogWarning($"Could not find '{FlamesPrefab}'; rift companions cannot breathe fire.");
                }
                return _flames;
            }
        }

        private readonly RiftCompanion _pet;
        private readonly Character _character;
        private readonly ZNetView _nview;
        private readonly MonsterAI _ai;
        private readonly Tameable _tameable;
        private readonly CompanionSpecies _species;

        private Transform _head;
        private bool _headSearched;
        private float _cooldown;
        private float _think;

        private const float ThinkInterval = 0.25f;
        private const float BaseRange = 6f;
        private const float MaxAimAngle = 60f;

        internal CompanionBreath(RiftCompanion pet, Character character, ZNetView nview,
            MonsterAI ai, Tameable tameable, CompanionSpecies species)
        {
            _pet = pet;
            _character = character;
            _nview = nview;
            _ai = ai;
            _tameable = tameable;
            _species = species;
        }

        /// <summary>
        /// Reading Flames here triggers the one-time prefab lookup.
        /// </summary>
        internal bool Enabled => _species.BreathDamage != null && _species.BreathDamage.Value > 0f
                                 && Flames != null && _pet.Stars >= _species.BreathMinStars;

        internal void Update(float dt)
        {
            // The cooldown counts down before the ownership check, so it keeps running whatever
            // the view's state.
            if (_cooldown > 0f)
            {
                _cooldown -= dt;
            }
            if (!_nview.IsValid() || !_nview.IsOwner() || _cooldown > 0f || !Enabled)
            {
                return;
            }
            // The remaining checks run only every ThinkInterval seconds, and only once the
            // cooldown has run out on the owner.
            _think -= dt;
            if (_think > 0f)
            {
                return;
            }
            _think = ThinkInterval;
            if (_tameable.HaveRider() || _ai == null || _character.IsDead())
            {
                return;
            }
            var target = _ai.GetTargetCreature();
            if (target == null || target.IsDead())
            {
                return;
            }
            var mouth = Mouth();
            var dir = target.GetCenterPoint() - mouth;
            // Range grows with size and is measured from the mouth to the target's centre: at
            // Scale 1.5 it is 6 × 1.5 = 9.
            if (dir.magnitude > BaseRange * Scale())
            {
                return;
            }
            var flat = new Vector3(dir.x, 0f, dir.z);
            // The angle check uses only the horizontal part of the direction. It is skipped when
            // the target is almost straight above or below, because the flat vector is then too
            // short to give a useful angle.
            if (flat.sqrMagnitude > 0.01f && Vector3.Angle(_character.transform.forward, flat) > MaxAimAngle)
            {
                return;
            }
            Emit(dir.normalized);
        }

        /// <summary>Breathes on request in the given direction, with damage and size boosted by the caller.</summary>
        internal bool Breathe(Vector3 direction, float boost)
        {
            if (!_nview.IsOwner() || _cooldown > 0f || !Enabled || _character.IsDead())
            {
                return false;
            }
            // A near-zero direction falls back to the companion's facing, so normalizing cannot
            // produce a zero vector.
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = _character.transform.forward;
            }
            Emit(direction.normalized, boost);
            return true;
        }

        private void Emit(Vector3 direction, float boost = 1f)
        {
            // The cooldown is never shorter than half a second, even when configured lower.
            _cooldown = Mathf.Max(0.5f, _species.BreathCooldown.Value);
            var mouth = Mouth();
            var fx = Object.Instantiate(Flames, mouth, Quaternion.LookRotation(direction));
            // Scale 1.5 with boost 2 gives 3. Boost is floored at 0.1, and a boosted scale can go
            // past Scale()'s 3 cap.
            var scale = Scale() * Mathf.Max(0.1f, boost);
            // Hierarchy scaling lets the particles follow the enlarged transform. Sizes within
            // 0.01 of 1 leave the prefab as it is.
            if (Mathf.Abs(scale - 1f) > 0.01f)
            {
                fx.transform.localScale = Vector3.one * scale;
                foreach (var particles in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            // Writing the mark and scale lets other peers' Awake postfix rebuild the same size.
            var nview = fx.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.GetZDO().Set(BreathMark, true);
                nview.GetZDO().Set(BreathScale, scale);
            }
            ShowFlames(fx, scale);
            var aoe = fx.GetComponent<Aoe>();
            if (aoe == null)
            {
                return;
            }
            aoe.m_attachToCaster = true;
            var hit = new HitData();
            // For example, 10 base damage × 1.2 attack multiplier × boost 2 gives 24 fire damage.
            hit.m_damage.m_fire = _species.BreathDamage.Value * _pet.AttackMultiplier * Mathf.Max(0.1f, boost);
            // The flames do not push whoever stands in them.
            hit.m_pushForce = 0f;
            hit.m_blockable = true;
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.None;
            aoe.Setup(_character, direction, -1f, hit, null, null);
            // Turns the companion horizontally toward the breath.
            _character.SetLookDir(new Vector3(direction.x, 0f, direction.z), 0f);
        }

        private Vector3 Mouth()
        {
            // The head search runs once, and a null result is kept, so the fallback point is used
            // from then on.
            if (!_headSearched)
            {
                _headSearched = true;
                _head = CompanionRig.FindHead(_character.transform);
            }
            var t = _character.transform;
            // Without a head, the mouth sits 0.8 × height scale above the origin. At scale 3 that
            // is 2.4 up, and then 0.36 forward.
            var mouth = _head != null ? _head.position : t.position + t.up * (0.8f * t.lossyScale.y);
            return mouth + t.forward * (0.12f * t.lossyScale.x);
        }

        private float Scale()
        {
            // Lossy scale 0.9 gives 0.3, which is clamped up to 0.5.
            return Mathf.Clamp(_character.transform.lossyScale.x / ReferenceSize, 0.5f, 3f);
        }

        private static void ShowFlames(GameObject aoeRoot, float scale)
        {
            var child = aoeRoot.transform.Find(FlamesChild);
            // An already active flames child is left alone, so calling this a second time on the
            // same object does nothing.
            if (child == null || child.gameObject.activeSelf)
            {
                return;
            }
            // The flames child is shown as a local effect only: its timed destruction
            // and network views are removed before it is switched on.
            foreach (var td in child.GetComponentsInChildren<TimedDestruction>(true))
            {
                Object.DestroyImmediate(td);
            }
            foreach (var nview in child.GetComponentsInChildren<ZNetView>(true))
            {
                Object.DestroyImmediate(nview);
            }
            if (Mathf.Abs(scale - 1f) > 0.01f)
            {
                foreach (var particles in child.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            child.gameObject.AddComponent<BreathFlames>();
            child.gameObject.SetActive(true);
        }
    }
}
