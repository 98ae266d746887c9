// Stand-in for Valheim (assembly_valheim.dll): items, inventories, containers, the object database and effect lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>Every item prefab, recipe and status effect of the game, by name hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB m_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance => m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    /// <summary>Takes over the items, recipes and effects of another database (the game does this when a world loads).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null)
            {
                m_itemByHash[item.name.GetStableHashCode()] = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null)
        {
            return item;
        }
        // Items added to the list after the last update are found too.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = candidate;
                return candidate;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        List<ItemDrop> found = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith, StringComparison.Ordinal))
            {
                found.Add(drop);
            }
        }
        return found;
    }
}

/// <summary>An item lying in the world; its data is kept in its ZDO.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed,
            OneHanded,
            TwoHandedClub,
            Bow,
            Shield,
            Torch,
            LeftTorch,
            Atgeir,
            TwoHandedAxe,
            FishingRod,
            Crossbow,
            Knives,
            Staves,
            Greatsword,
            MagicItem,
            DualAxes,
            Feaster,
            Scythe
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_equipDuration = 1f;
            public PieceTable m_buildPieces;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public string m_ammoType = "";
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch;
        }

        public bool HavePrimaryAttack()
        {
            return m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            return m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);
        }

        /// <summary>The item's description with its quality, stack, weight and food values, as $tokens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool hideExtra)
        {
            // The text built here covers only the description, quality, stack, weight, food and
            // durability; the game's tooltip shows more, such as a weapon's damage values.
            StringBuilder text = new StringBuilder();
            text.Append(item.m_shared.m_description);
            text.Append('\n');
            if (item.m_shared.m_maxQuality > 1 && !crafting)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            if (item.m_shared.m_maxStackSize > 1)
            {
                int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_stack: <color=orange>{0}/{1}</color>", stack, item.m_shared.m_maxStackSize);
            }
            text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_weight: <color=orange>{0:0.0}</color>", item.GetWeight());
            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_health: <color=#ff8080ff>{0}</color>", item.m_shared.m_food);
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_stamina: <color=#ffff80ff>{0}</color>", item.m_shared.m_foodStamina);
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_eitr: <color=#9090ffff>{0}</color>", item.m_shared.m_foodEitr);
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_duration: <color=orange>{0}s</color>", item.m_shared.m_foodBurnTime);
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_food_regen: <color=orange>{0} hp/tick</color>", item.m_shared.m_foodRegen);
            }
            if (item.m_shared.m_useDurability && !hideExtra)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "\n$item_durability: <color=orange>{0:0}/{1:0}</color>", item.m_durability, item.GetMaxDurability(qualityLevel));
            }
            return text.ToString();
        }

        /// <summary>Writes the per-item state (not the shared data) after the drop prefab's name.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads what <see cref="Save(ZPackage)"/> wrote; the shared data comes from the drop prefab in the ObjectDB.</summary>
        public static void Load(ZPackage pkg, ItemData data, int version)
        {
            string prefabName = pkg.ReadString();
            data.m_stack = pkg.ReadInt();
            data.m_durability = pkg.ReadSingle();
            data.m_quality = pkg.ReadInt();
            data.m_variant = pkg.ReadInt();
            data.m_crafterID = pkg.ReadLong();
            data.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            data.m_customData.Clear();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                data.m_customData[key] = pkg.ReadString();
            }
            data.m_worldLevel = pkg.ReadInt();
            data.m_pickedUp = pkg.ReadBool();

            GameObject prefab = ObjectDB.instance != null && prefabName.Length > 0 ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                data.m_dropPrefab = prefab;
                data.m_shared = drop.m_itemData.m_shared;
            }
        }
    }

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;

    /// <summary>
    /// Links to its prefab in the ObjectDB (whose shared data all items of that kind share), then takes the stored
    /// state from its ZDO or writes its own there.
    /// </summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        GameObject byName = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (byName != null)
        {
            m_itemData.m_dropPrefab = byName;
            ItemDrop prefabDrop = byName.GetComponent<ItemDrop>();
            if (prefabDrop != null && prefabDrop != this)
            {
                m_itemData.m_shared = prefabDrop.m_itemData.m_shared;
            }
        }
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (m_nview.GetZDO().m_ints.ContainsKey("stack".GetStableHashCode()))
        {
            Load();
        }
        else if (m_nview.IsOwner())
        {
            Save();
        }
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            SaveToZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            LoadFromZDO(m_itemData, m_nview.GetZDO());
        }
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("durability", itemData.m_durability);
        zdo.Set("stack", itemData.m_stack);
        zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant);
        zdo.Set("crafterID", itemData.m_crafterID);
        zdo.Set("crafterName", itemData.m_crafterName);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i, pair.Value);
            i++;
        }
        zdo.Set("worldLevel", itemData.m_worldLevel);
        zdo.Set("pickedUp", itemData.m_pickedUp);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
        int count = zdo.GetInt("dataCount", 0);
        itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
        }
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool("pickedUp", itemData.m_pickedUp);
    }

    /// <summary>A freshly spawned item takes the world level and is written to its ZDO.</summary>
    public static void OnCreateNew(GameObject go, bool pickedUp = false)
    {
        ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
        if (item == null)
        {
            return;
        }
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.m_itemData.m_pickedUp = pickedUp;
        item.Save();
    }
}

