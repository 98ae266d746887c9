// Stand-in for Valheim (assembly_valheim.dll): fishing, the leviathan marker and the game camera.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Marks a leviathan's back; only the type is looked for.</summary>
public class Leviathan : MonoBehaviour
{
}

/// <summary>A fish: every few seconds it nibbles the nearest float in the water within its range.</summary>
public class Fish : MonoBehaviour
{
    public static List<Fish> s_allInstances = new List<Fish>();

    public string m_name = "";
    public float m_range = 5f;

    public ZNetView m_nview;

    private float m_nibbleTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }

        m_nibbleTimer -= Time.fixedDeltaTime;
        if (m_nibbleTimer > 0f)
        {
            return;
        }

        m_nibbleTimer = 5f;
        // Any float that lies in the water within range gets the nibble, whatever bait it carries,
        // and the fish itself never moves. In the game, a fish swims about and toward a float, and
        // it only bites the baits it is set to take.
        foreach (FishingFloat floating in FishingFloat.s_allInstances)
        {
            if (floating.IsInWater() && Vector3.Distance(floating.transform.position, transform.position) < m_range
                && floating.m_nview != null && floating.m_nview.IsValid())
            {
                floating.m_nview.InvokeRPC("RPC_Nibble", m_nview.GetZDO().m_uid);
                return;
            }
        }
    }
}

/// <summary>A visible line between rod and float; only its slack is kept.</summary>
public class LineConnect : MonoBehaviour
{
    public float m_slack;

    public void SetSlack(float slack)
    {
        m_slack = slack;
    }
}

/// <summary>
///     The float a fishing rod casts: it flies until it lands, a fish nibbles it, and holding the attack
///     reels it in, hooking a fish that has just nibbled and landing it at the rod.
/// </summary>
public class FishingFloat : MonoBehaviour, IProjectile
{
    public static List<FishingFloat> s_allInstances = new List<FishingFloat>();

    private static readonly int s_baitKey = "Bait".GetStableHashCode();

    public float m_maxDistance = 30f;
    public float m_pullLineSpeed = 1f;
    public float m_pullLineSpeedMaxSkill = 2f;
    public float m_pullStaminaUse = 10f;
    public float m_pullStaminaUseMaxSkillMultiplier = 0.2f;
    public float m_nibbleForce = 10f;
    public EffectList m_nibbleEffect = new EffectList();
    public EffectList m_lineBreakEffect = new EffectList();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public LineConnect m_rodLine;
    public Character m_owner;
    public ItemDrop.ItemData m_ammo;
    public Vector3 m_vel = Vector3.zero;
    public Fish m_nibbler;
    public Fish m_catch;
    public float m_nibbleTime = -100f;
    public float m_fishingSkillImproveTimer;
    public bool m_baitConsumed;

    private string m_bait = "";
    private float m_msgTime = -100f;

