// Small working replacement for Jotunn's configs: what the mod fills in for its items, pieces, creatures and words.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        /// <summary>The table it is built from: a tool ("Hammer") or a table prefab ("_HammerPieceTable").</summary>
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    /// <summary>One ingredient: an item by prefab name, how many, how many more per upgrade level, and whether deconstructing gives it back.</summary>
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        /// <summary>The crafting station prefab of that name, or null.</summary>
        public static CraftingStation FindStation(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            CraftingStation station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null)
            {
                Logger.LogDebug("Crafting station " + name + " not found (yet).");
            }
            return station;
        }

        /// <summary>The game's requirements for the configs whose items exist now.</summary>
        public static Piece.Requirement[] Resolve(RequirementConfig[] configs, string owner)
        {
            var result = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                ItemDrop item = config == null ? null : PrefabManager.Instance.GetPrefab(config.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Logger.LogDebug("Requirement " + config?.Item + " of " + owner + " not found (yet).");
                    continue;
                }
                result.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = config.Amount,
                    m_amountPerLevel = config.AmountPerLevel,
                    m_recover = config.Recover,
                });
            }
            return result.ToArray();
        }
    }

    public class CreatureConfig
    {
        public string Name;
        public DropConfig[] DropConfigs = new DropConfig[0];
        public SpawnConfig[] SpawnConfigs = new SpawnConfig[0];
    }

    /// <summary>One drop: an item by prefab name, how many, and the chance in percent.</summary>
    public class DropConfig
    {
        public string Item;
        public int MinAmount = 1;
        public int MaxAmount = 1;
        public float Chance = 100f;
        public bool OnePerPlayer;
        public bool LevelMultiplier = true;
    }

    public class SpawnConfig
    {
        public string Name;
        public Heightmap.Biome Biome;
        public float SpawnChance = 100f;
        public float SpawnInterval = 4f;
        public int MaxSpawned = 1;
        public int MinGroupSize = 1;
        public int MaxGroupSize = 1;
        public int MinLevel = 1;
        public int MaxLevel = 1;
        public float SpawnDistance = 10f;
        public float GroundOffset = 0.5f;
    }

    /// <summary>A cooking conversion: the station prefab, the raw and cooked item prefabs, and the seconds it takes.</summary>
    public class CookingConversionConfig
    {
        public string Station = "piece_cookingstation";
        public string FromItem;
        public string ToItem;
        public float CookTime = 10f;
    }

    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public float IncreaseStep = 1f;

        /// <summary>The skill's type: made from its identifier, so it is the same in every session.</summary>
        public Skills.SkillType UID => (Skills.SkillType)System.Math.Abs(Identifier.GetStableHashCode());
    }

    /// <summary>The words of one language, by token (without the '$').</summary>
    public class LocalizationConfig
    {
        public string Language { get; }
        public Dictionary<string, string> Translations { get; } = new Dictionary<string, string>();

        public LocalizationConfig(string language)
        {
            Language = language;
        }
    }
}
