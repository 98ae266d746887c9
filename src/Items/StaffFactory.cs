using RiftMagic.Config;
using RiftMagic.Spells;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RiftMagic.Items
{
    /// <summary>
    /// Clones the vanilla fire staff into the Riftwalker's Staff.
    /// </summary>
    internal static class StaffFactory
    {
        internal const string StaffPrefabName = "RM_StaffRiftwalker";
        internal const string StaffNameToken = "$riftmagic_item_riftwalker";
        private const string BlinkProjectileName = "RM_blink_cast";

        private const string CloneSource = "StaffFireball";

        private static ItemDrop.ItemData.SharedData _shared;

        /// <summary>
        /// True when an item is the Riftwalker's Staff — by its shared name, or by
        /// its drop prefab.
        /// </summary>
        internal static bool IsRiftStaff(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            if (item.m_shared.m_name == StaffNameToken) return true;
            return item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab) == StaffPrefabName;
        }

        /// <summary>
        /// The projectile carrier and the staff itself. Everything that depends on
        /// it stays self-contained here.
        /// </summary>
        internal static void Register()
        {
            GameObject blink = StaffBuilder.MakeSpellCarrier<BlinkSpell>(BlinkProjectileName);

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(StaffPrefabName, CloneSource);
            if (prefab == null)
            {
                Jotunn.Logger.LogError($"Could not clone '{CloneSource}'; {StaffPrefabName} not registered.");
                return;
            }

            // A different coat on the same weapon.
            StaffBuilder.Tint(prefab, RiftTint);
            StaffBuilder.TintEffects(prefab, RiftTint);

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = StaffNameToken;

            shared.m_description = "$riftmagic_item_riftwalker_desc";
            shared.m_skillType = RiftSkills.Skill;

            // A mana item, not a weapon. Leaving the fire damage on it would make
            // every blink arrive burning.
            shared.m_useDurability = false;
            shared.m_damages = default(HitData.DamageTypes);
            shared.m_damagesPerLevel = default(HitData.DamageTypes);

            // ...and its hit status too. m_attackStatusEffect is what puts Burning on
            // a target, and the clone copies it whether or not the damage is zeroed.
            shared.m_attackStatusEffect = null;

            // The clone's icon is its parent's bitmap. Render one from its own mesh instead.
            IconMaker.RenderIcon(prefab, shared, true);

            StaffBuilder.ConfigureInstantCast(shared.m_attack, blink, RiftConfig.BlinkEitrCost.Value);
            shared.m_secondaryAttack = StaffBuilder.InertAttack();

            StaffBuilder.LogAttack("Riftwalker primary", shared.m_attack);

            _shared = shared;

            var item = new ItemConfig
            {
                Name = StaffNameToken,
                Description = "$riftmagic_item_riftwalker_desc",
                CraftingStation = "piece_magetable",
                RepairStation = "piece_magetable",
                MinStationLevel = 3,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "YggdrasilWood", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "Eitr", Amount = 40, AmountPerLevel = 20 },
                    new RequirementConfig { Item = "BlackCore", Amount = 5, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "RM_RiftCore", Amount = 2, AmountPerLevel = 1 },
                }
            };

            ItemManager.Instance.AddItem(new CustomItem(prefab, false, item));
        }

        /// <summary>
        /// Refreshes the blink's eitr cost from the configuration.
        /// </summary>
        internal static void ApplyConfig()
        {
            if (_shared == null || _shared.m_attack == null) return;
            _shared.m_attack.m_attackEitr = RiftConfig.BlinkEitrCost.Value;
        }

        private static readonly Color RiftTint = new Color(0.62f, 0.35f, 0.95f);
    }
}
