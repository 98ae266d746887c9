/*
 * Counts the bound companions that strike a wild creature and, when it dies, sends kill XP to each
 * companion's owner over a routed RPC; meals give XP by their food value. Participants maps each
 * victim's ZDOID to the last hit time of each companion, is filled by RecordHit, consumed by
 * OnVictimDeath and trimmed by PruneStale. BroadcastLevelUp sends a new level to every peer, where
 * OnLevelUp applies it, plays the effects and shows a message once Register has hooked the RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RiftMagic.Harvest;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    ///     Pack bonding. A companion grows stronger by being alongside a player: every kill it
    ///     takes part in, and every meal it eats. The level is the character's own level.
    /// </summary>
    internal static class CompanionBond
    {
        /// <summary>
        /// SendXp routes this to the companion's ZDO owner with the amount as its argument.
        /// </summary>
        internal const string XpRpc = "RM_PetXp";
        private const string LevelRpc = "RM_PetLevel";
        /// <summary>
        /// Only companions that struck within this many seconds of the death share the kill.
        /// </summary>
        private const float ParticipationWindow = 30f;
        private const float PruneInterval = 60f;
        private const float MessageRange = 40f;

        /// <summary>
        ///     Who hurt what, recently: per victim, each companion and when it last struck.
        /// </summary>
        private static readonly Dictionary<ZDOID, Dictionary<ZDOID, float>> Participants =
            new Dictionary<ZDOID, Dictionary<ZDOID, float>>();

        /// <summary>
        /// Starts at zero, so the first recorded hit prunes at once.
        /// </summary>
        private static float _nextPrune;

        /// <summary>
        ///     Normal first level, plus the configured number of stars.
        /// </summary>
        internal static int MaxLevel => 1 + Mathf.Max(0, Config.RiftConfig.BondMaxStars.Value);

        /// <summary>The XP needed at <paramref name="level" />; geometric from the second star on.</summary>
        internal static float Threshold(int level)
        {
            // Both settings are floored at 1. Level 1 needs the first value, level 2 the second,
            // and each later level multiplies by their ratio; with 100 and 200, level 3 needs 400
            // and level 4 needs 800.
            var first = Mathf.Max(1f, Config.RiftConfig.BondXpFirstStar.Value);
            if (level <= 1) return first;
            var second = Mathf.Max(1f, Config.RiftConfig.BondXpSecondStar.Value);
            return second * Mathf.Pow(second / first, level - 2);
        }

        internal static float MealXp(ItemDrop.ItemData.SharedData food)
        {
            // A food of 30 health, 20 stamina and 0 eitr gives a dish of 50, so the XP is the flat
            // meal value plus 50 times the per-value rate.
            var dish = food.m_food + food.m_foodStamina + food.m_foodEitr;
            return Config.RiftConfig.BondXpPerMeal.Value + dish * Config.RiftConfig.BondXpPerMealValue.Value;
        }

        // ------------------------------------------------------------------ kills

        internal static void RecordHit(Character victim, HitData hit)
        {
            if (victim == null || hit == null || hit.m_attacker.IsNone()) return;
            // Only hits on wild creatures are tracked.
            if (victim.IsPlayer() || victim.IsTamed()) return;
            if (ZDOMan.instance == null) return;

            var attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            // The attacker must carry the bound flag in its own ZDO, so hits by players and
            // unbound creatures are ignored.
            if (attacker == null || !attacker.GetBool(CompanionKeys.Bound, false)) return;

            var id = victim.GetZDOID();
            if (!Participants.TryGetValue(id, out var by))
                Participants[id] = by = new Dictionary<ZDOID, float>();
            by[hit.m_attacker] = Time.time;
            // Pruning piggybacks on hits and runs at most once per PruneInterval.
            PruneStale();
        }

        internal static void OnVictimDeath(Character victim)
        {
            // Only the victim's owner hands out XP, so each death is credited once.
            if (victim == null || victim.m_nview == null || !victim.m_nview.IsValid() || !victim.m_nview.IsOwner())
                return;
            var id = victim.GetZDOID();
            if (!Participants.TryGetValue(id, out var by)) return;
            // The entry is removed before the player and tamed check, so a victim that became
            // tamed still leaves no record behind.
            Participants.Remove(id);
            if (victim.IsPlayer() || victim.IsTamed()) return;

            // With 5 per kill and 0.1 per point of health, a 200-health victim gives 25 XP to each
            // recent participant.
            var award = Config.RiftConfig.BondXpPerKill.Value
                        + victim.GetMaxHealth() * Config.RiftConfig.BondXpPerKillHealth.Value;
            foreach (var kv in by)
                if (Time.time - kv.Value <= ParticipationWindow)
                    SendXp(kv.Key, award);
        }

        /// <summary>To the companion's owner.</summary>
        internal static void SendXp(ZDOID companion, float amount)
        {
            // Amounts of zero or less are dropped, as are companions whose ZDO is not known
            // locally.
            if (amount <= 0f || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            var zdo = ZDOMan.instance.GetZDO(companion);
            if (zdo == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), companion, XpRpc, amount);
        }

        private static void PruneStale()
        {
            // Drops hits older than the participation window, then any victim left with no hits.
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + PruneInterval;
            var cutoff = Time.time - ParticipationWindow;
            foreach (var victim in Participants.Keys.ToList())
            {
                var by = Participants[victim];
                foreach (var id in by.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                    by.Remove(id);
                if (by.Count == 0) Participants.Remove(victim);
            }
        }

        // ------------------------------------------------------------------ levelling

        internal static void Register()
        {
            // Starts every session with an empty record of hits.
            Participants.Clear();
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // A second registration throws ArgumentException, which is swallowed so Register
                // can be called again.
                ZRoutedRpc.instance.Register<ZDOID, int>(LevelRpc, OnLevelUp);
            }
            catch (ArgumentException)
            {
                // Already registered.
            }
        }

        /// <summary>
        ///     To everybody, so each peer applies the level and shows the message and effects.
        /// </summary>
        internal static void BroadcastLevelUp(ZDOID companion, int level)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LevelRpc, companion, level);
        }

        /// <summary>
        ///     Apply locally, play the level-up effects on the companion, and show a line to its
        ///     bonded player or anyone nearby.
        /// </summary>
        private static void OnLevelUp(long sender, ZDOID companion, int level)
        {
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(companion) : null;
            var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(companion) : null;
            var character = instance != null ? instance.GetComponent<Character>() : null;
            // The level is set directly and m_onLevelSet is raised, and both are skipped when the
            // character already has that level.
            if (character != null && character.GetLevel() != level)
            {
                character.m_level = level;
                character.m_onLevelSet?.Invoke(level);
            }

            if (instance != null)
            {
                var position = character != null ? character.GetCenterPoint() : instance.transform.position;
                RiftEffects.PlayLocal("vfx_skilllevelup", position);
                RiftEffects.PlayLocal("sfx_levelup", position);
            }

            var me = Player.m_localPlayer;
            if (me == null || MessageHud.instance == null) return;
            // The bond is matched by player name, so the bonded player sees the message even when
            // far away.
            var mine = (zdo?.GetString(CompanionKeys.BondedTo, "") ?? "") == me.GetPlayerName();
            var nearby = instance != null && Vector3.Distance(me.transform.position, instance.transform.position) < MessageRange;
            if (!mine && !nearby) return;

            // Falls back to the localized creature name when the companion has no tamed name.
            var name = zdo?.GetString(ZDOVars.s_tamedName, "");
            if (string.IsNullOrEmpty(name) && character != null) name = Localization.instance.Localize(character.m_name);
            var loc = Localization.instance;
            LingeringMessage.Show(loc.Localize("$riftmagic_pet_bond_grows") + "\n" + name + " " + loc.Localize("$riftmagic_pet_loves_you"), 6f);
        }
    }
}
