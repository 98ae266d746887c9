// Small working replacement for Jotunn's managers: prefabs, items, pieces, creatures, text, commands, RPCs, skills, icons.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>
    /// Custom prefabs: cloned or made empty under an inactive container (so they never wake as
    /// prefabs), and registered in ZNetScene at once or when it wakes.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        private GameObject _container;

        /// <summary>Raised when ObjectDB wakes with the vanilla items in it, before the custom ones land.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Subscribing to the static events is enough to have the game hooked.</summary>
        static PrefabManager()
        {
            Main.EnsureHooks();
        }

        public static PrefabManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PrefabManager();
                }
                return _instance;
            }
        }

        /// <summary>The custom prefabs by name.</summary>
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        /// <summary>The inactive parent of every prefab made here.</summary>
        public GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Prefabs");
                    _container.transform.SetParent(Main.RootObject.transform, false);
                    _container.SetActive(false);
                }
                return _container;
            }
        }

        internal static void InvokeOnVanillaPrefabsAvailable()
        {
            Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        }

        /// <summary>A custom prefab by that name, else the game's (ZNetScene, then ObjectDB).</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (Prefabs.TryGetValue(name, out GameObject custom) && custom != null)
            {
                return custom;
            }
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }
            // Like Jotunn's cache of every loaded prefab, the game's own ones before its scene wakes.
            return found != null ? found : Vanilla.Find(name);
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning("Failed to clone prefab " + name + ": no prefab " + baseName + ".");
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        /// <summary>A copy of the prefab under the inactive container, named <paramref name="name"/>; the original is untouched.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.LogWarning("Failed to clone prefab " + name + ": no source.");
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>A new prefab: a unit cube (mesh, renderer, box collider) under the inactive container, with a persistent ZNetView if asked.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            GameObject prefab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prefab.name = name;
            prefab.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView)
            {
                prefab.AddComponent<ZNetView>().m_persistent = true;
            }
            return prefab;
        }

        /// <summary>Keeps the prefab and puts it in ZNetScene now if it is awake, else when it wakes.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            if (Prefabs.TryGetValue(prefab.name, out GameObject existing) && existing != null && existing != prefab)
            {
                Logger.LogWarning("Prefab " + prefab.name + " already exists; not added again.");
                return;
            }
            Prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null)
            {
                Register(ZNetScene.instance, prefab);
            }
        }

        internal void RegisterAll(ZNetScene scene)
        {
            foreach (GameObject prefab in Prefabs.Values.ToList())
            {
                Register(scene, prefab);
            }
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Loaded assets by name and type.</summary>
        public static class Cache
        {
            /// <summary>The prefab of that name, or its component of type T.</summary>
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject prefab = Instance.GetPrefab(name);
                if (prefab == null)
                {
                    return null;
                }
                if (prefab is T asObject)
                {
                    return asObject;
                }
                return typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent(typeof(T)) as T : null;
            }
        }
    }

    /// <summary>
    /// Custom items, their recipes, status effects and cooking conversions: they land in ObjectDB
    /// (and the items in ZNetScene) at once if it is awake, else when it wakes.
    /// </summary>
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ItemManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();
        public List<CustomItemConversion> ItemConversions { get; } = new List<CustomItemConversion>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogError("Custom item has no prefab with an ItemDrop; not added.");
                return false;
            }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning("Custom item " + customItem.ItemPrefab.name + " already added.");
                return false;
            }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (ObjectDB.instance != null)
            {
                Register(ObjectDB.instance, customItem);
                ObjectDB.instance.UpdateRegisters();
            }
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || customStatusEffect.StatusEffect == null)
            {
                return false;
            }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.LogWarning("Status effect " + customStatusEffect.StatusEffect.name + " already added.");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null)
            {
                Register(ObjectDB.instance, customStatusEffect);
            }
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion == null || itemConversion.Config == null)
            {
                return false;
            }
            ItemConversions.Add(itemConversion);
            if (ObjectDB.instance != null)
            {
                Register(itemConversion);
            }
            return true;
        }

        internal void RegisterAll(ObjectDB db)
        {
            foreach (CustomStatusEffect effect in StatusEffects)
            {
                Register(db, effect);
            }
            foreach (CustomItem item in Items)
            {
                Register(db, item);
            }
            db.UpdateRegisters();
            foreach (CustomItemConversion conversion in ItemConversions)
            {
                Register(conversion);
            }
        }

        private static void Register(ObjectDB db, CustomItem item)
        {
            item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
            if (!db.m_items.Contains(item.ItemPrefab))
            {
                db.m_items.Add(item.ItemPrefab);
            }
            if (item.Recipe != null)
            {
                item.ResolveRecipe();
                if (!db.m_recipes.Contains(item.Recipe))
                {
                    db.m_recipes.Add(item.Recipe);
                }
            }
        }

        private static void Register(ObjectDB db, CustomStatusEffect effect)
        {
            if (!db.m_StatusEffects.Contains(effect.StatusEffect))
            {
                db.m_StatusEffects.Add(effect.StatusEffect);
            }
        }

        /// <summary>Puts the conversion on the named cooking station, once the station and both items can be found.</summary>
        private static void Register(CustomItemConversion conversion)
        {
            CookingConversionConfig config = conversion.Config;
            CookingStation station = PrefabManager.Instance.GetPrefab(config.Station)?.GetComponent<CookingStation>();
            ItemDrop from = PrefabManager.Instance.GetPrefab(config.FromItem)?.GetComponent<ItemDrop>();
            ItemDrop to = PrefabManager.Instance.GetPrefab(config.ToItem)?.GetComponent<ItemDrop>();
            if (station == null || from == null || to == null)
            {
                Logger.LogWarning("Item conversion " + config.FromItem + " -> " + config.ToItem + " on " + config.Station +
                                  ": " + (station == null ? "no such cooking station" : "no such item") + ".");
                return;
            }
            if (station.m_conversion.Any(c => c.m_from == from && c.m_to == to))
            {
                return;
            }
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = config.CookTime });
        }
    }

    /// <summary>Custom pieces: registered in ZNetScene and put on their piece table (the hammer's ...) once it can be found.</summary>
    public class PieceManager
    {
        private static PieceManager _instance;

        public static PieceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PieceManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Logger.LogError("Custom piece has no prefab with a Piece; not added.");
                return false;
            }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("Custom piece " + customPiece.PiecePrefab.name + " already added.");
                return false;
            }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            Register(customPiece);
            return true;
        }

        /// <summary>
        /// The piece table called <paramref name="name"/>: a prefab of that name with a PieceTable
        /// ("_HammerPieceTable"), else the build table of the tool item of that name ("Hammer").
        /// </summary>
        public PieceTable GetPieceTable(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                return null;
            }
            PieceTable table = prefab.GetComponent<PieceTable>();
            if (table != null)
            {
                return table;
            }
            ItemDrop tool = prefab.GetComponent<ItemDrop>();
            return tool != null && tool.m_itemData != null && tool.m_itemData.m_shared != null ? tool.m_itemData.m_shared.m_buildPieces : null;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in Pieces)
            {
                Register(piece);
            }
        }

        private void Register(CustomPiece piece)
        {
            piece.Resolve();
            string tableName = piece.PieceTable;
            if (string.IsNullOrEmpty(tableName))
            {
                return;
            }
            PieceTable table = GetPieceTable(tableName);
            if (table == null)
            {
                return;
            }
            if (!table.m_pieces.Contains(piece.PiecePrefab))
            {
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }

    /// <summary>Custom creatures: registered in ZNetScene, their drops resolved onto their CharacterDrop.</summary>
    public class CreatureManager
    {
        private static CreatureManager _instance;

        /// <summary>Raised when ZNetScene wakes with the vanilla creatures in it, before the custom ones land.</summary>
        public static event Action OnVanillaCreaturesAvailable;

        /// <summary>Subscribing to the static events is enough to have the game hooked.</summary>
        static CreatureManager()
        {
            Main.EnsureHooks();
        }

        public static CreatureManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CreatureManager();
                }
                return _instance;
            }
        }

        public List<CustomCreature> Creatures { get; } = new List<CustomCreature>();

        internal static void InvokeOnVanillaCreaturesAvailable()
        {
            Main.SafeInvoke(OnVanillaCreaturesAvailable, nameof(OnVanillaCreaturesAvailable));
        }

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || customCreature.Prefab == null)
            {
                Logger.LogError("Custom creature has no prefab; not added.");
                return false;
            }
            if (Creatures.Any(c => c.Prefab.name == customCreature.Prefab.name))
            {
                Logger.LogWarning("Custom creature " + customCreature.Prefab.name + " already added.");
                return false;
            }
            Creatures.Add(customCreature);
            customCreature.ResolveDrops();
            PrefabManager.Instance.AddPrefab(customCreature.Prefab);
            return true;
        }

        internal void ResolveAll()
        {
            foreach (CustomCreature creature in Creatures)
            {
                creature.ResolveDrops();
            }
        }
    }

    /// <summary>Translations: fed into the game's Localization, so Localize answers them.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager _instance;

        public static LocalizationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LocalizationManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public List<LocalizationConfig> Localizations { get; } = new List<LocalizationConfig>();

        public void AddLocalization(LocalizationConfig config)
        {
            if (config == null)
            {
                return;
            }
            Localizations.Add(config);
            ApplyAll();
        }

        /// <summary>English words first, then the game's selected language over them.</summary>
        internal void ApplyAll()
        {
            Localization game = Localization.instance;
            if (game == null)
            {
                return;
            }
            string selected = game.GetSelectedLanguage();
            foreach (LocalizationConfig config in Localizations.Where(c => c.Language == "English")
                         .Concat(Localizations.Where(c => c.Language == selected && selected != "English")))
            {
                foreach (KeyValuePair<string, string> word in config.Translations)
                {
                    game.AddWord(word.Key.TrimStart('$'), word.Value);
                }
            }
        }
    }

    /// <summary>Console commands: a line typed at the game console whose first word names one runs it with the other words.</summary>
    public class CommandManager
    {
        private static CommandManager _instance;

        public static CommandManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CommandManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public List<ConsoleCommand> CustomCommands { get; } = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                return;
            }
            if (CustomCommands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase)))
            {
                Logger.LogWarning("Console command " + cmd.Name + " already added.");
                return;
            }
            CustomCommands.Add(cmd);
            // Into the game's own command table, as Jotunn does: a cheat runs only with devcommands on.
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, (terminal, args) =>
            {
                try
                {
                    cmd.Run(args);
                }
                catch (Exception e)
                {
                    Logger.LogError("Console command " + cmd.Name + " failed: " + e);
                }
            }, cmd.IsCheat);
        }
    }

    /// <summary>Custom RPCs; this one process is server and client both, so a package reaches its handler here.</summary>
    public class NetworkManager
    {
        private static NetworkManager _instance;

        public static NetworkManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NetworkManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public List<CustomRPC> CustomRPCs { get; } = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            CustomRPC existing = CustomRPCs.FirstOrDefault(r => r.Name == name);
            if (existing != null)
            {
                Logger.LogWarning("RPC " + name + " already added.");
                return existing;
            }
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            CustomRPCs.Add(rpc);
            return rpc;
        }
    }

    /// <summary>Custom skills: each gets a SkillType of its own, from its identifier.</summary>
    public class SkillManager
    {
        private static SkillManager _instance;

        public static SkillManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SkillManager();
                    Main.EnsureHooks();
                }
                return _instance;
            }
        }

        public Dictionary<Skills.SkillType, SkillConfig> CustomSkills { get; } = new Dictionary<Skills.SkillType, SkillConfig>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier))
            {
                Logger.LogError("Custom skill has no identifier; not added.");
                return (Skills.SkillType)0;
            }
            Skills.SkillType type = skillConfig.UID;
            if (CustomSkills.ContainsKey(type))
            {
                Logger.LogWarning("Custom skill " + skillConfig.Identifier + " already added.");
                return type;
            }
            CustomSkills[type] = skillConfig;
            return type;
        }

        internal void AddDefinitions(Skills skills)
        {
            foreach (KeyValuePair<Skills.SkillType, SkillConfig> skill in CustomSkills)
            {
                if (!skills.m_skills.Any(d => d.m_skill == skill.Key))
                {
                    skills.m_skills.Add(new Skills.SkillDef
                    {
                        m_skill = skill.Key,
                        m_description = skill.Value.Description,
                        m_increseStep = skill.Value.IncreaseStep,
                    });
                }
            }
        }
    }

    /// <summary>Icons rendered from prefabs. Rendering is not rebuilt: the sprite is a blank of the asked size, named after the prefab.</summary>
    public class RenderManager
    {
        private static RenderManager _instance;
        private readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        /// <summary>The angle an item icon is rendered from.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public static RenderManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RenderManager();
                }
                return _instance;
            }
        }

        /// <summary>Renders the request's target and hands the sprite to the callback.</summary>
        public void EnqueueRender(RenderRequest renderRequest, Action<Sprite> callback)
        {
            if (renderRequest == null || renderRequest.Target == null)
            {
                callback?.Invoke(null);
                return;
            }
            // Rotation and ParticleSimulationTime are never read in this stub, so they neither
            // change the blank sprite nor its cache key, while Jotunn renders the target from that
            // rotation after simulating its particles.
            string key = renderRequest.Target.name + "@" + renderRequest.Width + "x" + renderRequest.Height;
            if (!renderRequest.UseCache || !_cache.TryGetValue(key, out Sprite sprite) || sprite == null)
            {
                var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
                sprite = Sprite.Create(texture, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
                sprite.name = renderRequest.Target.name;
                _cache[key] = sprite;
            }
            // The callback runs before EnqueueRender returns. Jotunn instead queues the request
            // and calls back once the render is done on a later frame.
            callback?.Invoke(sprite);
        }

        public class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation = Quaternion.identity;
            public int Width = 128;
            public int Height = 128;
            public bool UseCache;
            /// <summary>Seconds of particle simulation before the shot; negative renders without particles.</summary>
            public float ParticleSimulationTime = 5f;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }
}
