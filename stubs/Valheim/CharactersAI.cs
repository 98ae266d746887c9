// Stand-in for Valheim (assembly_valheim.dll): creature AI, taming and saddles, with plain straight-line steering.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A piece a monster may pick as its target; only the type is kept.</summary>
public class StaticTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    /// <summary>
    /// These avoid and afraid flags are stored but never read in this stub, so fire and land never
    /// change a creature's steering or make it flee; Valheim's BaseAI uses them when steering and
    /// fleeing.
    /// </summary>
    public bool m_avoidLand;
    public bool m_avoidFire;
    public bool m_afraidOfFire;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tamable;
    public bool m_alerted;
    public float m_timeSinceHurt = 99999f;
    public Character m_lastAttacker;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
    }

    public void FixedUpdate()
    {
        if (m_character == null)
        {
            m_character = GetComponent<Character>();
        }

        if (m_character == null || m_character.IsDead())
        {
            return;
        }

        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>True on the peer that runs this creature's brain.</summary>
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        return m_nview == null || (m_nview.IsValid() && m_nview.IsOwner());
    }

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_lastAttacker = attacker;
        SetAlerted(true);
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    /// <summary>Tamed creatures side with players; a wild animal takes everyone for a threat, nobody hunts animals; otherwise factions differ.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }

        Character.Faction factionA = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction factionB = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        if (factionA == factionB)
        {
            return false;
        }

        return factionA == Character.Faction.AnimalsVeg || factionB != Character.Faction.AnimalsVeg;
    }

    /// <summary>The closest living enemy within view range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        // In this stub the nearest living enemy within view range is picked by distance alone,
        // ignoring sight lines and hearing; Valheim's BaseAI also requires that the creature can
        // see or hear the target.
        Character closest = null;
        float best = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }

            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                closest = other;
            }
        }

        return closest;
    }

    /// <summary>Keeps near <paramref name="go"/>: stops within 3 m, runs when further than 10 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f)
        {
            StopMoving();
        }
        else
        {
            MoveTo(dt, go.transform.position, 0f, distance > 10f);
        }
    }

    /// <summary>Walks straight toward the point; true once within <paramref name="dist"/> of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        if (!m_character.IsFlying() && !m_character.IsSwimming())
        {
            delta.y = 0f;
        }

        if (delta.magnitude <= Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }

        MoveTowards(delta.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir = dir.normalized;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        m_character.SetLookDir(dir);
    }

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = -transform.forward;
        }

        MoveTowards(away.normalized, true);
        return true;
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    public void LookAt(Vector3 point)
    {
        Vector3 dir = point - m_character.GetEyePoint();
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_character.SetLookDir(dir.normalized);
        }
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetPatrolPoint()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
            m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, transform.position);
        }
    }

    public void ResetPatrolPoint()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
        }
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = transform.position;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().GetBool(ZDOVars.s_patrol, false))
        {
            return false;
        }

        point = m_nview.GetZDO().GetVec3(ZDOVars.s_patrolPoint, transform.position);
        return true;
    }
}

public class MonsterAI : BaseAI
{
    /// <summary>
    /// Neither flag is read anywhere in this stub: no player hunting starts and no static target is
    /// ever chosen, so m_targetStatic is only ever cleared. In Valheim's MonsterAI,
    /// m_attackPlayerObjects lets monsters attack player-built pieces.
    /// </summary>
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public ItemDrop m_consumeTarget;
    public GameObject m_follow;
    /// <summary>
    /// Nothing in this stub ever sets this flag, so a creature sleeps only if a caller sets the
    /// field, and then never wakes. Valheim's MonsterAI wakes sleeping creatures on noise, on being
    /// hurt, or when a target comes near.
    /// </summary>
    public bool m_sleeping;
    public System.Action<ItemDrop> m_onConsumedItem;

    private float m_attackTimer;

    public override void Awake()
    {
        base.Awake();
        m_consumeItems = new List<ItemDrop>(m_consumeItems ?? new List<ItemDrop>());
    }

