using HarmonyLib;
using UnityEngine;
using RiftMagic.Config;
using RiftMagic.Items;

namespace RiftMagic.Spells
{
    /// <summary>
    /// Skill and staff quality applied to the rift staff: blink range, cast speed,
    /// Eitr cost and rift channel time, all read at the moment of the cast.
    /// </summary>
    internal static class RiftMastery
    {
        // Cast-speed boost opened by a rift staff attack and kept up by Tick().
        private static bool _boosting;
        /// <summary>
        /// Time.time when the current boost began.
        /// </summary>
        private static float _started;
        private static float _speed = 1f;
        /// <summary>
        /// For the first 0.15 s the attack-state checks are skipped, so the boost survives frames
        /// before the attack reports as running.
        /// </summary>
        private const float EnterGrace = 0.15f;

        /// <summary>Skill factor in 0..1; 0 without a player.</summary>
        private static float Skill(Player player)
        {
            if (player == null) return 0f;
            return Mathf.Clamp01(player.GetSkillFactor(RiftSkills.Skill));
        }

        /// <summary>
        /// Quality 1 gives 0 upgrades; quality 3 gives 2.
        /// </summary>
        private static int Upgrades(int quality) =>
            Mathf.Max(0, quality - 1);

        /// <summary>Blink reach with the caster's skill and the tool's quality applied.</summary>
        internal static float BlinkRange(Player player, int quality) =>
            Mathf.Max(1f, RiftConfig.BlinkRange.Value)
            * (1f + Mathf.Max(0f, RiftConfig.MasteryRangePerSkill.Value) * Skill(player))
            * (1f + Mathf.Max(0f, RiftConfig.MasteryRangePerUpgrade.Value) * Upgrades(quality));

        /// <summary>Animation speed of a blink cast with the caster's skill and the tool's quality applied.</summary>
        internal static float BlinkCastSpeed(Player player, int quality) =>
            Mathf.Max(0.1f, RiftConfig.MasteryCastSpeed.Value)
            * (1f + Mathf.Max(0f, RiftConfig.MasteryCastSpeedPerSkill.Value) * Skill(player))
            * (1f + Mathf.Max(0f, RiftConfig.MasteryCastSpeedPerUpgrade.Value) * Upgrades(quality));

        /// <summary>Multiplier on the blink and rift-placement Eitr for this caster.</summary>
        internal static float EitrFactor(Player player) =>
            1f - Mathf.Clamp01(RiftConfig.MasteryEitrSaving.Value) * Skill(player);

        /// <summary>Multiplier on the rift channel time. The saving is capped at 90%.</summary>
        internal static float ChannelFactor(Player player) =>
            1f - Mathf.Clamp(RiftConfig.MasteryChannelSaving.Value, 0f, 0.9f) * Skill(player);

        /// <summary>Keeps the boosted animation speed while the boosted attack lasts.</summary>
        internal static void Tick()
        {
            if (!_boosting) return;

            Player player = Player.m_localPlayer;
            if (player == null) { _boosting = false; return; }

            // Past the grace period the boost ends with the primary attack it was started for.
            if (Time.time - _started > EnterGrace)
            {
                if (!player.InAttack()
                    || player.m_currentAttack == null
                    || player.m_currentAttackIsSecondary)
                {
                    _boosting = false;
                    return;
                }
            }

            Animator animator = player.m_animator;
            if (animator == null) return;

            // Restamp only while the clock runs and has drifted from the boosted speed.
            if (animator.speed > 0.01f && Mathf.Abs(animator.speed - _speed) > 0.001f)
                player.m_zanim.SetSpeed(_speed);
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class HumanoidStartAttack
        {
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                // Only successful primary attacks start a boost.
                if (!__result || secondaryAttack) return;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) return;

                ItemDrop.ItemData tool = player.GetCurrentWeapon();
                if (!StaffFactory.IsRiftStaff(tool)) return;

                _speed = BlinkCastSpeed(player, tool.m_quality);
                _started = Time.time;
                _boosting = true;
                // Applied at once, not on the next Tick.
                player.m_zanim.SetSpeed(_speed);
            }
        }

        /// <summary>Scales the rift staff's Eitr cost by the caster's mastery.</summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class AttackGetAttackEitr
        {
            private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                if (!StaffFactory.IsRiftStaff(weapon)) return;

                // Replaces the result with the item's own attack Eitr times the factor. A
                // non-positive charge gives 0.
                float charge = weapon.m_shared.m_attack.m_attackEitr;
                if (charge <= 0f) { __result = 0f; return; }
                // A non-player character has skill 0, so the factor is 1.
                __result = charge * RiftMastery.EitrFactor(character as Player);
            }
        }

        /// <summary>Appends the caster's mastery figures to the rift staff's tooltip.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class ItemTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                if (!StaffFactory.IsRiftStaff(item)) return;

                Player player = Player.m_localPlayer;
                // The tooltip shows the local player's mastery; with no player the skill counts as
                // 0.
                float factor = RiftMastery.EitrFactor(player);
                // Invariant culture keeps "." as the decimal separator in every locale.
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                string masteryText = "\n\n$riftmagic_mastery_blink: <color=orange>"
                    + RiftMastery.BlinkRange(player, qualityLevel).ToString("0.#", culture) + " m</color>, $riftmagic_mastery_cast <color=orange>"
                    + RiftMastery.BlinkCastSpeed(player, qualityLevel).ToString("0.##", culture) + "x</color>\n$riftmagic_mastery_eitr: $riftmagic_mastery_blinkcost <color=#8fd3ff>"
                    + (RiftConfig.BlinkEitrCost.Value * factor).ToString("0.#", culture) + "</color>, $riftmagic_mastery_riftcost <color=#8fd3ff>"
                    + (RiftConfig.RiftEitrCost.Value * factor).ToString("0", culture) + "</color>\n$riftmagic_mastery_channel <color=orange>"
                    + (RiftConfig.RiftChannelSeconds.Value * RiftMastery.ChannelFactor(player)).ToString("0.#", culture) + " s</color>";

                // Localize expands the $ tokens; without Localization the raw tokens are appended.
                __result += Localization.instance != null ? Localization.instance.Localize(masteryText) : masteryText;
            }
        }

    }

    /// <summary>
    /// The skill the mastery reads: a custom Jotunn skill, or Elemental Magic when the
    /// custom skill is turned off in the config.
    /// </summary>
    internal static class RiftSkills
    {
        /// <summary>
        /// The identifier passed to Jotunn's AddSkill; keep it stable so the same skill is
        /// registered.
        /// </summary>
        internal const string Identifier = "beldelin.riftmagic.RiftMagic";
        internal static void Register()
        {
            // Skill is assigned only here, so a config change takes effect only when Register runs
            // again.
            if (!RiftConfig.UseCustomSkill.Value)
            {
                Skill = Skills.SkillType.ElementalMagic;    // disabled: fall back to Elemental Magic
                return;
            }

            Skill = Jotunn.Managers.SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
            {
                Identifier = Identifier,
                Name = "$riftmagic_skill_name",
                Description = "$riftmagic_skill_desc",
                IncreaseStep = 1f,
            });
        }

        /// <summary>
        /// Elemental Magic until Register runs.
        /// </summary>
        internal static Skills.SkillType Skill { get; private set; } = Skills.SkillType.ElementalMagic;
    }
}
