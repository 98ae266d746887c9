using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Keeps the serpent off the beach.
    ///
    /// Finds deep water near a point, so that a goal on land is replaced by the nearest
    /// deep water, or dropped where there is none within reach.
    /// </summary>
    internal static class SerpentWater
    {
        private const float MinDepth = 4f;
        private const float RingStep = 8f;
        private const int Directions = 16;

        /// <summary>Search radius around the player.</summary>
        internal const float NearSearch = 60f;
        internal const float HomeSearch = 600f;

        private static readonly int SerpentHash = StringExtensionMethods.GetStableHashCode(SerpentTaming.Prefab);
        internal static bool IsSerpent(ZDO zdo) => zdo != null && zdo.GetPrefab() == SerpentHash;
        internal static bool IsSerpent(GameObject go) => go != null && Utils.GetPrefabName(go) == SerpentTaming.Prefab;

        private static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        private static bool Deep(float x, float z) =>
            WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(x, z) < WaterLevel - MinDepth;

        #region point search

        /// <summary>
        /// The nearest deep sample to `near` on expanding rings; its own point comes first
        /// and the rings' angular phase is randomised.
        /// </summary>
        internal static bool Find(Vector3 near, float range, out Vector3 water)
        {
            water = near;
            if (WorldGenerator.instance == null) return false;

            if (Deep(near.x, near.z))
            {
                water.y = WaterLevel;
                return true;
            }

            for (float r = RingStep; r <= range; r += RingStep)
            {
                int n = Mathf.Max(Directions, Mathf.CeilToInt(2f * Mathf.PI * r / RingStep));
                float phase = Random.value * 360f;

                for (int i = 0; i < n; i++)
                {
                    float a = (phase + 360f * i / n) * Mathf.Deg2Rad;
                    float x = near.x + Mathf.Cos(a) * r;
                    float z = near.z + Mathf.Sin(a) * r;
                    if (!Deep(x, z)) continue;

                    water = new Vector3(x, WaterLevel, z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The goal-point redirect: the nearest deep water to `to`, or `from` where there is none.</summary>
        internal static Vector3 Redirect(Vector3 from, Vector3 to) => Find(to, HomeSearch, out Vector3 v) ? v : from;

        /// <summary>
        /// Deep water near a point 8 m behind the player.
        /// </summary>
        internal static bool NearPlayer(Player player, out Vector3 water) =>
            Find(player.transform.position - player.transform.forward * 8f, NearSearch, out water);

        #endregion
    }

    #region the tameable

    public class SE_RiftCompanion : StatusEffect
    {
        internal const string EffectName = "RM_RiftCompanion";

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            base.ModifyAttack(skill, ref hitData);
            var pet = Pet();
            if (pet != null && hitData != null) hitData.ApplyModifier(pet.AttackMultiplier);
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            var pet = Pet();
            if (pet != null && hit != null) hit.ApplyModifier(pet.DamageTakenMultiplier);
        }

        /// <summary>
        /// The companion component on the character carrying this effect, if any.
        /// </summary>
        private RiftCompanion Pet()
        {
            return m_character != null ? m_character.GetComponent<RiftCompanion>() : null;
        }
    }

    #endregion
}
