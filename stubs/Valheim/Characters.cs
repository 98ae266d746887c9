// Stand-in for Valheim (assembly_valheim.dll): creatures, humanoids and players, with plain health, movement and equipment.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player steers while attached to it (a saddle, a ship's helm).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);

    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);

    Component GetControlledComponent();

    bool IsValid();
}

/// <summary>Where a character's held items hang; only the attach points are kept.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss
    }

    public static List<Character> s_characters = new List<Character>();

    private static readonly int s_levelKey = "level".GetStableHashCode();
    private static readonly int s_tamedKey = "tamed".GetStableHashCode();
    private static readonly int s_deadKey = "dead".GetStableHashCode();
    private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 2f;
    public float m_jumpForce = 10f;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_staggerDamageFactor = 0.4f;
    public bool m_flying;
    public Transform m_eye;
    public Transform m_head;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public System.Action m_onDeath;
    public System.Action<int> m_onLevelSet;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;

    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_run;
    public Vector3 m_pushForce = Vector3.zero;
    public Vector3 m_groundTiltNormal = Vector3.up;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_dead;
    public float m_staggerDamage;
    public float m_staggerTimer;

    // Health held here while the character has no ZDO to keep it in.
    private float m_healthValue = -1f;
    private float m_maxHealthValue = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;

        ZDO zdo = Zdo();
        if (zdo == null)
        {
            return;
        }

        m_level = zdo.GetInt(s_levelKey, m_level);
        if (m_nview.IsOwner() && !IsPlayer() && zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f)
        {
            SetupMaxHealth();
        }

        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The owner's step: effects, stagger, walking, ground tilt, then death.</summary>
    public virtual void CustomFixedUpdate(float dt)
    {
        if (!IsOwner() || IsDead())
        {
            return;
        }

        m_seman.Update(dt);
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }

        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - m_staggerDamage * dt);
        UpdateWalking(dt);
        UpdateGroundTilt(dt);
        CheckDeath();
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
        {
            if (character != null && Vector3.Distance(character.transform.position, point) < radius)
            {
                characters.Add(character);
            }
        }
    }

    // ----- health ---------------------------------------------------------------------------------

    public float GetHealth()
    {
        float fallback = m_healthValue >= 0f ? m_healthValue : GetMaxHealth();
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetFloat(ZDOVars.s_health, fallback) : fallback;
    }

    public void SetHealth(float health)
    {
        if (health < 0f)
        {
            health = 0f;
        }

        m_healthValue = health;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_health, health);
        }
    }

    public float GetMaxHealth()
    {
        float fallback = m_maxHealthValue >= 0f ? m_maxHealthValue : GetMaxHealthBase() * m_level;
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetFloat(ZDOVars.s_maxHealth, fallback) : fallback;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealthValue = health;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_maxHealth, health);
        }

        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetMaxHealthBase()
    {
        return m_health;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        SetMaxHealth(GetMaxHealthBase() * GetLevel());
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }

        if (IsOwner())
        {
            RPC_Heal(0L, hp, showText);
        }
        else
        {
            m_nview.InvokeRPC("RPC_Heal", hp, showText);
        }
    }

    /// <summary>
    /// The showText argument is ignored in this stub, which only raises health to at most the
    /// maximum; the game shows the healed amount as floating text when it is set.
    /// </summary>
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!IsOwner() || IsDead())
        {
            return;
        }

        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }

        m_level = level;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(s_levelKey, level);
        }

        SetupMaxHealth();
        if (m_onLevelSet != null)
        {
            m_onLevelSet(m_level);
        }
    }

    // ----- damage and death -----------------------------------------------------------------------

    /// <summary>Sends the hit to whoever owns this character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null)
        {
            return;
        }

        if (IsOwner())
        {
            RPC_Damage(0L, hit);
        }
        else
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !IsOwner() || IsDead())
        {
            return;
        }

        Character attacker = hit.GetAttacker();
        BaseAI ai = GetBaseAI();
        if (ai != null)
        {
            ai.OnDamaged(hit.GetTotalDamage(), attacker);
        }

        m_seman.OnDamaged(hit, attacker);
        // Damage is reduced here only by armor from status-effect mods; the game also applies the
        // character's damage modifiers (resistances) and blocking before health is taken.
        float armor = 0f;
        m_seman.ModifyArmorMods(ref armor);
        hit.ApplyArmor(armor);

        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect effect = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            if (effect != null)
            {
                effect.SetAttacker(attacker);
            }
        }

        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier);
        ApplyDamage(hit, true, true);
    }

    /// <summary>Takes the hit's total off the health; death follows in <see cref="CheckDeath"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (hit == null || IsDead())
        {
            return;
        }

        // The showDamageText argument is ignored in this stub; the game shows the damage number
        // over the character when it is set.
        float total = hit.GetTotalDamage();
        SetHealth(GetHealth() - total);
        if (triggerEffects && total > 0f)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead())
        {
            return;
        }

        if (GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>Marks the character dead; a creature then leaves the world (its drops and saddle hang on m_onDeath).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (IsDead())
        {
            return;
        }

        m_dead = true;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(s_deadKey, true);
        }

        m_deathEffects.Create(transform.position, transform.rotation, transform);
        if (m_onDeath != null)
        {
            m_onDeath();
        }

        if (IsPlayer())
        {
            m_seman.RemoveAllStatusEffects(true);
            Message(MessageHud.MessageType.Center, "$msg_youdied");
            return;
        }

        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public bool IsDead()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool(s_deadKey, m_dead) : m_dead;
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    private void AddStaggerDamage(float damage)
    {
        if (damage <= 0f || m_staggerDamageFactor <= 0f)
        {
            return;
        }

        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerDamage = 0f;
            m_staggerTimer = 1f;
            if (m_zanim != null)
            {
                m_zanim.SetTrigger("stagger");
            }
        }
    }

    // ----- movement -------------------------------------------------------------------------------

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetLookDir(Vector3 dir, float goalTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    /// <summary>Moves the character along its move direction at walk, run or swim speed, plus any push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        bool swimming = IsSwimming();
        float speed = swimming ? m_swimSpeed : m_run ? m_runSpeed : m_speed;
        Vector3 move = m_moveDir;
        if (!m_flying && !swimming)
        {
            move.y = 0f;
        }

        Vector3 velocity = move * speed + m_pushForce;
        if (m_body != null)
        {
            m_body.linearVelocity = new Vector3(velocity.x, m_body.linearVelocity.y, velocity.z);
        }

        if (velocity.sqrMagnitude > 0f)
        {
            transform.position = transform.position + velocity * dt;
        }

        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(5f * dt));
        if (m_zanim != null)
        {
            m_zanim.SetFloat(s_forwardSpeed, move.magnitude * speed);
        }

        Vector3 flat = m_lookDir;
        flat.y = 0f;
        if (flat.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(flat.normalized);
        }
    }

    /// <summary>The tilt normal eases toward the ground's normal (up on the flat ground, up off it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundTilt(float dt)
    {
        // This stub never samples the ground and always eases the normal toward straight up; the
        // game follows the ground's normal for characters that tilt with the terrain.
        m_groundTiltNormal = Vector3.Lerp(m_groundTiltNormal, Vector3.up, Mathf.Clamp01(10f * dt));
    }

    public void ForceJump(Vector3 force, bool effects = true)
    {
        if (m_body != null)
        {
            m_body.linearVelocity = force;
        }
    }

    public void TakeOff()
    {
        m_flying = true;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public bool IsOnGround()
    {
        return !m_flying && !IsSwimming() && transform.position.y <= GroundHeight() + 0.1f;
    }

    public bool IsSwimming()
    {
        if (m_flying || ZoneSystem.instance == null)
        {
            return false;
        }

        return ZoneSystem.instance.m_waterLevel - transform.position.y > m_swimDepth;
    }

    public bool InInterior()
    {
        return transform.position.y > 3000f;
    }

    /// <summary>The ship whose collider the character's feet are in, if any.</summary>
    public Ship GetStandingOnShip()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, 0.3f, ~0))
        {
            if (collider == null || collider.transform.IsChildOf(transform))
            {
                continue;
            }

            Ship ship = collider.GetComponentInParent<Ship>();
            if (ship != null)
            {
                return ship;
            }
        }

        return null;
    }

    private float GroundHeight()
    {
        float height = 0f;
        if (ZoneSystem.instance != null && !ZoneSystem.instance.GetGroundHeight(transform.position, out height))
        {
            height = 0f;
        }

        return height;
    }

    // ----- what the character is ----------------------------------------------------------------

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public bool IsTamed()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool(s_tamedKey, m_tamed) : m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(s_tamedKey, tamed);
        }
    }

    public virtual bool CanMove()
    {
        return !IsDead() && !IsStaggering();
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return true;
    }

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual bool HaveEitr(float amount = 0f)
    {
        return true;
    }

    public virtual void UseEitr(float eitr)
    {
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public BaseAI GetBaseAI()
    {
        if (m_baseAI == null)
        {
            m_baseAI = GetComponent<BaseAI>();
        }

        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0f;
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? m_collider.bounds.center : transform.position;
    }

    public Vector3 GetHeadPoint()
    {
        return m_head != null ? m_head.position : GetEyePoint();
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : GetCenterPoint();
    }

    private bool IsOwner()
    {
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }
}

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [System.Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();

    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    public Attack m_previousAttack;
    public bool m_blocking;

    private List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_equipmentStatusEffects = new List<StatusEffect>();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public void Start()
    {
        if (!IsPlayer())
        {
            GiveDefaultItems();
        }
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_currentAttack == null || IsDead())
        {
            return;
        }

        // The animation event that releases a swing is the next step after it starts; the step after that ends it.
        if (!m_currentAttack.IsTriggered())
        {
            OnAttackTrigger();
        }
        else
        {
            m_currentAttack.Stop();
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems ?? new GameObject[0])
        {
            GiveDefaultItem(prefab);
        }

        GiveRandom(m_randomWeapon);
        GiveRandom(m_randomArmor);
        GiveRandom(m_randomShield);
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            foreach (GameObject prefab in set != null && set.m_items != null ? set.m_items : new GameObject[0])
            {
                GiveDefaultItem(prefab);
            }
        }

        foreach (RandomItem item in m_randomItems ?? new RandomItem[0])
        {
            if (item != null && Random.value <= item.m_chance)
            {
                GiveDefaultItem(item.m_prefab);
            }
        }
    }

    private void GiveRandom(GameObject[] prefabs)
    {
        if (prefabs != null && prefabs.Length > 0)
        {
            GiveDefaultItem(prefabs[Random.Range(0, prefabs.Length)]);
        }
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null)
        {
            return;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.AddItem(item))
        {
            return;
        }

        if (!item.IsWeapon() || m_rightItem == null)
        {
            EquipItem(item, false);
        }
    }

    // ----- equipment ------------------------------------------------------------------------------

    /// <summary>Puts the item in its slot (by item type) and applies its equip status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }

        if (IsItemEquiped(item))
        {
            return true;
        }

        if (!m_inventory.ContainsItem(item))
        {
            return false;
        }

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }

        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }

        if (m_rightItem == item)
        {
            m_rightItem = null;
        }

        if (m_leftItem == item)
        {
            m_leftItem = null;
        }

        if (m_chestItem == item)
        {
            m_chestItem = null;
        }

        if (m_legItem == item)
        {
            m_legItem = null;
        }

        if (m_helmetItem == item)
        {
            m_helmetItem = null;
        }

        if (m_shoulderItem == item)
        {
            m_shoulderItem = null;
        }

        if (m_utilityItem == item)
        {
            m_utilityItem = null;
        }

        if (m_trinketItem == item)
        {
            m_trinketItem = null;
        }

        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
    }

    private bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem;
    }

    /// <summary>What the others see held: the right hand's item, by its prefab's name, in the ZDO.</summary>
    private void SetupVisEquipment()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            // Only the right-hand item is published here, as a hash in the ZDO; the game passes
            // every equipment slot (left hand, chest, legs, helmet, shoulder, utility and more) to
            // VisEquipment.
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0);
        }
    }

    /// <summary>Keeps on the SEMan exactly the equip effects of what is worn.</summary>
    private void UpdateEquipmentStatusEffects()
    {
        if (m_seman == null)
        {
            return;
        }

        List<StatusEffect> wanted = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            StatusEffect effect = item != null ? item.m_shared.m_equipStatusEffect : null;
            if (effect != null && !wanted.Exists(e => e.NameHash() == effect.NameHash()))
            {
                wanted.Add(effect);
            }
        }

        foreach (StatusEffect old in m_equipmentStatusEffects)
        {
            if (!wanted.Exists(e => e.NameHash() == old.NameHash()))
            {
                m_seman.RemoveStatusEffect(old.NameHash(), true);
            }
        }

        foreach (StatusEffect effect in wanted)
        {
            if (!m_seman.HaveStatusEffect(effect.NameHash()))
            {
                m_seman.AddStatusEffect(effect);
            }
        }

        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.AddRange(wanted);
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }

        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }

        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    // ----- attacks --------------------------------------------------------------------------------

    /// <summary>Starts the current weapon's primary or secondary attack, paying its cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || !CanMove())
        {
            return false;
        }

        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null)
        {
            return false;
        }

        Attack source = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
        {
            return false;
        }

        Attack attack = source.Clone();
        if (!attack.Start(this, weapon, target))
        {
            return false;
        }

        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null)
        {
            m_currentAttack.OnAttackTrigger();
        }
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public override bool IsBlocking()
    {
        return m_blocking && !InAttack();
    }

    public bool IsDrawingBow()
    {
        return m_currentAttack != null && m_currentAttack.m_bowDraw;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain()
        {
            return m_time < m_item.m_shared.m_foodBurnTime / 2f;
        }
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NeedCultivated
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    private static readonly int s_playerIdKey = "playerID".GetStableHashCode();
    private static readonly int s_playerNameKey = "playerName".GetStableHashCode();
    private static readonly RaycastHit[] s_hoverHits = new RaycastHit[32];

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 1f;
    public float m_maxInteractDistance = 5f;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<Food> m_foods = new List<Food>();
    public Skills m_skills;
    public IDoodadController m_doodadController;
    public bool m_attached;
    public bool m_attachedToShip;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset;
    public string m_attachAnimation = "";
    public bool m_teleporting;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public float m_stamina;
    public float m_maxStamina;
    public float m_eitr;
    public float m_maxEitr;
    public float m_staminaRegenTimer;
    public float m_eitrRegenTimer;
    public float m_maxAirAltitude = -10000f;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public int m_placeRayMask;
    public int m_interactMask;
    public GameObject m_hovering;
    public Character m_hoveringCreature;

    private long m_playerID;
    private string m_playerName = "";
    private float m_foodUpdateTimer;
    private float m_foodRegenTimer;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_customData = new Dictionary<string, string>();
        m_foods = new List<Food>();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }

        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        UpdateFood(0f, true);
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        if (m_localPlayer == null && (m_nview == null || (m_nview.IsValid() && m_nview.IsOwner())))
        {
            m_localPlayer = this;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void Update()
    {
        if (this != m_localPlayer || IsDead())
        {
            return;
        }

        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (IsDead())
        {
            return;
        }

        UpdateAttach();
        if (m_doodadController != null && !m_doodadController.IsValid())
        {
            StopDoodadControl();
        }

        if (m_attack)
        {
            m_attack = false;
            StartAttack(null, false);
        }

        if (m_secondaryAttack)
        {
            m_secondaryAttack = false;
            StartAttack(null, true);
        }

        UpdateFood(dt, false);
        UpdateStats(dt);
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }

        return closest;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_playerIdKey, playerID);
            m_nview.GetZDO().Set(s_playerNameKey, m_playerName);
        }
    }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_playerIdKey, m_playerID) : m_playerID;
    }

    public string GetPlayerName()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerNameKey, m_playerName) : m_playerName;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    // ----- controls -------------------------------------------------------------------------------

    /// <summary>
    ///     The input of one frame. While steering a doodad the movement goes to it, and a jump, attack
    ///     or dodge lets go of it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            if (jump || attack || secondaryAttack || dodge)
            {
                StopDoodadControl();
                jump = false;
                attack = false;
                secondaryAttack = false;
            }
            else
            {
                m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
                movedir = Vector3.zero;
            }
        }

        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block || blockHold;
        m_run = run || autoRun;
        if (jump && IsOnGround() && CanMove())
        {
            ForceJump(Vector3.up * m_jumpForce * (HaveStamina() ? 1f : m_jumpForceTiredFactor));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanMove()
    {
        if (m_teleporting || IsAttached() || m_doodadController != null)
        {
            return false;
        }

        return base.CanMove();
    }

    /// <summary>The nearest thing under the camera's aim within reach, and the creature it belongs to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : m_eye != null ? m_eye : transform;
        int count = Physics.RaycastNonAlloc(aim.position, aim.forward, s_hoverHits, 50f, m_interactMask);
        float best = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = s_hoverHits[i];
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= best)
            {
                continue;
            }

            if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance)
            {
                continue;
            }

            best = hit.distance;
            hover = hit.collider.gameObject;
        }

        if (hover != null)
        {
            hoverCreature = hover.GetComponentInParent<Character>();
        }
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    // ----- attaching and doodads ------------------------------------------------------------------

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        if (m_attached || attachPoint == null)
        {
            return;
        }

        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, true);
        }

        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
        }
    }

    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }

        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }

        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, false);
        }

        m_attached = false;
        m_attachedToShip = false;
        m_attachPoint = null;
    }

    private void UpdateAttach()
    {
        if (!m_attached)
        {
            return;
        }

        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }

        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public bool IsAttachedToShip()
    {
        return m_attached && m_attachedToShip;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid())
            {
                m_doodadController.OnUseStop(this);
            }

            m_doodadController = null;
        }

        AttachStop();
    }

    public Ship GetControlledShip()
    {
        return m_doodadController != null && m_doodadController.IsValid() ? m_doodadController.GetControlledComponent() as Ship : null;
    }

    // ----- stamina, eitr, food, skills --------------------------------------------------------------

    public override bool HaveStamina(float amount = 0f)
    {
        return m_stamina > amount;
    }

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f)
        {
            return;
        }

        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public override bool HaveEitr(float amount = 0f)
    {
        return m_eitr > amount;
    }

    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f)
        {
            return;
        }

        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && !InAttack())
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }

        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && !InAttack())
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * dt);
        }
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (item == null)
        {
            return false;
        }

        foreach (Food food in m_foods)
        {
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain())
                {
                    return true;
                }

                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }

                return false;
            }
        }

        if (m_foods.Count < 3 || m_foods.Exists(f => f.CanEatAgain()))
        {
            return true;
        }

        if (showMessages)
        {
            Message(MessageHud.MessageType.Center, "$msg_isfull");
        }

        return false;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false))
        {
            return false;
        }

        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null && m_foods.Count >= 3)
        {
            food = m_foods.Find(f => f.CanEatAgain());
            m_foods.Remove(food);
            food = null;
        }

        if (food == null)
        {
            food = new Food();
            m_foods.Add(food);
        }

        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    /// <summary>Burns food down each second, sets max health, stamina and eitr from it, and heals by its regen.</summary>
    private void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            if (!forceUpdate)
            {
                m_foodUpdateTimer -= 1f;
                foreach (Food food in m_foods)
                {
                    food.m_time -= 1f;
                }

                m_foods.RemoveAll(f => f.m_time <= 0f);
            }

            float health = m_baseHP;
            float stamina = m_baseStamina;
            float eitr = 0f;
            foreach (Food food in m_foods)
            {
                health += food.m_health;
                stamina += food.m_stamina;
                eitr += food.m_eitr;
            }

            SetMaxHealth(health);
            m_maxStamina = stamina;
            m_maxEitr = eitr;
            m_stamina = Mathf.Min(m_stamina, m_maxStamina);
            m_eitr = Mathf.Min(m_eitr, m_maxEitr);
        }

        m_foodRegenTimer += dt;
        if (m_foodRegenTimer >= 10f)
        {
            m_foodRegenTimer = 0f;
            float regen = 0f;
            foreach (Food food in m_foods)
            {
                regen += food.m_item.m_shared.m_foodRegen;
            }

            if (regen > 0f && GetHealth() < GetMaxHealth())
            {
                Heal(regen, true);
            }
        }
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    // ----- crafting and building ------------------------------------------------------------------

    /// <summary>True when the inventory holds every resource of the recipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int itemWorldLevel)
    {
        if (recipe == null || recipe.m_item == null)
        {
            return false;
        }

        // The discover and itemWorldLevel arguments are ignored, and no crafting station is
        // checked; this stub only counts inventory items against each resource's amount, while the
        // game also requires the recipe's crafting station.
        return HaveResources(recipe.m_resources, qualityLevel);
    }

    private bool HaveResources(Piece.Requirement[] resources, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in resources ?? new Piece.Requirement[0])
        {
            if (requirement.m_resItem != null
                && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Puts the ghost where the camera aims and decides whether the piece may stand there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            return;
        }

        m_placementStatus = PlacementStatus.Invalid;
        Transform aim = GameCamera.instance != null ? GameCamera.instance.transform : m_eye != null ? m_eye : transform;
        if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, m_placeRayMask) || hit.collider == null)
        {
            return;
        }

        m_placementGhost.transform.position = hit.point;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (piece == null)
        {
            m_placementStatus = PlacementStatus.Valid;
            return;
        }

        Heightmap heightmap = hit.collider.GetComponentInParent<Heightmap>();
        bool terrain = heightmap != null;
        WearNTear wood = hit.collider.GetComponentInParent<WearNTear>();
        if (piece.m_cultivatedGroundOnly && (!terrain || !heightmap.IsCultivated(hit.point)))
        {
            m_placementStatus = PlacementStatus.NeedCultivated;
            return;
        }

        if ((piece.m_groundOnly || piece.m_groundPiece || piece.m_vegetationGroundOnly) && !terrain)
        {
            return;
        }

        if (piece.m_notOnWood && wood != null && wood.m_materialType == WearNTear.MaterialType.Wood)
        {
            return;
        }

        m_placementStatus = PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }

        if (!HaveResources(piece.m_resources, 1))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }

        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        foreach (Piece.Requirement requirement in piece.m_resources ?? new Piece.Requirement[0])
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(1));
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null)
        {
            placedPiece.SetCreator(GetPlayerID());
        }
    }
}
