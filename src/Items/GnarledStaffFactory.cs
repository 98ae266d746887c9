using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Spells;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// The Gnarled Root (RM_StaffGnarledRoot): a cloned Ice Staff. Primary is the Ice Staff's
    /// shard bolt, tinted, bursting on impact; Secondary is the cloud cast (an instant cast
    /// carrying a cloud cloned from the shaman's heal area).
    /// </summary>
    internal static class GnarledStaffFactory
    {
        internal const string StaffPrefabName = "RM_StaffGnarledRoot";
        internal const string StaffNameToken = "$riftmagic_item_gnarledroot";
        private const string StaffCloneSource = "StaffIceShards";
        private const string BoltCloneSource = "staff_iceshard_projectile";
        private const string CloudCloneSource = "shaman_heal_aoe";

        // The attack whose animation the secondary borrows.
        private const string SummonAnimationSource = "StaffSkeleton";

        private const string BoltPrefabName = "RM_gnarled_bolt";
        private const string BurstPrefabName = "RM_gnarled_burst";
        private const string CloudPrefabName = "RM_gnarled_cloud";

        // The instant cast that carries the cloud.
        private const string CloudCastPrefabName = "RM_gnarled_cloud_cast";

        /// <summary>
        /// The same tint goes on staff and bolt so the two match.
        /// </summary>
        private static readonly Color GnarledTint = new Color(0.45f, 0.85f, 0.25f);

        /// <summary>
        /// Set only once registration finishes, so ApplyConfig does nothing before that or after a
        /// failed registration.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _shared;

        internal static void Register()
        {
            // Burst and cloud go first: the bolt and the cast carry them.
            GameObject bolt = BuildBolt(StaffBuilder.MakeSpellCarrier<GnarledBurst>(BurstPrefabName));
            if (bolt == null)
            {
                // BuildBolt has already logged why; the staff is not registered.
                return;
            }

            // Built even when the cloud clone fails; the secondary then carries no cloud.
            GameObject cloudCast = BuildCloudCast();
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(StaffPrefabName, StaffCloneSource);
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Could not clone '" + StaffCloneSource + "'; " + StaffPrefabName + " not registered.");
                return;
            }

            StaffBuilder.Tint(prefab, GnarledTint, 0.6f);
            StaffBuilder.TintEffects(prefab, GnarledTint);

            // Shared data before the icon render.
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = StaffNameToken;
            shared.m_description = "$riftmagic_item_gnarledroot_desc";
            shared.m_skillType = RiftSkills.Skill;
            // No durability, and the staff's own damage tables and status effect are cleared; what
            // a cast does comes from the bolt, burst and cloud.
            shared.m_useDurability = false;
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attackStatusEffect = null;
            IconMaker.RenderIcon(prefab, shared);

            // The eitr rides each cast (config 'Cost').
            StaffBuilder.ConfigureProjectileCast(shared.m_attack, bolt, RiftConfig.GnarledBoltEitrCost.Value);

            // The summon pose is borrowed; a clone of the primary is the fallback.
            shared.m_secondaryAttack = StaffBuilder.BorrowAttack(SummonAnimationSource)
                                       ?? StaffBuilder.CloneAttack(shared.m_attack);
            // The secondary's eitr cost is set here and rewritten by ApplyConfig.
            StaffBuilder.ConfigureInstantCast(shared.m_secondaryAttack, cloudCast, RiftConfig.GnarledCloudEitrCost.Value);

            StaffBuilder.LogAttack("Gnarled primary", shared.m_attack);
            StaffBuilder.LogAttack("Gnarled secondary", shared.m_secondaryAttack);

            // Kept so a changed cost setting can reach the registered staff.
            _shared = shared;

            ItemConfig config = new ItemConfig
            {
                Name = StaffNameToken,
                Description = "$riftmagic_item_gnarledroot_desc",
                CraftingStation = "piece_magetable",
                RepairStation = "piece_magetable",
                MinStationLevel = 2,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 40, AmountPerLevel = 20 },
                    new RequirementConfig { Item = "YggdrasilWood", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "TrophyTheElder", Amount = 1 },
                    new RequirementConfig { Item = "Sap", Amount = 20, AmountPerLevel = 10 }
                }
            };
            ItemManager.Instance.AddItem(new CustomItem(prefab, false, config));
        }

        /// <summary>
        /// The cloned Ice bolt, spawning the gnarled burst wherever it hits.
        /// </summary>
        private static GameObject BuildBolt(GameObject burst)
        {
            GameObject bolt = PrefabManager.Instance.CreateClonedPrefab(BoltPrefabName, BoltCloneSource);
            if (bolt == null)
            {
                Jotunn.Logger.LogError("Could not clone '" + BoltCloneSource + "'; Gnarled Root not registered.");
                return null;
            }

            StaffBuilder.Tint(bolt, GnarledTint, 0.6f);
            StaffBuilder.TintEffects(bolt, GnarledTint);

            Projectile projectile = bolt.GetComponent<Projectile>();
            if (projectile != null)
            {
                // The bolt may strike friendly targets without hurting them, so the burst still
                // spawns on allies.
                projectile.m_hitFriendly = true;
                projectile.m_noDamageFriendly = true;
                projectile.m_spawnOnHit = burst;
                // The burst spawns on every hit, on characters, terrain and building pieces alike.
                projectile.m_spawnOnHitChance = 1f;
                projectile.m_spawnOnCharacters = true;
                projectile.m_spawnOnTerrain = true;
                projectile.m_spawnOnWearNTear = true;
            }
            else
            {
                // The bolt is still registered, but hits spawn nothing.
                Jotunn.Logger.LogWarning("'" + BoltCloneSource + "' has no Projectile component; bolt will not carry its payload.");
            }

            PrefabManager.Instance.AddPrefab(bolt);
            return bolt;
        }


        /// <summary>
        /// The cloud: the shaman's heal area with its healing pulse stripped, stretched to
        /// the configured duration, and the instant cast that carries it.
        /// </summary>
        private static GameObject BuildCloudCast()
        {
            GameObject cloud = PrefabManager.Instance.CreateClonedPrefab(CloudPrefabName, CloudCloneSource);
            if (cloud == null)
            {
                Jotunn.Logger.LogWarning("Could not clone '" + CloudCloneSource + "'; the Gnarled Root secondary will be unavailable.");
            }
            else
            {
                // The heal pulse is removed.
                foreach (Aoe healPulse in cloud.GetComponentsInChildren<Aoe>(true))
                {
                    // DestroyImmediate, since Destroy is deferred and the pulse must be gone
                    // before the prefab is stretched and registered. Inactive children are
                    // searched too.
                    UnityEngine.Object.DestroyImmediate(healPulse);
                }

                StaffBuilder.StretchEffect(cloud, RiftConfig.GnarledCloudDuration.Value);

                // Guards against a second GnarledCloud when the cloned source already has one.
                if (cloud.GetComponent<GnarledCloud>() == null)
                {
                    cloud.AddComponent<GnarledCloud>();
                }

                PrefabManager.Instance.AddPrefab(cloud);
            }

            GameObject cast = StaffBuilder.MakeSpellCarrier<GnarledCloudCast>(CloudCastPrefabName);
            // Null when the clone failed; GnarledCloudCast holds this static for every cast.
            GnarledCloudCast.CloudPrefab = cloud;
            return cast;
        }

        /// <summary>
        /// Writes the costs back onto the live shared data for a changed setting.
        /// </summary>
        internal static void ApplyConfig()
        {
            if (_shared == null)
            {
                return;
            }

            if (_shared.m_attack != null)
            {
                // Only eitr costs are live; the cloud duration is read once, at build time.
                _shared.m_attack.m_attackEitr = RiftConfig.GnarledBoltEitrCost.Value;
            }

            if (_shared.m_secondaryAttack != null)
            {
                _shared.m_secondaryAttack.m_attackEitr = RiftConfig.GnarledCloudEitrCost.Value;
            }
        }
    }
}