/// <summary>A grid of item slots: adds (stacking onto like items first), counts and removes.</summary>
public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public bool HaveEmptySlot()
    {
        return m_inventory.Count < m_width * m_height;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
            {
                return item;
            }
        }
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
            {
                for (int x = 0; x < m_width; x++)
                {
                    if (GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize)
            {
                return item;
            }
        }
        return null;
    }

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
            {
                space += item.m_shared.m_maxStackSize - item.m_stack;
            }
        }
        return space;
    }

    /// <summary>
    /// Stacks onto like items first; what is left goes into an empty slot as this item. Returns false when not all
    /// of it fitted (the item then holds what is left).
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool added;
        if (item.m_shared.m_maxStackSize > 1)
        {
            added = true;
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null)
                {
                    break;
                }
                int moved = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
                free.m_stack += moved;
                item.m_stack -= moved;
            }
            if (item.m_stack > 0)
            {
                added = PlaceInEmptySlot(item);
            }
        }
        else
        {
            added = PlaceInEmptySlot(item);
        }
        Changed();
        return added;
    }

    private bool PlaceInEmptySlot(ItemDrop.ItemData item)
    {
        Vector2i pos = FindEmptySlot(true);
        if (pos.x < 0)
        {
            return false;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item) ? item : null;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int room = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool ContainsItemByName(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                return true;
            }
        }
        return false;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
                && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        return RemoveItem(item, 1);
    }

    /// <summary>Takes <paramref name="amount"/> items of that name, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        List<ItemDrop.ItemData> matching = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                matching.Add(item);
            }
        }
        matching.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matching)
        {
            if (amount <= 0)
            {
                break;
            }
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }

    public void Changed(bool updateWeight = true, bool notify = true)
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            item.Save(pkg);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
        }
    }

    /// <summary>Replaces the contents with what <see cref="Save"/> wrote; items whose prefab is unknown are left out.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            ItemDrop.ItemData.Load(pkg, item, Version.Item.Current);
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            if (item.m_dropPrefab != null)
            {
                m_inventory.Add(item);
            }
        }
        Changed();
    }
}

/// <summary>
/// Vagon has no members in this stub, whereas the game's class of this name is the cart that
/// players pull and load.
/// </summary>
public class Vagon : MonoBehaviour
{
}

/// <summary>A chest: its inventory lives in its ZDO, saved by the owner on every change.</summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public ZNetView m_rootObjectOverride;
    public Vagon m_wagon;
    public Piece m_piece;
    public ZNetView m_nview;
    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public uint m_lastRevision = uint.MaxValue;
    [NonSerialized]
    public bool m_loading;
    [NonSerialized]
    public bool m_inUse;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
            Load();
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsOwner()
    {
        return m_nview != null && m_nview.IsOwner();
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
        if (m_open != null && m_closed != null)
        {
            m_open.SetActive(inUse);
            m_closed.SetActive(!inUse);
        }
    }

    /// <summary>A private chest opens only for the one who built it.</summary>
    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Private:
                return m_piece == null || m_piece.GetCreator() == playerID;
            default:
                return true;
        }
    }

    /// <summary>Asks the chest's owner to open it, when the guard stones allow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            return true;
        }
        long playerID = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    /// <summary>On the owner: a chest not in use opens for the asker, who becomes its owner (an absent owner never answers).</summary>
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        if (!CheckAccess(playerID) || IsInUse())
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_cantopen");
            }
            return;
        }
        m_nview.GetZDO().SetOwner(uid);
        Load();
        SetInUse(true);
        m_openEffects.Create(transform.position, transform.rotation);
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this);
        }
    }

    public void OnContainerChanged()
    {
        if (m_loading || !IsOwner())
        {
            return;
        }
        Save();
    }

    public void Save()
    {
        ZDO zdo = m_nview.GetZDO();
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetBase64());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reloads the inventory when the ZDO changed since it was last read or written.</summary>
    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
        {
            return;
        }
        string data = zdo.GetString(ZDOVars.s_items, "");
        if (!string.IsNullOrEmpty(data))
        {
            m_loading = true;
            m_inventory.Load(new ZPackage(data));
            m_loading = false;
        }
        m_lastRevision = zdo.DataRevision;
    }
}

/// <summary>Prefabs spawned together at a place: an effect is created, optionally attached and scaled.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns the enabled effects; sound effects remember the object that made them.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1,
        ZDOID soundEffectCreator = default(ZDOID))
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null)
            {
                continue;
            }
            if (effect.m_variant >= 0 && variant >= 0 && effect.m_variant != variant)
            {
                continue;
            }
            Quaternion rotation = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, rotation);
            if (effect.m_scale)
            {
                go.transform.localScale = go.transform.localScale * scale;
            }
            if (effect.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }
            ZSFX sfx = go.GetComponent<ZSFX>();
            if (sfx != null && !soundEffectCreator.IsNone())
            {
                sfx.SetSoundEffectCreator(soundEffectCreator);
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}

/// <summary>What something drops: a number of rolls over weighted entries.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty()
    {
        return m_drops.Count == 0;
    }

    public List<GameObject> GetDropList()
    {
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool)
            {
                total += drop.m_weight;
            }
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = pool[pool.Count - 1];
            float sum = 0f;
            foreach (DropData drop in pool)
            {
                sum += drop.m_weight;
                if (pick <= sum)
                {
                    chosen = drop;
                    break;
                }
            }
            int stack = Math.Max(1, UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1));
            for (int s = 0; s < stack; s++)
            {
                result.Add(chosen.m_item);
            }
            if (m_oneOfEach)
            {
                pool.Remove(chosen);
            }
        }
        return result;
    }
}
