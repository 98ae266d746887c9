// Stand-in for Valheim (assembly_valheim.dll): hits, damage, attacks, projectiles, area hits and creature drops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>One blow: its damage by type, where and which way it lands, and who dealt it.</summary>
public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Drowning
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalStaggerDamage()
        {
            return m_blunt + m_slash + m_pierce + m_lightning;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>Armor takes its value off a big blow, and scales a small one down further.</summary>
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f)
            {
                return;
            }

            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_spirit;
            if (total <= 0f)
            {
                return;
            }

            float left = ac < total / 2f ? total - ac : Mathf.Clamp01(total / (ac * 4f)) * total;
            float factor = left / total;
            m_blunt *= factor;
            m_slash *= factor;
            m_pierce *= factor;
            m_fire *= factor;
            m_frost *= factor;
            m_lightning *= factor;
            m_spirit *= factor;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public float m_skillLevel;
    public int m_itemLevel;
    public HitType m_hitType = HitType.Undefined;

    // The attacker itself, for one without a ZDO to be found by.
    private Character m_attackerCharacter;

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter != null)
        {
            return m_attackerCharacter;
        }

        if (m_attacker.IsNone())
        {
            return null;
        }

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != null && character.GetZDOID().Equals(m_attacker))
            {
                return character;
            }
        }

        return null;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }
}

/// <summary>What a spawned attack object does when an attack, projectile or area releases it.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);

    string GetTooltipString(int itemQuality);
}

