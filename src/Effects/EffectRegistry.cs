using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Effects
{
    /// <summary>
    /// Registers the rift's status effect with Jotunn and applies the rift's
    /// healing and poison to characters.
    /// </summary>
    internal static class EffectRegistry
    {
        /// <summary>
        /// Stays 0 until Register runs.
        /// </summary>
        internal static int RegrowthHash { get; private set; }

        private static SE_Regrowth _prototype;
        private static int _characterMask;

        internal static void Register()
        {
            var se = ScriptableObject.CreateInstance<SE_Regrowth>();
            se.name = SE_Regrowth.EffectName;
            se.m_name = "$riftmagic_se_regrowth";
            se.m_tooltip = "$riftmagic_se_regrowth_tooltip";

            // No category, so no other effect replaces it.
            se.m_category = string.Empty;
            se.m_healInterval = 1f;
            // Both config values are read only when Register runs; m_TTLPower keeps its default of
            // 0.5.
            se.m_baseTTL = RiftConfig.RegrowthBaseTTL.Value;
            se.m_TTLPerHeal = RiftConfig.RegrowthTTLPerHeal.Value;

            // Hash of the name, which is how ObjectDB looks effects up.
            RegrowthHash = SE_Regrowth.EffectName.GetStableHashCode();

            // Kept so BorrowIcon can set the icon on this same instance after registration.
            _prototype = se;

            var custom = new CustomStatusEffect(se, false);
            ItemManager.Instance.AddStatusEffect(custom);
        }

        /// <summary>
        /// Gives Regrowth the icon of the first vanilla effect found that has one.
        /// </summary>
        internal static void BorrowIcon()
        {
            // Returns when Register has not run or an icon is already set, so repeated calls
            // change nothing.
            if (_prototype == null || _prototype.m_icon != null)
            {
                return;
            }
            // Without ObjectDB there is nothing to borrow from, and a later call can still set the
            // icon.
            if (ObjectDB.instance == null)
            {
                return;
            }

            // Tried in this order, and the first one that has an icon wins.
            string[] borrow = { "Rested", "Poison", "Burning" };
            foreach (var name in borrow)
            {
                var donor = ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
                if (donor != null && donor.m_icon != null)
                {
                    _prototype.m_icon = donor.m_icon;
                    return;
                }
            }
        }

        /// <summary>
        /// Deals poison damage to the target, credited to the attacker when
        /// there is one.
        /// </summary>
        internal static void ApplyPoison(Character target, float amount, Character attacker)
        {
            if (target == null || amount <= 0f || target.IsDead())
            {
                return;
            }

            var hit = new HitData();
            hit.m_damage.m_poison = amount;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = Vector3.up;
            hit.m_hitType = HitData.HitType.PlayerHit;
            if (attacker != null)
            {
                hit.SetAttacker(attacker);
            }

            target.Damage(hit);
        }

        /// <summary>
        /// Applies SE_Regrowth, which heals over time. AddStatusEffect refreshes in place when
        /// the target already has one, and SE_Regrowth.SetLevel adds the amount to the healing
        /// left.
        /// </summary>
        internal static void ApplyRegrowth(Character target, float amount)
        {
            if (target == null || amount <= 0f || target.IsDead())
            {
                return;
            }
            var sem = target.GetSEMan();
            if (sem == null)
            {
                return;
            }

            // The amount goes in the skillLevel slot, which is where SE_Regrowth.SetLevel reads
            // it; SetLevel ignores the itemLevel of 0.
            sem.AddStatusEffect(RegrowthHash, true, 0, amount);
        }

        /// <summary>
        /// Heals players and tames inside the area and poisons every other
        /// character there.
        /// </summary>
        internal static void ApplyToArea(Vector3 center, float radius, float poison, float heal, Character caster)
        {
            // Trigger colliders are skipped. A character with several colliders inside the sphere
            // is handled once per collider.
            var hits = Physics.OverlapSphere(center, radius, CharacterMask(), QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                // Colliders can sit on child objects of the character.
                var target = hit.GetComponentInParent<Character>();
                if (target == null || target.IsDead())
                {
                    continue;
                }
                // A caster who is a player inside the radius is healed too.
                if (target.IsPlayer())
                {
                    ApplyRegrowth(target, heal);
                }
                else if (target.IsTamed())
                {
                    ApplyRegrowth(target, heal);
                }
                else
                {
                    // Everything else.
                    ApplyPoison(target, poison, caster);
                }
            }
        }

        internal static int CharacterMask()
        {
            // 0 marks the mask as not yet built, so a mask that comes out 0 is rebuilt on every
            // call.
            if (_characterMask == 0)
            {
                _characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
            }
            return _characterMask;
        }
    }

    /// <summary>
    /// Heals its character in equal ticks over its lifetime. More healing
    /// raises the healing left and restarts the timer.
    /// </summary>
    public class SE_Regrowth : StatusEffect
    {
        /// <summary>
        /// Also the object name set in Register; its stable hash is the lookup key.
        /// </summary>
        internal const string EffectName = "RM_Regrowth";

        public float m_healInterval = 1f;
        public float m_baseTTL = 2f;
        public float m_TTLPerHeal = 2f;
        public float m_TTLPower = 0.5f;
        public EffectList m_tickEffect = new EffectList();

        internal float HealLeft { get { return m_healLeft; } }

        private float m_timer;
        private float m_healLeft;
        private float m_healPerTick;

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            m_timer -= dt;
            // The timer starts at one interval, so the first heal lands one interval after
            // AddHealing.
            if (m_timer > 0f)
            {
                return;
            }
            // Reset before the null check, so a tick with no character heals nothing and takes
            // nothing from the healing left.
            m_timer = m_healInterval;
            if (m_character == null)
            {
                return;
            }

            m_healLeft -= m_healPerTick;
            m_character.Heal(m_healPerTick, true);

            var fx = m_tickEffect.Create(m_character.transform.position, m_character.transform.rotation);
            foreach (var go in fx)
            {
                var zsfx = go.GetComponent<ZSFX>();
                if (zsfx != null)
                {
                    zsfx.SetSoundEffectCreator(m_character.GetZDOID());
                }
            }
        }

        public void AddHealing(float healing)
        {
            // Healing is only ever raised. An equal amount still restarts the timers.
            if (healing < m_healLeft)
            {
                return;
            }
            m_healLeft = healing;
            // With base 2, per-heal 2, power 0.5 and 50 healing: 2 + sqrt(50 * 2) = 12 s.
            m_ttl = m_baseTTL + Mathf.Pow(m_healLeft * m_TTLPerHeal, m_TTLPower);

            // Counts whole intervals only, with at least one so the division never hits zero: 12 s
            // gives 12 ticks of 50 / 12 ≈ 4.17.
            int ticks = Mathf.Max(1, (int)(m_ttl / m_healInterval));
            m_healPerTick = m_healLeft / ticks;
            // Restarts both the tick timer and the effect's lifetime.
            m_timer = m_healInterval;
            ResetTime();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            // Zero or negative amounts leave the effect untouched.
            if (skillLevel <= 0f)
            {
                return;
            }
            // Adds to what is left: 30 left plus 20 gives 50, and the lifetime and per-tick amount
            // are worked out again.
            AddHealing(m_healLeft + skillLevel);
        }

        public override string GetIconText()
        {
            // Remaining time is rounded up, so 3.2 s shows "4s".
            return Mathf.CeilToInt(GetRemaningTime()).ToString() + "s";
        }
    }
}