    /// <summary>
    ///     Eats what it likes when hungry, fights the nearest enemy with its weapon, or follows whoever
    ///     it follows, or stands at its patrol point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        if (m_sleeping || (m_tamable != null && m_tamable.HaveRider()))
        {
            return true;
        }

        if (UpdateConsumeItem(dt))
        {
            return true;
        }

        if (m_character.IsTamed() && m_follow == null)
        {
            RestoreFollow();
        }

        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            m_targetCreature = null;
        }

        if (m_targetCreature == null)
        {
            m_targetCreature = FindEnemy();
        }

        m_attackTimer -= dt;
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            FightTarget(dt);
            return true;
        }

        SetAlerted(false);
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }

        if (GetPatrolPoint(out Vector3 patrol))
        {
            MoveTo(dt, patrol, 2f, false);
            return true;
        }

        // With no target, follow target or patrol point, the creature stands still in this stub;
        // Valheim's MonsterAI lets idle creatures roam randomly around their spawn area.
        StopMoving();
        return true;
    }

    private void FightTarget(float dt)
    {
        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        float range = weapon != null && weapon.m_shared.m_aiAttackRange > 0f ? weapon.m_shared.m_aiAttackRange : 2f;
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius();
        if (distance > range)
        {
            MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            return;
        }

        StopMoving();
        LookAt(m_targetCreature.GetCenterPoint());
        if (humanoid != null && m_attackTimer <= 0f && humanoid.StartAttack(m_targetCreature, false))
        {
            m_attackTimer = weapon.m_shared.m_aiAttackInterval;
        }
    }

    /// <summary>A hungry tameable walks to the nearest food it likes and eats it.</summary>
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0 || m_tamable == null || !m_tamable.IsHungry())
        {
            m_consumeTarget = null;
            return false;
        }

        if (m_consumeTarget == null)
        {
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
            if (m_consumeTarget == null)
            {
                return false;
            }
        }

        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            return true;
        }

        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        if (m_onConsumedItem != null)
        {
            m_onConsumedItem(eaten);
        }

        ZNetView view = eaten.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.Destroy();
        }
        else
        {
            Destroy(eaten.gameObject);
        }

        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop closest = null;
        float best = maxRange;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, maxRange, ~0))
        {
            ItemDrop drop = collider != null ? collider.GetComponentInParent<ItemDrop>() : null;
            if (drop == null || !CanConsume(drop))
            {
                continue;
            }

            float distance = Vector3.Distance(drop.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                closest = drop;
            }
        }

        return closest;
    }

    private bool CanConsume(ItemDrop drop)
    {
        foreach (ItemDrop liked in m_consumeItems)
        {
            if (liked != null && liked.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name)
            {
                return true;
            }
        }

        return false;
    }

    private void RestoreFollow()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        string name = m_nview.GetZDO().GetString(ZDOVars.s_follow, "");
        if (name.Length == 0)
        {
            return;
        }

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerName() == name)
            {
                m_follow = player.gameObject;
                return;
            }
        }
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && IsEnemy(m_character, attacker))
        {
            SetTarget(attacker);
        }
    }

    public void SetTarget(Character attacker)
    {
        if (attacker == null)
        {
            return;
        }

        m_targetCreature = attacker;
        m_targetStatic = null;
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }
}

public class AnimalAI : BaseAI
{
    /// <summary>Runs from whoever hurt it for a while after the hurt, otherwise stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        if (m_lastAttacker != null && m_timeSinceHurt < 20f)
        {
            Flee(dt, m_lastAttacker.transform.position);
            return true;
        }

        // This stub's animal flees only from its last attacker and otherwise stands still;
        // Valheim's AnimalAI also flees from enemies it senses and wanders about when calm.
        SetAlerted(false);
        StopMoving();
        return true;
    }

    public override Character GetTargetCreature()
    {
        return m_lastAttacker != null && m_timeSinceHurt < 20f ? m_lastAttacker : null;
    }
}