/// <summary>A weapon's attack: it costs stamina or eitr to start, and on its trigger swings or looses projectiles.</summary>
[System.Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Projectile
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackHitNoise = 30f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public bool m_bowDraw;
    public bool m_requiresReload;
    public GameObject m_spawnOnTrigger;

    [System.NonSerialized]
    public Humanoid m_character;
    [System.NonSerialized]
    public ItemDrop.ItemData m_weapon;
    [System.NonSerialized]
    public ItemDrop.ItemData m_ammoItem;
    [System.NonSerialized]
    public Character m_target;

    private bool m_triggered;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>Pays the attack's stamina and eitr; false when the attacker has too little.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_triggered = false;

        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            return false;
        }

        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr))
        {
            return false;
        }

        m_ammoItem = null;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = FindAmmo(character, weapon);
            if (m_ammoItem == null)
            {
                character.Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
                return false;
            }
        }

        character.UseStamina(stamina);
        character.UseEitr(eitr);
        if (character.m_zanim != null && m_attackAnimation.Length > 0)
        {
            character.m_zanim.SetTrigger(m_attackAnimation);
        }

        return true;
    }

    private static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            bool ammo = type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable || type == ItemDrop.ItemData.ItemType.Consumable;
            if (item != weapon && ammo && item.m_shared.m_ammoType == weapon.m_shared.m_ammoType && item.m_stack > 0)
            {
                return item;
            }
        }

        return null;
    }

    private float GetAttackStamina()
    {
        if (m_attackStamina <= 0f)
        {
            return 0f;
        }

        float skill = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        return m_attackStamina - m_attackStamina * 0.33f * skill;
    }

    /// <summary>The eitr the attack costs, a third less at full skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        if (m_attackEitr <= 0f)
        {
            return 0f;
        }

        float skill = character != null && weapon != null ? character.GetSkillFactor(weapon.m_shared.m_skillType) : 0f;
        return m_attackEitr - m_attackEitr * 0.33f * skill;
    }

    public bool IsTriggered()
    {
        return m_triggered;
    }

    public void Stop()
    {
        m_target = null;
    }

    /// <summary>The moment the swing lands or the projectile leaves.</summary>
    public void OnAttackTrigger()
    {
        if (m_triggered || m_character == null)
        {
            return;
        }

        m_triggered = true;
        Vector3 aim = m_character.GetLookDir();
        Transform origin = m_character.transform;
        Vector3 spawnPoint = origin.position + origin.up * m_attackHeight + origin.forward * m_attackRange + origin.right * m_attackOffset;
        if (m_spawnOnTrigger != null)
        {
            GameObject spawned = Object.Instantiate(m_spawnOnTrigger, spawnPoint, Quaternion.LookRotation(origin.forward));
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, Vector3.zero, m_attackHitNoise, null, m_weapon, null);
            }
        }

        if (m_attackType == AttackType.Projectile)
        {
            FireProjectiles(spawnPoint, aim);
        }
        else
        {
            MeleeHit();
        }
    }

    private HitData NewHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages;
        hit.m_damage.Add(m_weapon.m_shared.m_damagesPerLevel, Mathf.Max(0, m_weapon.m_quality - 1));
        hit.m_pushForce = m_weapon.m_shared.m_attackForce;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillLevel = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) * 100f;
        hit.m_itemLevel = m_weapon.m_quality;
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect != null ? m_weapon.m_shared.m_attackStatusEffect.NameHash() : 0;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        if (m_character.GetSEMan() != null)
        {
            m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        }

        return hit;
    }

    /// <summary>Looses the projectiles; with ammo, one piece of it is taken and rides along (its own projectile if it has one).</summary>
    private void FireProjectiles(Vector3 spawnPoint, Vector3 aim)
    {
        ItemDrop.ItemData ammo = null;
        GameObject prefab = m_attackProjectile;
        if (m_ammoItem != null)
        {
            ammo = m_ammoItem.Clone();
            ammo.m_stack = 1;
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
            if (ammo.m_shared.m_attack != null && ammo.m_shared.m_attack.m_attackProjectile != null)
            {
                prefab = ammo.m_shared.m_attack.m_attackProjectile;
            }
        }

        if (prefab == null)
        {
            return;
        }

        float skill = m_character.GetSkillFactor(m_weapon.m_shared.m_skillType);
        float accuracy = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, skill);
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            Vector3 dir = aim.normalized;
            if (accuracy > 0f)
            {
                Vector3 axis = Vector3.Cross(dir, Vector3.up);
                dir = Quaternion.AngleAxis(Random.Range(-accuracy, accuracy), axis) * dir;
                dir = Quaternion.AngleAxis(Random.Range(-accuracy, accuracy), Vector3.up) * dir;
            }

            GameObject spawned = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            IProjectile projectile = spawned.GetComponent<IProjectile>();
            if (projectile != null)
            {
                projectile.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, NewHit(), m_weapon, ammo);
            }
        }
    }

    /// <summary>Hits whoever stands within reach in the swing's arc: anyone but players for a player, enemies for a creature.</summary>
    private void MeleeHit()
    {
        Vector3 forward = m_character.transform.forward;
        forward.y = 0f;
        HitData template = NewHit();
        foreach (Character other in new List<Character>(Character.GetAllCharacters()))
        {
            if (other == null || other == m_character || other.IsDead())
            {
                continue;
            }

            bool target = m_character.IsPlayer() ? !other.IsPlayer() : BaseAI.IsEnemy(m_character, other);
            if (!target)
            {
                continue;
            }

            Vector3 toward = other.transform.position - m_character.transform.position;
            toward.y = 0f;
            if (toward.magnitude > m_attackRange + other.GetRadius() || Vector3.Angle(forward, toward) > m_attackAngle / 2f)
            {
                continue;
            }

            HitData hit = template.Clone();
            hit.m_point = other.GetCenterPoint();
            hit.m_dir = toward.normalized;
            other.Damage(hit);
        }
    }
}

