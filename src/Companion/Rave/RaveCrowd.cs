/*
 * Spawns a dancing crowd around a rave centre and keeps the game's usual combat and AI away from
 * it. Each creature gets a role, a slot, the centre and shared start and end times written into
 * its network ZDO, and then a RaveMob component. Harmony patches stop fights and damage involving
 * any character that has a RaveMob, and they hand that character's AI update to RaveMob.Drive. A
 * character built later from an existing ZDO gets its RaveMob back from the stored role when it
 * wakes.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace RiftMagic.Companion.Rave
{
    /// <summary>
    /// What a dancer does at the rave, kept in its ZDO; 0 is no role. The Elakings all circle the
    /// centre and the Jotuns dance, so the crowd's names share RaveMob's values.
    /// </summary>
    internal enum RaveRole
    {
        None = 0,
        BabySeal,
        Greydwarf,
        Elaking,
        /// <summary>
        /// These aliases and Elaking all have the value 3, and JotunDance and ElakingDance both
        /// have 4, so the ZDO holds the same integer whichever of these names set it.
        /// </summary>
        ElakingFrog = Elaking,
        ElakingHead = Elaking,
        ElakingDance,
        JotunDance = ElakingDance,
        Gammeltroll,
        Witch,
        BabyElaking,
        GreydwarfShaman
    }

    internal static class RaveCrowd
    {
        /// <summary>
        /// Each ZDO key is a hash of a fixed name, and the hash comes out the same on every peer,
        /// so all peers read the same fields.
        /// </summary>
        internal static readonly int RoleKey = "RM_rave_role".GetStableHashCode();
        internal static readonly int SlotKey = "RM_rave_slot".GetStableHashCode();
        internal static readonly int CentreKey = "RM_rave_centre".GetStableHashCode();
        internal static readonly int StartKey = "RM_rave_start".GetStableHashCode();
        internal static readonly int EndKey = "RM_rave_end".GetStableHashCode();

        private const int Greydwarfs = 30;
        private const int Jotuns = 30;
        internal const int Elakings = 15;
        private const float JotunNear = 8f;
        private const float JotunFar = 11f;
        internal const int Witches = 9;
        private const int Gammeltrolls = 3;
        private const float GreydwarfNear = 3f;
        private const float GreydwarfFar = 17f;
        internal const float ElakingNear = 3f;
        internal const float ElakingFar = 13f;
        private const float GammeltrollDistance = 25f;

        private static readonly string[] BabyPrefabs =
            { "Seal_Pup", "SealPup", "BabySeal" };
        private const int BabySeals = 6;
        private const float BabyFrom = 9f;
        internal const float BabyTo = 2.2f;

        /// <summary>
        /// The babies are spread at 60-degree steps, 9 metres from the centre, starting from a
        /// random angle.
        /// </summary>
        internal static void SpawnBabies(Vector3 centre, double start, double end)
        {
            if (ZNetScene.instance == null) { return; }
            // The first listed prefab name that the scene knows is used. If none is known, the
            // first name is passed on anyway, and One then logs a warning and spawns nothing.
            string name = BabyPrefabs.FirstOrDefault(n =>
                ZNetScene.instance.GetPrefab(n) != null) ?? BabyPrefabs[0];
            // They start spread evenly around the centre.
            float first = UnityEngine.Random.value * Mathf.PI * 2f;
            for (int i = 0; i < BabySeals; i++)
            {
                float a = first + i * Mathf.PI * 2f / BabySeals;
                One(name, RaveRole.BabySeal, i, centre,
                    centre + Flat(a, BabyFrom), start, end);
            }
        }

        internal static void Spawn(Vector3 centre, double start, double end)
        {
            if (ZNetScene.instance == null) { return; }
            // This counts only creatures that One actually spawned, so the logged total can be
            // below the maximum of 87 (30 + 30 + 15 + 3 + 9) when prefabs are missing.
            int spawned = 0;
            for (int i = 0; i < Greydwarfs; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(GreydwarfNear, GreydwarfFar);
                if (One("Greydwarf", RaveRole.Greydwarf, i, centre,
                        centre + Flat(a, r), start, end)) { spawned++; }
            }
            for (int i = 0; i < Jotuns; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float r = UnityEngine.Random.Range(JotunNear, JotunFar);
                if (One("JotunWarrior", RaveRole.JotunDance, i, centre,
                        centre + Flat(a, r), start, end)) { spawned++; }
            }
            for (int i = 0; i < Elakings; i++)
            {
                // The Elakings sit at even 24-degree steps (360 / 15), and each gets its own
                // random radius between 3 and 13 metres.
                float a = i * Mathf.PI * 2f / Elakings;
                // Both branches give the stored value 3, because both names are aliases of
                // Elaking.
                RaveRole dance = i % 3 == 0 ? RaveRole.ElakingFrog : RaveRole.ElakingHead;
                if (One("Elaking", dance, i, centre,
                        centre + Flat(a, UnityEngine.Random.Range(ElakingNear, ElakingFar)),
                        start, end)) { spawned++; }
            }
            float first = UnityEngine.Random.value * Mathf.PI * 2f;
            // The three frost trolls stand 120 degrees apart on a 25-metre ring, starting from a
            // random angle.
            for (int i = 0; i < Gammeltrolls; i++)
            {
                float a = first + i * Mathf.PI * 2f / Gammeltrolls;
                if (One("TrollFrost", RaveRole.Gammeltroll, i, centre,
                        centre + Flat(a, GammeltrollDistance), start, end)) { spawned++; }
            }
            // The Witches float ten metres above the centre rather than coming
            // down to the ground.
            for (int i = 0; i < Witches; i++)
            {
                // Nine Witches sit 40 degrees apart on a 10-metre ring.
                float a = i * Mathf.PI * 2f / Witches;
                if (One("JotunWitch", RaveRole.Witch, i, centre,
                        centre + Flat(a, 10f) + Vector3.up * 10f, start, end)) { spawned++; }
            }
            Logger.LogInfo($"The crowd has arrived ({spawned}).");
        }

        /// <summary>
        /// This gives a horizontal offset. For example, angle 0 and radius 9 give (9, 0, 0).
        /// </summary>
        private static Vector3 Flat(float angle, float radius) =>
            new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;

        private static bool One(string prefabName, RaveRole role, int slot,
            Vector3 centre, Vector3 at, double start, double end)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // A missing prefab returns false, so that creature is left out of the count in Spawn.
            if (prefab == null) { Logger.LogWarning($"No {prefabName} for the rave."); return false; }

            // The ground height is asked for directly; Witches keep their height.
            if (role != RaveRole.Witch &&
                ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(at, out float ground))
            {
                at.y = ground;
            }

            Vector3 toward = centre - at;
            toward.y = 0f;
            // A creature closer than 0.1 metres to the centre on the flat keeps the identity
            // rotation, because a zero look direction has no defined rotation.
            Quaternion rot = toward.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toward) : Quaternion.identity;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, rot);
            var nview = go.GetComponent<ZNetView>();
            // The role data can only be stored in a valid network ZDO, so an object without one is
            // destroyed rather than left as a plain local creature.
            if (nview == null || !nview.IsValid())
            {
                UnityEngine.Object.Destroy(go); return false;
            }
            ZDO z = nview.GetZDO();
            z.Set(RoleKey, (int)role);
            z.Set(SlotKey, slot);
            z.Set(CentreKey, centre);
            // Shared times, because which peer runs the AI is arbitrary and
            // Time.fixedTime is per-client.
            z.Set(StartKey, start.ToString("R", CultureInfo.InvariantCulture));
            z.Set(EndKey, end.ToString("R", CultureInfo.InvariantCulture));
            // Dress may already have added a RaveMob when the creature woke, and this check keeps
            // it at one.
            if (go.GetComponent<RaveMob>() == null) { go.AddComponent<RaveMob>(); }
            return true;
        }

        // The crowd is nobody's enemy, takes no damage and deals none.
        [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
        private static class Friendly
        {
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                // The patch only ever turns a true into false, and it skips the lookups when
                // nobody is dancing.
                if (!__result || RaveMob.Dancers.Count == 0) { return; }
                if (RaveMob.Dancers.Contains(a) || RaveMob.Dancers.Contains(b))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Untouchable
        {
            /// <summary>
            /// Returning false skips the original damage handler, so any character with a RaveMob
            /// takes no damage at all.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return RaveMob.All.Count == 0 ||
                    __instance.GetComponent<RaveMob>() == null;
            }
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Harmless
        {
            private static bool Prefix(HitData hit)
            {
                if (RaveMob.All.Count == 0 || hit == null) { return true; }
                Character attacker = hit.GetAttacker();
                // Hits whose attacker has a RaveMob are dropped before they are applied. Hits with
                // no attacker still go through.
                return attacker == null || attacker.GetComponent<RaveMob>() == null;
            }
        }

        // A character whose ZDO already carries a rave role, such as one built
        // from the network, gets its RaveMob when it wakes.
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Dress
        {
            private static void Postfix(Character __instance)
            {
                // Players are never given a RaveMob, and a character that already has one is left
                // alone.
                if (__instance.IsPlayer() || __instance.GetComponent<RaveMob>() != null) { return; }
                if (RoleOf(__instance.m_nview) != RaveRole.None)
                {
                    __instance.gameObject.AddComponent<RaveMob>();
                }
            }
        }

        // For the crowd, the usual AI gives way to RaveMob.Drive.
        [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
        private static class NoAnimalAI
        {
            private static bool Prefix(AnimalAI __instance, float dt, ref bool __result)
            {
                if (RaveMob.All.Count == 0) { return true; }
                if (!RaveMob.All.TryGetValue(__instance, out RaveMob mob)) { return true; }
                // RaveMob.All maps each AI to its mob. For a mapped AI, the update is reported as
                // done and Drive runs in place of the original, which is skipped.
                __result = true;
                mob.Drive(dt);
                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class NoAI
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                if (RaveMob.All.Count == 0) { return true; }
                if (!RaveMob.All.TryGetValue(__instance, out RaveMob mob)) { return true; }
                __result = true;
                mob.Drive(dt);
                return false;
            }
        }

        internal static RaveRole RoleOf(ZNetView nview)
        {
            // A missing or invalid network view, or a ZDO with no role, gives None.
            if (nview == null || !nview.IsValid()) { return RaveRole.None; }
            return (RaveRole)nview.GetZDO().GetInt(RoleKey, (int)RaveRole.None);
        }

        internal static double Seconds(ZDO zdo, int key)
        {
            double v;
            // A missing or unparsable value gives 0.
            return double.TryParse(zdo.GetString(key, ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : 0d;
        }
    }
}
