/*
 * Tracks a pet's eaten foods as a short list of slots and turns them into stat bonuses. Eat adds,
 * refreshes or replaces a slot. Health, Stamina and Eitr sum each slot's stat weighted by
 * Strength, which falls as that slot's remaining time runs down, and PruneExpired drops slots that
 * reach zero. Load rebuilds the list from a semicolon-separated string on a ZDO and Save writes it
 * back, so changes to Slots persist only after Save. Every time-based call takes a tick value, and
 * Now supplies it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Companion
{
    // The pet's feed bag: up to three foods at once, each draining on its own clock, their bonuses
    // stacking. Each slot keeps its expiry timestamp and burn seconds, measured against ZNet time when
    // there is one, and is stored on the pet's ZDO as a packed string.
    internal class CompanionFood
    {
        /// <summary>
        /// Eat only adds a new slot while Slots.Count is below this cap; once it is reached, a new
        /// food must displace an existing slot.
        /// </summary>
        internal const int MaxSlots = 3;

        /// <summary>
        /// Prefab identifies the food for matching and saving. Shared holds its stats, which are
        /// never written out and are looked up again on Load.
        /// </summary>
        internal class Slot
        {
            internal string Prefab;
            /// <summary>
            /// Absolute expiry in the same tick units that Now returns.
            /// </summary>
            internal long ExpiresTicks;
            internal float BurnSeconds;
            internal ItemDrop.ItemData.SharedData Shared;
        }

        internal enum EatResult
        {
            Ate,
            Refreshed,
            NotYet,
            Full,
        }

        internal readonly List<Slot> Slots = new List<Slot>();

        /// <summary>
        /// Uses world time from ZNet when it exists and real UTC ticks otherwise.
        /// </summary>
        internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;

        internal static bool IsFood(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }

            var sh = item.m_shared;
            // Any positive health, stamina or eitr value counts as food; an item that only has
            // regen does not.
            return sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
        }

        /// <summary>
        /// Seconds left, clamped at zero. For example, an expiry 30 seconds ahead gives 30 and a
        /// past expiry gives 0. The division is done in double so large tick counts keep their
        /// precision.
        /// </summary>
        internal static float Remaining(Slot slot, long now) => Mathf.Max(0f, (float)((slot.ExpiresTicks - now) / (double)TimeSpan.TicksPerSecond));

        internal static float Strength(Slot slot, long now)
        {
            // The fraction left is raised to the power 0.3, so strength stays high for most of the
            // burn and drops sharply near the end. Half left gives about 0.81 and a tenth left
            // gives about 0.50. A zero or negative BurnSeconds yields 0 instead of dividing by
            // zero.
            return slot.BurnSeconds <= 0f ? 0f : Mathf.Pow(Mathf.Clamp01(Remaining(slot, now) / slot.BurnSeconds), 0.3f);
        }

        // A food may be eaten again once less than half of its burn time remains.
        private static bool CanEatAgain(Slot slot, long now) => Remaining(slot, now) < slot.BurnSeconds / 2f;

        /// <summary>
        /// Only health is multiplied by the config scale, and the scale is clamped so a negative
        /// setting gives zero.
        /// </summary>
        internal float Health(long now) =>
            Slots.Sum(s => s.Shared.m_food * Strength(s, now)) * Mathf.Max(0f, RiftConfig.PetFoodHealthScale.Value);

        internal float Stamina(long now) => Slots.Sum(s => s.Shared.m_foodStamina * Strength(s, now));

        internal float Eitr(long now) => Slots.Sum(s => s.Shared.m_foodEitr * Strength(s, now));

        // Regen is the full sum of the bag, not scaled by how much of each food is left.
        internal float Regen() => Slots.Sum(s => s.Shared.m_foodRegen);

        /// <summary>
        /// Returns true when at least one slot was removed, so the caller can tell that the bonuses
        /// changed.
        /// </summary>
        internal bool PruneExpired(long now) => Slots.RemoveAll(s => Remaining(s, now) <= 0f) > 0;

        internal EatResult Eat(string prefab, ItemDrop.ItemData.SharedData shared, long now)
        {
            // The burn time follows the world's food rate, as the player's own food does.
            var burn = shared.m_foodBurnTime / Mathf.Max(0.01f, Game.m_foodRate);
            // For example, a burn time of 1200 s at food rate 1 expires 1200 s from now, and at
            // rate 2 it expires after 600 s. The rate is clamped at 0.01 so a zero rate cannot
            // divide by zero.
            var expiry = now + (long)(burn * TimeSpan.TicksPerSecond);

            var sameKind = Slots.FirstOrDefault(s => s.Prefab == prefab);
            if (sameKind != null)
            {
                // A refresh needs less than half of the burn time left. With a 600 s burn, that
                // means fewer than 300 s remaining. The refreshed slot keeps its original Shared.
                if (!CanEatAgain(sameKind, now))
                {
                    return EatResult.NotYet;
                }

                sameKind.ExpiresTicks = expiry;
                sameKind.BurnSeconds = burn;
                return EatResult.Refreshed;
            }

            var fresh = new Slot { Prefab = prefab, ExpiresTicks = expiry, BurnSeconds = burn, Shared = shared };
            if (Slots.Count < MaxSlots)
            {
                Slots.Add(fresh);
                return EatResult.Ate;
            }

            // Only slots past half their burn may be displaced, and the one closest to running out
            // goes first. If no slot qualifies, the bag is Full.
            var spent = Slots.Where(s => CanEatAgain(s, now)).OrderBy(s => Remaining(s, now)).FirstOrDefault();
            if (spent == null)
            {
                return EatResult.Full;
            }

            // Replacing the slot in place keeps the slot order that Save writes.
            Slots[Slots.IndexOf(spent)] = fresh;
            return EatResult.Ate;
        }

        internal static CompanionFood Load(ZDO zdo)
        {
            var food = new CompanionFood();
            if (zdo == null)
            {
                return food;
            }

            var packed = zdo.GetString(CompanionKeys.Food, "");
            if (string.IsNullOrEmpty(packed))
            {
                return food;
            }

            // Each part has the form prefab,expiryTicks,burnSeconds and is parsed with the
            // invariant culture to match Save. Malformed parts and prefabs that ObjectDB cannot
            // resolve are skipped without error.
            foreach (var part in packed.Split(';'))
            {
                var fields = part.Split(',');
                if (fields.Length == 3
                    && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var expiry)
                    && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var burn))
                {
                    var shared = ResolveShared(fields[0]);
                    if (shared != null)
                    {
                        food.Slots.Add(new Slot { Prefab = fields[0], ExpiresTicks = expiry, BurnSeconds = burn, Shared = shared });
                    }
                }
            }

            return food;
        }

        internal void Save(ZDO zdo)
        {
            if (zdo == null)
            {
                return;
            }

            var sb = new StringBuilder();
            foreach (var slot in Slots)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(slot.Prefab).Append(',')
                    .Append(slot.ExpiresTicks.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(slot.BurnSeconds.ToString(CultureInfo.InvariantCulture));
            }

            // An empty bag writes an empty string, which Load reads back as no slots.
            zdo.Set(CompanionKeys.Food, sb.ToString());
        }

        // The stored slots only keep the prefab name, so the stats are looked up again.
        internal static ItemDrop.ItemData.SharedData ResolveShared(string prefab)
        {
            // Without an ObjectDB instance nothing resolves, and Load then skips every stored
            // slot.
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }
    }
}