/// <summary>Flies along its velocity until it meets a collider (not another projectile), the ground or the water, then hits and may spawn its payload.</summary>
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_ttl = 4f;
    public bool m_hitFriendly;
    public bool m_noDamageFriendly;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public bool m_spawnOnCharacters = true;
    public bool m_spawnOnTerrain = true;
    public bool m_spawnOnWearNTear = true;
    public int m_statusEffectHash;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();

    public ZNetView m_nview;
    public Character m_owner;
    public Vector3 m_vel = Vector3.zero;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public float m_hitNoise;
    public bool m_didHit;

    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private List<Collider> m_passed = new List<Collider>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_passed = new List<Collider>();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null && hitData.m_statusEffectHash == 0)
        {
            hitData.m_statusEffectHash = m_statusEffectHash;
        }

        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }

    public void FixedUpdate()
    {
        if (m_didHit || (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())))
        {
            return;
        }

        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Remove();
            return;
        }

        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length <= 0f)
        {
            return;
        }

        Collider hitCollider = null;
        Vector3 hitPoint = from + step;
        float best = length;
        int count = Physics.RaycastNonAlloc(from, step / length, s_hits, length, ~0);
        for (int i = 0; i < count; i++)
        {
            Collider collider = s_hits[i].collider;
            if (collider == null || s_hits[i].distance > best || collider.transform.IsChildOf(transform) || m_passed.Contains(collider)
                || (m_owner != null && collider.transform.IsChildOf(m_owner.transform)) || collider.GetComponentInParent<Projectile>() != null)
            {
                continue;
            }

            best = s_hits[i].distance;
            hitCollider = collider;
            hitPoint = s_hits[i].point;
        }

        if (hitCollider != null)
        {
            transform.position = hitPoint;
            OnHit(hitCollider, hitPoint, false);
            return;
        }

        Vector3 to = from + step;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float ground) && to.y <= ground)
        {
            to.y = ground;
            transform.position = to;
            OnHit(null, to, false);
            return;
        }

        if (ZoneSystem.instance != null && to.y <= ZoneSystem.instance.m_waterLevel && from.y > ZoneSystem.instance.m_waterLevel)
        {
            to.y = ZoneSystem.instance.m_waterLevel;
            transform.position = to;
            OnHit(null, to, true);
            return;
        }

        transform.position = to;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }

    /// <summary>Damages a character it strikes (friends only when it may), spawns its payload, and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        if (m_didHit)
        {
            return;
        }

        GameObject hitObject = collider != null ? FindHitObject(collider) : null;
        Character character = hitObject != null ? hitObject.GetComponent<Character>() : null;
        bool hitCharacter = false;
        if (character != null && character != m_owner)
        {
            bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character) || (m_owner.IsPlayer() && !character.IsPlayer() && !character.IsTamed());
            if (!enemy && !m_hitFriendly)
            {
                m_passed.Add(collider);
                return;
            }

            hitCharacter = true;
            if (m_originalHitData != null && (enemy || !m_noDamageFriendly))
            {
                HitData hit = m_originalHitData.Clone();
                hit.m_point = hitPoint;
                hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
                character.Damage(hit);
            }
        }

        m_didHit = true;
        bool piece = hitObject != null && hitObject.GetComponent<WearNTear>() != null;
        bool spawn = hitCharacter ? m_spawnOnCharacters : piece ? m_spawnOnWearNTear : m_spawnOnTerrain;
        if (spawn && m_spawnOnHit != null && Random.value <= m_spawnOnHitChance)
        {
            GameObject spawned = Instantiate(m_spawnOnHit, hitPoint, transform.rotation);
            IProjectile payload = spawned.GetComponent<IProjectile>();
            if (payload != null)
            {
                payload.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
            }
        }

        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        Remove();
    }

    /// <summary>The object a collider belongs to: its character or networked root, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        Character character = collider.GetComponentInParent<Character>();
        if (character != null)
        {
            return character.gameObject;
        }

        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner())
            {
                m_nview.Destroy();
            }
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