public class Tameable : MonoBehaviour
{
    private static readonly int s_lastFeedingKey = "TameLastFeeding".GetStableHashCode();

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public EffectList m_tamedEffect = new EffectList();
    public EffectList m_sootheEffect = new EffectList();
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    /// <summary>
    /// Both unsummon settings are stored but never read in this stub, so a summoned creature is
    /// never removed for straying from its owner or after its owner logs out, as Valheim's Tameable
    /// does.
    /// </summary>
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public Skills.SkillType m_levelUpOwnerSkill = Skills.SkillType.None;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    public string m_tameText = "$hud_tamelove";

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public float m_lastPetTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }

        if (m_monsterAI != null)
        {
            m_monsterAI.m_onConsumedItem += OnConsumedItem;
        }

        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        if (m_saddle != null)
        {
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
            SetSaddle(HaveSaddle());
        }

        InvokeRepeating("TamingUpdate", 3f, 3f);
    }

    /// <summary>Every 3 s on the owner: a fed, wild creature comes closer to tame, and is tamed at the end.</summary>
    public void TamingUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsTamed())
        {
            return;
        }

        if (IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted()))
        {
            return;
        }

        DecreaseRemainingTime(3f);
        if (GetRemainingTime() <= 0f)
        {
            Tame();
        }
        else
        {
            m_sootheEffect.Create(transform.position, transform.rotation);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        float remaining = GetRemainingTime() - time;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, remaining));
    }

    public float GetRemainingTime()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;
    }

    public int GetTameness()
    {
        return (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsTamed())
        {
            return;
        }

        if (m_monsterAI != null)
        {
            m_monsterAI.MakeTame();
        }
        else
        {
            m_character.SetTamed(true);
        }

        m_tamedEffect.Create(transform.position, transform.rotation);
        Player closest = Player.GetClosestPlayer(transform.position, 30f);
        if (closest != null)
        {
            closest.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
        }
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return false;
        }

        long last = m_nview.GetZDO().GetLong(s_lastFeedingKey, 0L);
        return (Now() - new System.DateTime(last)).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (IsHungry())
        {
            m_sootheEffect.Create(transform.position, transform.rotation);
        }

        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_lastFeedingKey, Now().Ticks);
        }
    }

    private static System.DateTime Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTime() : System.DateTime.UtcNow;
    }

    // ----- hover and use --------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid() || m_character == null)
        {
            return "";
        }

        string text = m_character.m_name;
        if (m_character.IsTamed())
        {
            text += " ( $hud_tame, " + GetStatusString() + " )";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
            return Localization.instance.Localize(text);
        }

        int tameness = GetTameness();
        text += tameness <= 0
            ? " ( $hud_wild, " + GetStatusString() + " )"
            : " ( $hud_tameness  " + tameness + "%, " + GetStatusString() + " )";
        return Localization.instance.Localize(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted())
        {
            return "$hud_tamefrightened";
        }

        if (IsHungry())
        {
            return "$hud_tamehungry";
        }

        return m_character != null && m_character.IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        string species = Localization.instance.Localize(m_character != null ? m_character.m_name : "");
        if (m_character == null || !m_character.IsTamed() || m_nview == null || !m_nview.IsValid())
        {
            return species;
        }

        string name = m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
        return name.Length > 0 ? name : species;
    }

    /// <summary>Pets a tamed creature; a commandable one follows or stays on the petting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || hold || alt || m_character == null || !m_character.IsTamed())
        {
            return false;
        }

        if (Time.time - m_lastPetTime <= 1f)
        {
            return false;
        }

        m_lastPetTime = Time.time;
        m_petEffect.Create(transform.position, transform.rotation);
        if (m_commandable)
        {
            Command(user);
        }
        else
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " " + m_tameText);
        }

        return true;
    }

    /// <summary>Saddles a tamed creature with its saddle item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || item == null || m_character == null || !m_character.IsTamed())
        {
            return false;
        }

        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name)
        {
            return false;
        }

        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }

        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    /// <summary>Follow the commanding player, or stay where it is if it already follows him.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        Player player = null;
        foreach (Player candidate in Player.GetAllPlayers())
        {
            if (candidate.GetZDOID().Equals(characterID))
            {
                player = candidate;
            }
        }

        if (player == null || m_monsterAI == null)
        {
            return;
        }

        if (m_monsterAI.GetFollowTarget() == player.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            }

            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
            }
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            }

            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
            }
        }
    }

    // ----- saddle ---------------------------------------------------------------------------------

    public bool HaveSaddle()
    {
        return m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
    }

    public bool HaveRider()
    {
        return m_saddle != null && m_saddle.HaveValidUser();
    }

    public void SetSaddle(bool enabled)
    {
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(enabled);
        }
    }

    public void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && !HaveSaddle())
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        }
    }

    public void RPC_SetSaddle(long sender, bool enabled)
    {
        SetSaddle(enabled);
    }

    /// <summary>Takes the saddle off and throws its item toward the user.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle())
        {
            return false;
        }

        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        SpawnSaddle(userPoint - transform.position);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        if (m_saddleItem == null)
        {
            return;
        }

        GameObject dropped = Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        Rigidbody body = dropped.GetComponent<Rigidbody>();
        if (body == null)
        {
            return;
        }

        Vector3 up = Vector3.up;
        if (flyDirection.magnitude > 0.1f)
        {
            flyDirection.y = 0f;
            up += flyDirection.normalized;
        }

        body.AddForce(up * m_dropItemVel, ForceMode.VelocityChange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (HaveSaddle() && m_dropSaddleOnDeath)
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
            SetSaddle(false);
            SpawnSaddle(Vector3.zero);
        }
    }
}

