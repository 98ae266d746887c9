// Small working replacement for Jotunn's entities: the custom things the mod hands to the managers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item prefab with its ItemDrop, and the recipe its config asks for.</summary>
    public class CustomItem
    {
        private readonly ItemConfig _config;

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; set; }

        /// <summary>The recipe made from the config (null without one); its station and items are found when it lands in ObjectDB.</summary>
        public Recipe Recipe { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig) : this(itemPrefab, fixReference)
        {
            _config = itemConfig;
            if (itemConfig == null || ItemDrop == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(itemConfig.Name))
            {
                shared.m_name = itemConfig.Name;
            }
            if (!string.IsNullOrEmpty(itemConfig.Description))
            {
                shared.m_description = itemConfig.Description;
            }
            if (itemConfig.Requirements.Length == 0 && string.IsNullOrEmpty(itemConfig.CraftingStation))
            {
                return;
            }
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + itemPrefab.name;
            Recipe.m_item = ItemDrop;
            Recipe.m_amount = 1;
            Recipe.m_enabled = true;
            Recipe.m_minStationLevel = itemConfig.MinStationLevel;
            ResolveRecipe();
        }

        /// <summary>Finds the recipe's stations and requirement items by name, as far as they exist now.</summary>
        public void ResolveRecipe()
        {
            if (Recipe == null)
            {
                return;
            }
            Recipe.m_craftingStation = RequirementConfig.FindStation(_config.CraftingStation);
            Recipe.m_repairStation = RequirementConfig.FindStation(_config.RepairStation);
            Recipe.m_resources = RequirementConfig.Resolve(_config.Requirements, ItemPrefab.name);
        }
    }

    /// <summary>A piece prefab with its Piece, set up from its config, for the piece table the config names.</summary>
    public class CustomPiece
    {
        private readonly PieceConfig _config;

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public bool FixReference { get; set; }
        public string PieceTable { get; }
        public string Category { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            FixReference = fixReference;
            _config = pieceConfig ?? new PieceConfig();
            PieceTable = _config.PieceTable;
            Category = _config.Category;
            if (Piece == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(_config.Name))
            {
                Piece.m_name = _config.Name;
            }
            if (!string.IsNullOrEmpty(_config.Description))
            {
                Piece.m_description = _config.Description;
            }
            if (!string.IsNullOrEmpty(_config.Category) &&
                System.Enum.TryParse(_config.Category, true, out Piece.PieceCategory category))
            {
                Piece.m_category = category;
            }
            Resolve();
        }

        /// <summary>Finds the piece's station and requirement items by name, as far as they exist now.</summary>
        public void Resolve()
        {
            if (Piece == null)
            {
                return;
            }
            Piece.m_craftingStation = RequirementConfig.FindStation(_config.CraftingStation);
            Piece.m_resources = RequirementConfig.Resolve(_config.Requirements, PiecePrefab.name);
        }
    }

    /// <summary>A creature cloned from a vanilla one, with the drops and spawns its config gives it.</summary>
    public class CustomCreature
    {
        private readonly CreatureConfig _config;

        public GameObject Prefab { get; }

        /// <summary>Where and how often it spawns, as configured.</summary>
        public List<SpawnConfig> Spawns { get; } = new List<SpawnConfig>();

        public CustomCreature(string creatureName, string basePrefabName, CreatureConfig creatureConfig)
        {
            _config = creatureConfig ?? new CreatureConfig();
            Prefab = PrefabManager.Instance.CreateClonedPrefab(creatureName, basePrefabName);
            if (Prefab == null)
            {
                return;
            }
            Character character = Prefab.GetComponent<Character>();
            if (character != null && !string.IsNullOrEmpty(_config.Name))
            {
                character.m_name = _config.Name;
            }
            Spawns.AddRange(_config.SpawnConfigs);
            ResolveDrops();
        }

        /// <summary>Replaces the creature's drops with the configured ones whose items exist now.</summary>
        public void ResolveDrops()
        {
            if (Prefab == null || _config.DropConfigs.Length == 0)
            {
                return;
            }
            CharacterDrop drop = Prefab.GetComponent<CharacterDrop>();
            if (drop == null)
            {
                drop = Prefab.AddComponent<CharacterDrop>();
            }
            var drops = new List<CharacterDrop.Drop>();
            foreach (DropConfig config in _config.DropConfigs)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(config.Item);
                if (item == null)
                {
                    Logger.LogDebug("Drop " + config.Item + " of " + Prefab.name + " not found (yet).");
                    continue;
                }
                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = config.MinAmount,
                    m_amountMax = config.MaxAmount,
                    m_chance = config.Chance / 100f,
                    m_onePerPlayer = config.OnePerPlayer,
                    m_levelMultiplier = config.LevelMultiplier,
                });
            }
            drop.m_drops = drops;
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }

    /// <summary>A cooking conversion (raw item to cooked) for the station its config names.</summary>
    public class CustomItemConversion
    {
        public CookingConversionConfig Config { get; }

        public CustomItemConversion(CookingConversionConfig config)
        {
            Config = config;
        }
    }

    /// <summary>An RPC of this mod; handlers are coroutines, run on Jotunn's root.</summary>
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        public string Name { get; }
        public CoroutineHandler OnServerReceive { get; }
        public CoroutineHandler OnClientReceive { get; }

        public CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            OnServerReceive = serverReceive;
            OnClientReceive = clientReceive;
        }

        /// <summary>
        /// Delivers the package in this process: to the server handler when sent to the server (or
        /// with no network), to the client handler when sent to another peer, to both for Everybody.
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            long sender = ZNet.instance != null ? ZNet.GetUID() : 0L;
            bool everybody = target == ZRoutedRpc.Everybody;
            bool toServer = everybody || ZNet.instance == null ||
                            (ZNet.instance.IsServer() ? target == sender : ZNet.instance.GetServerPeer()?.m_uid == target);
            if (toServer)
            {
                Receive(OnServerReceive, sender, package);
            }
            if (everybody || !toServer)
            {
                Receive(OnClientReceive, sender, package);
            }
        }

        private static void Receive(CoroutineHandler handler, long sender, ZPackage package)
        {
            if (handler == null)
            {
                return;
            }
            package?.SetPos(0);
            Main.RunCoroutine(handler(sender, package));
        }
    }

    /// <summary>A console command: its first word, help, and what it does with the words after it.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;

        public abstract void Run(string[] args);

        /// <summary>The words offered to complete its arguments.</summary>
        public virtual List<string> CommandOptionList()
        {
            return new List<string>();
        }
    }
}