/// <summary>An area that hits the characters inside it once per interval until its time runs out.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public float m_hitInterval = 1f;
    public float m_attackForce;
    public bool m_hitCharacters = true;
    public bool m_hitEnemy = true;
    public bool m_hitFriendly = true;
    public bool m_hitOwner;
    public bool m_attachToCaster;
    public bool m_useAttackSettings = true;
    public EffectList m_hitEffects = new EffectList();

    public ZNetView m_nview;
    public Character m_owner;
    public HitData m_hitData;

    private float m_hitTimer;
    private float m_life;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_owner == null)
        {
            m_owner = GetComponentInParent<Character>();
        }
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
            m_attackForce = hitData.m_pushForce;
        }

        if (m_attachToCaster && owner != null)
        {
            transform.SetParent(owner.transform, true);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }

    public void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }

        float dt = Time.fixedDeltaTime;
        m_hitTimer -= dt;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval;
            CheckHits();
        }

        m_life += dt;
        if (m_ttl > 0f && m_life >= m_ttl)
        {
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Destroy();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    private void CheckHits()
    {
        if (!m_hitCharacters)
        {
            return;
        }

        Vector3 center = transform.position;
        // Only characters are hit here, unlike Valheim's Aoe, which also damages building pieces
        // and other destructible objects inside its radius.
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character == null || character.IsDead() || (character == m_owner && !m_hitOwner))
            {
                continue;
            }

            if (Vector3.Distance(character.transform.position, center) > m_radius + character.GetRadius())
            {
                continue;
            }

            bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, character) || (m_owner.IsPlayer() && !character.IsPlayer() && !character.IsTamed());
            if ((enemy && !m_hitEnemy) || (!enemy && !m_hitFriendly))
            {
                continue;
            }

            HitData hit = m_hitData != null ? m_hitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_point = character.GetCenterPoint();
            Vector3 dir = character.transform.position - center;
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up;
            if (m_owner != null)
            {
                hit.SetAttacker(m_owner);
            }

            character.Damage(hit);
            m_hitEffects.Create(hit.m_point, Quaternion.identity);
        }
    }
}

/// <summary>Turns a creature's run-hit object on while it runs fast enough.</summary>
public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
    public float m_speedTreshold = 6f;

    public Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void FixedUpdate()
    {
        if (m_runDamageObject == null || m_character == null)
        {
            return;
        }

        float speed = m_character.m_moveDir.magnitude * (m_character.m_run ? m_character.m_runSpeed : m_character.m_speed);
        bool running = speed > m_speedTreshold;
        if (m_runDamageObject.activeSelf != running)
        {
            m_runDamageObject.SetActive(running);
        }
    }
}

/// <summary>What a creature leaves behind when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    public Character m_character;

    public void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    public void OnDeath()
    {
        Vector3 center = (m_character != null ? m_character.GetCenterPoint() : transform.position) + (transform.TransformPoint(m_spawnOffset) - transform.position);
        DropItems(GenerateDropList(), center, 0.5f);
    }

    /// <summary>Rolls each drop's chance and amount; a starred creature drops twice as much per star.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int levelFactor = m_character != null ? 1 << Mathf.Max(0, m_character.GetLevel() - 1) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null)
            {
                continue;
            }

            float chance = drop.m_levelMultiplier ? drop.m_chance * levelFactor : drop.m_chance;
            if (Random.value > chance)
            {
                continue;
            }

            int amount = drop.m_onePerPlayer ? Player.GetAllPlayers().Count : Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier && !drop.m_onePerPlayer)
            {
                amount *= levelFactor;
            }

            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }

        return list;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Vector3 offset = new Vector3(Random.Range(-dropArea, dropArea), 0f, Random.Range(-dropArea, dropArea));
                GameObject item = Object.Instantiate(drop.Key, centerPos + offset, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                Rigidbody body = item.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.AddForce((Vector3.up + offset).normalized * 5f, ForceMode.VelocityChange);
                }
            }
        }
    }
}

/// <summary>A death-effect body; its removal puff is what is read.</summary>
public class Ragdoll : MonoBehaviour
{
    /// <summary>
    /// Nothing here plays this effect or removes the body, unlike Valheim's Ragdoll, which after
    /// its time to live creates the remove effect and destroys itself.
    /// </summary>
    public EffectList m_removeEffect = new EffectList();
}

/// <summary>Scales a starred creature by its level's setup.</summary>
public class LevelEffects : MonoBehaviour
{
    [System.Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    public Character m_character;

    public void Start()
    {
        m_character = GetComponentInParent<Character>();
        if (m_character != null)
        {
            m_character.m_onLevelSet += SetupLevelVisualization;
            SetupLevelVisualization(m_character.GetLevel());
        }
    }

    public void SetupLevelVisualization(int level)
    {
        if (level <= 1 || m_levelSetups.Count < level - 1)
        {
            return;
        }

        LevelSetup setup = m_levelSetups[level - 2];
        transform.localScale = new Vector3(setup.m_scale, setup.m_scale, setup.m_scale);
        if (setup.m_enableObject != null)
        {
            setup.m_enableObject.SetActive(true);
        }
    }
}