/// <summary>A saddle: a player attaches to it and steers the tamed creature, which spends the saddle's stamina.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed
    {
        NoChange,
        Stop,
        Walk,
        Run
    }

    private static readonly int s_staminaKey = "stamina".GetStableHashCode();

    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public float m_drownDamage = 20f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;
    public Vector3 m_hoverOffset = Vector3.zero;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public Vector3 m_controlDir = Vector3.zero;
    public Speed m_speed = Speed.Stop;
    public float m_staminaRegenTimer;
    public float m_drownDamageTimer;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
        m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        m_nview.Register<Vector3, int>("Controls", RPC_Controls);
    }

    /// <summary>On the owner: drives the creature from the rider's controls, and spends and regains stamina.</summary>
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null)
        {
            return;
        }

        float dt = Time.fixedDeltaTime;
        UpdateStamina(dt);
        UpdateDrown(dt);
        if (!HaveValidUser())
        {
            return;
        }

        if (m_controlDir.sqrMagnitude > 0.0001f)
        {
            Vector3 flat = new Vector3(m_controlDir.x, 0f, m_controlDir.z);
            if (flat.sqrMagnitude > 0.0001f)
            {
                m_character.SetLookDir(flat.normalized);
            }
        }

        bool run = m_speed == Speed.Run && GetStamina() > 0f;
        if (m_speed == Speed.Walk || m_speed == Speed.Run)
        {
            m_character.SetMoveDir(m_character.transform.forward);
            m_character.SetRun(run);
            if (run)
            {
                UseStamina((m_character.IsSwimming() ? m_swimStaminaDrain : m_runStaminaDrain) * dt);
            }
        }
        else
        {
            m_character.SetMoveDir(Vector3.zero);
            m_character.SetRun(false);
        }
    }

    // ----- use ------------------------------------------------------------------------------------

    /// <summary>Asks the owner for control (mount), or with <paramref name="alt"/> takes the saddle off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || !InUseDistance(character) || m_character == null || !m_character.IsTamed())
        {
            return false;
        }

        Player player = character as Player;
        if (player == null)
        {
            return false;
        }

        if (alt)
        {
            m_nview.InvokeRPC("RemoveSaddle", character.transform.position);
            return true;
        }

        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return m_tambable != null && m_tambable.UseItem(user, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!InUseDistance(Player.m_localPlayer))
        {
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        }

        return Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return Localization.instance.Localize(m_hoverText);
    }

    private bool InUseDistance(Humanoid human)
    {
        Transform point = m_attachPoint != null ? m_attachPoint : transform;
        return human != null && Vector3.Distance(human.transform.position, point.position) < m_maxUseRange;
    }

    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (m_nview.IsOwner() && !HaveValidUser() && m_tambable != null)
        {
            m_tambable.DropSaddle(userPoint);
        }
    }

    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }

        bool granted = !HaveValidUser() || GetUser() == playerID;
        if (granted)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            m_controlDir = Vector3.zero;
            m_speed = Speed.Stop;
        }

        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (m_nview.IsOwner() && GetUser() == playerID)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
            m_controlDir = Vector3.zero;
            m_speed = Speed.Stop;
        }
    }

    /// <summary>The local player gets the reins, and sits on the attach point.</summary>
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        player.StartDoodadControl(this);
        if (m_attachPoint != null)
        {
            player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset);
        }
    }

    public long GetUser()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;
    }

    /// <summary>A user is set and that player is still at the saddle.</summary>
    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L)
        {
            return false;
        }

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.GetPlayerID() == user)
            {
                return InUseDistance(player);
            }
        }

        return false;
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    // ----- IDoodadController ----------------------------------------------------------------------

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
        }
    }

    /// <summary>Turns the rider's input into a heading and a speed, sent to the creature's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Speed speed = Speed.NoChange;
        if (run && moveDir.z > 0.5f)
        {
            speed = Speed.Run;
        }
        else if (moveDir.z > 0.5f || autoRun)
        {
            speed = Speed.Walk;
        }
        else if (moveDir.z < -0.5f || block)
        {
            speed = Speed.Stop;
        }

        Vector3 heading = new Vector3(lookDir.x, 0f, lookDir.z);
        if (Mathf.Abs(moveDir.x) > 0.5f)
        {
            heading = Quaternion.AngleAxis(moveDir.x * 45f, Vector3.up) * heading;
        }

        m_nview.InvokeRPC("Controls", heading.normalized, (int)speed);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }

        m_controlDir = rideDir;
        if ((Speed)rideSpeed != Speed.NoChange)
        {
            m_speed = (Speed)rideSpeed;
        }
    }

    public Component GetControlledComponent()
    {
        return m_character;
    }

    public bool IsValid()
    {
        return this != null && isActiveAndEnabled && m_character != null && !m_character.IsDead();
    }

    // ----- stamina --------------------------------------------------------------------------------

    public float GetStamina()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_staminaKey, GetMaxStamina()) : GetMaxStamina();
    }

    public void SetStamina(float stamina)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_staminaKey, stamina);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v == 0f)
        {
            return;
        }

        SetStamina(Mathf.Max(0f, GetStamina() - v));
        m_staminaRegenTimer = 1f;
    }

    /// <summary>After a second without use, stamina comes back faster the emptier it is; slower when hungry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || m_character.InAttack() || m_character.IsSwimming())
        {
            return;
        }

        float stamina = GetStamina();
        float max = GetMaxStamina();
        if (stamina < max)
        {
            float regen = m_tambable != null && m_tambable.IsHungry() ? m_staminaRegenHungry : m_staminaRegen;
            regen += (1f - stamina / max) * regen;
            SetStamina(Mathf.Min(max, stamina + regen * dt));
        }
    }

    /// <summary>A swimming mount spends stamina, and with none left takes drowning damage each second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDrown(float dt)
    {
        if (!m_character.IsSwimming())
        {
            return;
        }

        UseStamina(m_swimStaminaDrain * dt);
        if (GetStamina() > 0f)
        {
            return;
        }

        m_drownDamageTimer += dt;
        if (m_drownDamageTimer < 1f)
        {
            return;
        }

        m_drownDamageTimer = 0f;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.CeilToInt(m_drownDamage);
        hit.m_point = m_character.GetCenterPoint();
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Drowning;
        m_character.Damage(hit);
        m_drownEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }
}
