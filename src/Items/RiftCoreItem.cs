using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// The Rift Core (RM_RiftCore): an item crafted at the black forge from surtling
    /// cores, cloned from the Surtling Core so it carries its mesh and inventory behavior.
    /// Tinted deep purple and scaled up, with an icon of its own.
    /// </summary>
    internal static class RiftCoreItem
    {
        /// <summary>
        /// Registered under this name, with the clone source's mesh and inventory behavior.
        /// </summary>
        internal const string PrefabName = "RM_RiftCore";
        internal const string NameToken = "$riftmagic_item_riftcore";

        private const string CloneSource = "SurtlingCore";

        private static readonly Color Body = new Color(0.32f, 0.12f, 0.52f);
        private static readonly Color Glow = new Color(0.55f, 0.18f, 0.95f);

        private const string ForgeStation = "blackforge";
        private const int SurtlingCoresPerRiftCore = 10;

        /// <summary>
        /// Larger than the source, so it reads at a glance.
        /// </summary>
        private const float Scale = 1.35f;

        private static bool _registered;

        internal static void EnsureRegistered()
        {
            if (_registered)
            {
                return;
            }
            // The flag is set before the clone, so a failed clone logs once and is never retried.
            _registered = true;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneSource);
            if (prefab == null)
            {
                Jotunn.Logger.LogError("Could not clone '" + CloneSource + "'; the Rift Core is unavailable.");
                return;
            }

            // Multiplies the source's own scale: a source at 1 on each axis becomes 1.35.
            prefab.transform.localScale *= Scale;
            // Over the source's own colors: the violet carries.
            StaffBuilder.Tint(prefab, Body, 1.4f);
            // Passing true includes inactive children, so particle systems and lights that start
            // disabled get the violet glow too.
            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // MainModule is a struct that writes through to its particle system, so setting
                // startColor on this copy still takes effect.
                ParticleSystem.MainModule main = particles.main;
                main.startColor = new ParticleSystem.MinMaxGradient(Glow);
            }
            foreach (UnityEngine.Light light in prefab.GetComponentsInChildren<UnityEngine.Light>(true))
            {
                light.color = Glow;
            }

            // Shared data before the icon render.
            ItemDrop.ItemData.SharedData shared =
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = "$riftmagic_item_riftcore_desc";
            IconMaker.RenderIcon(prefab, shared);

            Jotunn.Managers.ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(
                prefab, false, new ItemConfig
                {
                    Name = NameToken,
                    Description = "$riftmagic_item_riftcore_desc",
                    CraftingStation = ForgeStation,
                    MinStationLevel = 1,
                    Requirements = new[]
                    {
                        new RequirementConfig
                        {
                            // The recipe consumes the clone source itself: ten Surtling Cores make
                            // one Rift Core.
                            Item = CloneSource,
                            Amount = SurtlingCoresPerRiftCore,
                        }
                    }
                }));
        }
    }
}
