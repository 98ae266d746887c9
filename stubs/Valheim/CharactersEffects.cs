// Stand-in for Valheim (assembly_valheim.dll): status effects on characters, and skills that level with use.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A timed or lasting effect on a character; the game's own effects and the mod's derive from it.</summary>
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    public Character m_character;
    public float m_time;

    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }

        return m_nameHash;
    }

    public StatusEffect Clone()
    {
        return (StatusEffect)MemberwiseClone();
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (character != null)
        {
            m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
        }
    }

    public virtual void SetAttacker(Character attacker)
    {
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public virtual void Stop()
    {
        if (m_character != null)
        {
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
        }
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual string GetIconText()
    {
        return m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual void ModifyArmorMods(ref float armor)
    {
    }

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
    }

    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }

    public virtual void ModifyStaminaRegen(ref float staminaRegen)
    {
    }

    public void ResetTime()
    {
        m_time = 0f;
    }

    public float GetRemaningTime()
    {
        return m_ttl - m_time;
    }
}

/// <summary>A harpoon line: the struck character is reeled toward the thrower, who pays stamina, until it breaks.</summary>
public class SE_Harpooned : StatusEffect
{
    public float m_pullSpeed = 5f;
    public float m_breakDistance = 4f;
    public float m_maxDistance = 30f;
    public float m_staminaDrain = 10f;

    public Character m_attacker;
    public bool m_broken;
    public float m_baseDistance = 999999f;

    public override void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
        m_time = 0f;
        if (attacker == null || m_character == null)
        {
            return;
        }

        if (m_character.IsBoss())
        {
            m_broken = true;
            return;
        }

        float distance = Vector3.Distance(attacker.transform.position, m_character.transform.position);
        if (distance > m_maxDistance)
        {
            attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_targettoofar");
            m_broken = true;
            return;
        }

        m_baseDistance = distance;
        attacker.Message(MessageHud.MessageType.Center, m_character.m_name + " $msg_harpoon_harpooned");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_attacker == null || m_character == null || m_broken)
        {
            return;
        }

        Vector3 toward = m_attacker.transform.position - m_character.transform.position;
        float distance = toward.magnitude;
        float slack = distance - m_baseDistance;
        if (slack > 0f && m_character.GetStandingOnShip() == null && !m_character.IsAttached())
        {
            m_character.transform.position = m_character.transform.position + toward.normalized * Mathf.Min(slack, m_pullSpeed * dt);
            m_attacker.UseStamina(m_staminaDrain * dt);
        }

        if (slack > m_breakDistance)
        {
            m_broken = true;
            m_attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_linebroke");
        }

        if (!m_attacker.HaveStamina())
        {
            m_broken = true;
            m_attacker.Message(MessageHud.MessageType.Center, "$msg_harpoon_released");
        }
    }

    public override bool IsDone()
    {
        return base.IsDone() || m_broken || m_attacker == null || (m_time > 2f && (m_attacker.IsBlocking() || m_attacker.InAttack()));
    }
}

/// <summary>The wisplight's effect: a ball that follows its wearer.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;

    public GameObject m_ballInstance;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab != null && character != null)
        {
            m_ballInstance = Instantiate(m_ballPrefab, character.GetCenterPoint() + Vector3.up, Quaternion.identity);
        }
    }

    public override void Stop()
    {
        base.Stop();
        if (m_ballInstance != null)
        {
            Destroy(m_ballInstance);
            m_ballInstance = null;
        }
    }
}

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    public Character m_character;
    /// <summary>
    /// This stub stores the view but never uses it, so effects live only in the local list below,
    /// unlike Valheim, which registers a remote call on the character's view for adding status
    /// effects.
    /// </summary>
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>
    ///     Adds a copy of the effect; one already there is refreshed in place instead (its time reset and
    ///     its level set) when <paramref name="resetTime"/> asks for it.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null)
        {
            return null;
        }

        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
                existing.SetLevel(itemLevel, skillLevel);
            }

            return null;
        }

        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        added.Setup(m_character);
        added.SetLevel(itemLevel, skillLevel);
        return added;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0 || ObjectDB.instance == null)
        {
            return null;
        }

        return AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null)
        {
            return false;
        }

        m_statusEffects.Remove(effect);
        effect.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            m_statusEffects.Remove(effect);
            effect.Stop();
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect != null && effect.NameHash() == nameHash)
            {
                return effect;
            }
        }

        return null;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    /// <summary>Ticks every effect and drops the ones that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
                effect.Stop();
            }
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyAttack(skill, ref hitData);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    public void ModifyArmorMods(ref float armor)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyArmorMods(ref armor);
        }
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
        }

        if (minZero && drain < 0f)
        {
            drain = 0f;
        }
    }

    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float usage, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifySwimStaminaUsage(baseStaminaUse, ref usage);
        }

        if (minZero && usage < 0f)
        {
            usage = 0f;
        }
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyStaminaRegen(ref staminaMultiplier);
        }
    }
}

/// <summary>A player's skills: each rises in level as it is used.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        ElementalMagic = 9,
        Fishing = 104
    }

    [System.Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.None;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds to the progress; true when that made a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f)
            {
                return false;
            }

            m_accumulator += m_info.m_increseStep * factor;
            float next = Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < next)
            {
                return false;
            }

            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public void Awake()
    {
        m_player = GetComponent<Player>();
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill))
        {
            return skill;
        }

        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }

        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level);
        }
    }
}