    public void Awake()
    {
        s_allInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_rodLine = GetComponent<LineConnect>();
        if (m_rodLine == null)
        {
            m_rodLine = gameObject.AddComponent<LineConnect>();
        }

        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<ZDOID>("RPC_Nibble", RPC_Nibble);
        }
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_ammo = ammo;
        m_bait = ammo != null && ammo.m_dropPrefab != null ? ammo.m_dropPrefab.name : "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(s_baitKey, m_bait);
        }
    }

    public string GetTooltipString(int itemQuality)
    {
        return "";
    }

    public string GetBait()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_baitKey, m_bait) : m_bait;
    }

    public Character GetOwner()
    {
        return m_owner;
    }

    /// <summary>The rod's tip on the angler (a child named "_RodTop"), else his right hand, else the angler.</summary>
    public Transform GetRodTop(Character owner)
    {
        if (owner == null)
        {
            return null;
        }

        foreach (Transform child in owner.GetComponentsInChildren<Transform>())
        {
            if (child.name == "_RodTop")
            {
                return child;
            }
        }

        Humanoid humanoid = owner as Humanoid;
        if (humanoid != null && humanoid.m_visEquipment != null && humanoid.m_visEquipment.m_rightHand != null)
        {
            return humanoid.m_visEquipment.m_rightHand;
        }

        return owner.transform;
    }

    /// <summary>At or under the surface, where the ground lies below the water.</summary>
    public bool IsInWater()
    {
        if (ZoneSystem.instance == null)
        {
            return false;
        }

        float water = ZoneSystem.instance.m_waterLevel;
        bool known = ZoneSystem.instance.GetGroundHeight(transform.position, out float ground);
        return transform.position.y <= water + 0.05f && (!known || ground < water);
    }

    /// <summary>Tells the angler; an unprioritized message waits a second after the last one.</summary>
    public void Message(string msg, bool prioritized = false)
    {
        if (!prioritized && Time.time - m_msgTime < 1f)
        {
            return;
        }

        m_msgTime = Time.time;
        if (m_owner != null)
        {
            m_owner.Message(MessageHud.MessageType.Center, msg);
        }
    }

    /// <summary>A fish bites: the float dips and, for a moment, a pull hooks that fish.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID)
    {
        if (m_catch != null || Time.time - m_nibbleTime < 5f)
        {
            return;
        }

        Fish fish = null;
        foreach (Fish candidate in Fish.s_allInstances)
        {
            if (candidate.m_nview != null && candidate.m_nview.IsValid() && candidate.m_nview.GetZDO().m_uid.Equals(fishID))
            {
                fish = candidate;
            }
        }

        if (fish == null)
        {
            return;
        }

        m_nibbler = fish;
        m_nibbleTime = Time.time;
        m_nibbleEffect.Create(transform.position, Quaternion.identity, transform, 1f);
        if (m_body != null)
        {
            m_body.AddForce(Vector3.down * m_nibbleForce, ForceMode.VelocityChange);
        }
    }

    /// <summary>Puts the fish in the angler's inventory (or at his feet) and names the catch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Catch(Fish fish, Character owner)
    {
        string message = "$msg_fishing_catched " + fish.m_name;
        Humanoid humanoid = owner as Humanoid;
        ItemDrop drop = fish.GetComponent<ItemDrop>();
        if (humanoid != null && drop != null && humanoid.GetInventory().AddItem(drop.m_itemData.Clone()))
        {
            if (fish.m_nview != null && fish.m_nview.IsValid())
            {
                fish.m_nview.Destroy();
            }
            else
            {
                Destroy(fish.gameObject);
            }
        }
        else if (owner != null)
        {
            fish.transform.position = owner.transform.position + Vector3.up;
        }

        if (owner != null)
        {
            owner.Message(MessageHud.MessageType.Center, message);
        }

        return message;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner()))
        {
            return;
        }

        float dt = Time.fixedDeltaTime;
        if (m_owner == null || m_owner.IsDead())
        {
            Remove();
            return;
        }

        if (m_vel.sqrMagnitude > 0f)
        {
            Fly(dt);
            return;
        }

        Transform rod = GetRodTop(m_owner);
        Vector3 toRod = rod.position - transform.position;
        toRod.y = 0f;
        if (toRod.magnitude > m_maxDistance)
        {
            Message("$msg_fishing_linebroke", true);
            m_lineBreakEffect.Create(transform.position, Quaternion.identity);
            Remove();
            return;
        }

        Player player = m_owner as Player;
        bool pulling = player != null && player.m_attackHold;
        m_rodLine.SetSlack(pulling ? 0f : 0.5f);
        if (!pulling)
        {
            return;
        }

        if (m_catch == null && m_nibbler != null && Time.time - m_nibbleTime < 1f)
        {
            m_catch = m_nibbler;
            m_baitConsumed = true;
            Message("$msg_fishing_hooked", true);
        }

        float skill = m_owner.GetSkillFactor(Skills.SkillType.Fishing);
        m_owner.UseStamina(Mathf.Lerp(m_pullStaminaUse, m_pullStaminaUse * m_pullStaminaUseMaxSkillMultiplier, skill) * dt);
        float reel = Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, skill) * dt;
        transform.position = transform.position + toRod.normalized * Mathf.Min(reel, toRod.magnitude);
        if (m_catch != null)
        {
            m_catch.transform.position = transform.position;
        }

        m_fishingSkillImproveTimer += dt * (m_catch != null ? 2f : 1f);
        if (m_fishingSkillImproveTimer > 1f)
        {
            m_fishingSkillImproveTimer = 0f;
            m_owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        }

        if (toRod.magnitude - reel < 2f)
        {
            if (m_catch != null)
            {
                Catch(m_catch, m_owner);
            }
            else
            {
                ReturnBait();
            }

            Remove();
        }
    }

    /// <summary>The cast: falls along its velocity until it meets the water or the ground.</summary>
    private void Fly(float dt)
    {
        m_vel += Vector3.down * 9.81f * dt;
        Vector3 next = transform.position + m_vel * dt;
        float ground = 0f;
        bool haveGround = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out ground);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
        float floor = Mathf.Max(haveGround ? ground : 0f, water);
        if (next.y <= floor)
        {
            next.y = floor;
            m_vel = Vector3.zero;
        }

        transform.position = next;
    }

    private void ReturnBait()
    {
        if (m_baitConsumed || m_ammo == null)
        {
            return;
        }

        m_baitConsumed = true;
        Humanoid humanoid = m_owner as Humanoid;
        if (humanoid != null)
        {
            humanoid.GetInventory().AddItem(m_ammo);
        }
    }

    private void Remove()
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

/// <summary>The camera behind the local player, at its distance along his look.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 16f;
    public float m_cameraShake;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        m_cameraShake = Mathf.Max(0f, m_cameraShake - dt);
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Vector3 look = player.GetLookDir();
        transform.rotation = Quaternion.LookRotation(look);
        transform.position = player.GetEyePoint() - look * m_distance;
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (distance < range)
        {
            m_cameraShake = Mathf.Max(m_cameraShake, strength * (1f - distance / range));
        }
    }
}
