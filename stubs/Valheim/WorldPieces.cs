// Stand-in for Valheim (assembly_valheim.dll): build pieces, recipes, plants, rocks, trees, ships, terrain and the other world objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable piece: its cost, category, placement rules and who built it.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Feasts = 5,
        Food = 6,
        Meads = 7,
        Max = 8,
        All = 100
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public static List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_enabled = true;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_notOnWood;
    public bool m_vegetationGroundOnly;
    public bool m_canBeRemoved = true;
    public ZNetView m_nview;
    [NonSerialized]
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        }
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        return m_creator;
    }

    /// <summary>Spawns the recoverable resources, one stack per requirement.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement == null || requirement.m_resItem == null || !requirement.m_recover || requirement.m_amount <= 0)
            {
                continue;
            }
            GameObject go = UnityEngine.Object.Instantiate(requirement.m_resItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_stack = requirement.m_amount;
                drop.Save();
            }
        }
    }
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
}

/// <summary>Wear and support of a built piece; removing it gives back its resources.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient
    }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public float m_health = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public ZNetView m_nview;
    public Piece m_piece;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    /// <summary>Taken down with the hammer: the resources come back and the piece goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.ClaimOwnership();
        if (m_piece != null && !blockDrop)
        {
            m_piece.DropResources();
        }
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        m_nview.Destroy();
    }
}

/// <summary>A sapling: grows into one of its grown prefabs once healthy for its grow time.</summary>
public class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NotCultivated,
        TooWet
    }

    public static int m_spaceMask;
    public static int m_roofMask;
    public static Collider[] s_colliders = new Collider[30];

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public float m_growRadius = 1f;
    public float m_growRadiusVines;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public EffectList m_growEffect = new EffectList();
    public Status m_status;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spaceMask == 0)
        {
            m_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }
        if (m_roofMask == 0)
        {
            m_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L && ZNet.instance != null)
        {
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
        }
        InvokeRepeating("SUpdate", 10f, 10f);
    }

    public Status GetStatus()
    {
        return m_status;
    }

    public float GetGrowTime()
    {
        return m_growTime;
    }

    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return 0.0;
        }
        DateTime planted = new DateTime(m_nview.GetZDO().GetLong("plantTime", ZNet.instance.GetTime().Ticks));
        return (ZNet.instance.GetTime() - planted).TotalSeconds;
    }

    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (m_status == Status.Healthy && time > GetGrowTime())
        {
            Grow();
        }
    }

    /// <summary>Biome, cultivated ground, roof and space decide whether the plant is healthy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        if (timeSincePlanted < 10.0)
        {
            m_status = Status.Healthy;
            return;
        }
        Heightmap heightmap = Heightmap.FindHeightmap(transform.position);
        if (heightmap != null)
        {
            if ((heightmap.GetBiome(transform.position) & m_biome) == 0)
            {
                m_status = Status.WrongBiome;
                return;
            }
            if (m_needCultivatedGround && !heightmap.IsCultivated(transform.position))
            {
                m_status = Status.NotCultivated;
                return;
            }
        }
        if (HaveRoof())
        {
            m_status = Status.NoSun;
            return;
        }
        if (!HaveGrowSpace())
        {
            m_status = Status.NotEnoughSpace;
            return;
        }
        m_status = Status.Healthy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof()
    {
        return Physics.Raycast(transform.position, Vector3.up, out RaycastHit hit, 100f, m_roofMask);
    }

    /// <summary>Nothing solid but itself and plants not yet healthy within the grow radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveGrowSpace()
    {
        int count = Physics.OverlapSphereNonAlloc(transform.position, m_growRadius, s_colliders, m_spaceMask);
        for (int i = 0; i < count; i++)
        {
            Plant plant = s_colliders[i].GetComponent<Plant>();
            if (plant == null || (plant != this && plant.GetStatus() == Status.Healthy))
            {
                return false;
            }
        }
        return true;
    }

    public void Grow()
    {
        if (m_grownPrefabs.Length == 0)
        {
            return;
        }
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject go = UnityEngine.Object.Instantiate(grown, transform.position, rotation);
        float scale = UnityEngine.Random.Range(m_minScale, m_maxScale);
        go.transform.localScale = new Vector3(scale, scale, scale);
        m_growEffect.Create(transform.position, rotation);
        m_nview.Destroy();
    }
}

/// <summary>A cooking station: what it turns into what, and how long it takes.</summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Vine : MonoBehaviour
{
}

/// <summary>A mineable rock of several hit areas; each area keeps its health in the ZDO.</summary>
public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    public GameObject m_areaRoot;
    public Collider[] m_hitAreas = new Collider[0];
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = m_areaRoot != null ? m_areaRoot.GetComponentsInChildren<Collider>() : GetComponentsInChildren<Collider>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<HitData, int>("Hit", RPC_Hit);
            m_nview.Register<int>("Hide", RPC_Hide);
        }
    }

    public float GetHealth()
    {
        return m_health;
    }

    public Collider GetHitArea(int index)
    {
        return index >= 0 && index < m_hitAreas.Length ? m_hitAreas[index] : null;
    }

    /// <summary>The owner takes the hit off that area's health; a spent area hides and drops its items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        Collider area = GetHitArea(hitAreaIndex);
        if (area == null)
        {
            return;
        }
        string key = "Health" + hitAreaIndex;
        float health = m_nview.GetZDO().GetFloat(key, m_health);
        if (health <= 0f)
        {
            return;
        }
        m_hitEffect.Create(hit.m_point, Quaternion.identity);
        health -= hit.GetTotalDamage();
        m_nview.GetZDO().Set(key, health);
        if (health > 0f)
        {
            return;
        }
        m_destroyedEffect.Create(area.bounds.center, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "Hide", hitAreaIndex);
        foreach (GameObject drop in m_dropItems.GetDropList())
        {
            UnityEngine.Object.Instantiate(drop, hit.m_point, Quaternion.identity);
        }
        if (m_removeWhenDestroyed && AllDestroyed())
        {
            m_nview.Destroy();
        }
    }

    public void RPC_Hide(long sender, int index)
    {
        Collider area = GetHitArea(index);
        if (area != null)
        {
            area.gameObject.SetActive(false);
        }
    }

    public bool AllDestroyed()
    {
        for (int i = 0; i < m_hitAreas.Length; i++)
        {
            if (m_nview.GetZDO().GetFloat("Health" + i, m_health) > 0f)
            {
                return false;
            }
        }
        return true;
    }
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name = "";
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas = new List<HitArea>();

    public void Awake()
    {
        m_hitAreas = new List<HitArea>();
        foreach (Collider collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        }
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public bool m_picked;
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A ship: driven by its speed setting and rudder each physics step.</summary>
public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public Speed m_speed;
    public float m_rudderValue;
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_rudderSpeed = 0.5f;
    public ZNetView m_nview;
    public Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Stop", RPC_Stop);
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
        }
    }

    public void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The owner pushes the hull along its heading by the speed setting and turns it by the rudder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_body == null)
        {
            return;
        }
        // The push here is only a fixed fraction of m_sailForceFactor or m_backwardForce for each
        // speed setting, with no wind, water or buoyancy. In Valheim the sail force depends on the
        // wind.
        float push;
        switch (m_speed)
        {
            case Speed.Back:
                push = -m_backwardForce * 0.01f;
                break;
            case Speed.Slow:
                push = m_sailForceFactor * 0.25f;
                break;
            case Speed.Half:
                push = m_sailForceFactor * 0.5f;
                break;
            case Speed.Full:
                push = m_sailForceFactor;
                break;
            default:
                push = 0f;
                break;
        }
        if (push != 0f)
        {
            m_body.AddForce(transform.forward * (push * fixedDeltaTime), ForceMode.VelocityChange);
        }
        if (m_rudderValue != 0f && m_speed != Speed.Stop)
        {
            transform.rotation = transform.rotation * Quaternion.Euler(0f, m_rudderValue * m_rudderSpeed * 45f * fixedDeltaTime, 0f);
        }
    }

    public void RPC_Stop(long sender)
    {
        m_speed = Speed.Stop;
    }

    public void RPC_Forward(long sender)
    {
        m_speed = m_speed == Speed.Back ? Speed.Stop : (m_speed == Speed.Full ? Speed.Full : m_speed + 1);
    }

    public void RPC_Backward(long sender)
    {
        m_speed = m_speed == Speed.Stop ? Speed.Back : (m_speed == Speed.Back ? Speed.Back : m_speed - 1);
    }
}

/// <summary>The helm: a player who takes it sits at it and steers the ship's rudder with his sideways movement.</summary>
public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Transform m_attachPoint;
    public Ship m_ship;

    public void Awake()
    {
        m_ship = GetComponentInParent<Ship>();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player player = character as Player;
        if (player == null || repeat || m_ship == null)
        {
            return false;
        }
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, true, "attach_ship", Vector3.up);
        player.StartDoodadControl(this);
        return true;
    }

    public void OnUseStop(Player player)
    {
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_ship.m_rudderValue = Mathf.Clamp(moveDir.x, -1f, 1f);
    }

    public Component GetControlledComponent()
    {
        return m_ship;
    }

    public bool IsValid()
    {
        return this != null && m_ship != null;
    }
}

/// <summary>A terrain tile: biome, cultivated cells and the ground material.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public Biome m_biome = Biome.Meadows;
    public HashSet<Vector2i> m_cultivated = new HashSet<Vector2i>();

    public void Awake()
    {
        if (!m_isDistantLod)
        {
            s_heightmaps.Add(this);
        }
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 center = transform.position;
        return point.x >= center.x - half && point.x <= center.x + half && point.z >= center.z - half && point.z <= center.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null && heightmap.IsPointInside(point))
            {
                return heightmap;
            }
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        if (heightmap != null)
        {
            return heightmap.GetBiome(point);
        }
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    /// <summary>
    /// This stub ignores the point and returns the tile's single m_biome, so a whole tile has one
    /// biome. In Valheim the biome is looked up from where the point lies within the tile.
    /// </summary>
    public Biome GetBiome(Vector3 point)
    {
        return m_biome;
    }

    public bool IsCultivated(Vector3 worldPos)
    {
        // In this stub, cultivation is membership of the point's floored whole-metre cell in
        // m_cultivated. Valheim instead reads the terrain's painted ground.
        return m_cultivated.Contains(new Vector2i(Mathf.FloorToInt(worldPos.x), Mathf.FloorToInt(worldPos.z)));
    }

    /// <summary>How far the near terrain is drawn before the distant one takes over: the active zone area.</summary>
    public static float GetLodHideDistance()
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea * ZoneSystem.instance.m_zoneSize : 128f;
    }
}

public class TerrainComp : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}

public class Sign : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour
{
}

public class Location : MonoBehaviour
{
}

public class LocationProxy : MonoBehaviour
{
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
}

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public EffectList m_fireworksEffects = new EffectList();
    }

    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
}

/// <summary>A ward: inside an enabled one, only its builder and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public List<long> m_permitted = new List<long>();
    public Piece m_piece;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    public bool HaveLocalAccess()
    {
        long id = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        return (m_piece != null && m_piece.GetCreator() == id) || m_permitted.Contains(id);
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                return false;
            }
        }
        return true;
    }
}

public class Demister : MonoBehaviour
{
}

/// <summary>A sound effect object; remembers which object made it.</summary>
public class ZSFX : MonoBehaviour
{
    public ZDOID m_soundEffectCreator = ZDOID.None;

    public void SetSoundEffectCreator(ZDOID creator)
    {
        m_soundEffectCreator = creator;
    }
}

/// <summary>Destroys its object after the timeout.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Invoke("DestroyNow", m_timeout);
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner())
            {
                m_nview.Destroy();
            }
            return;
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan m_instance;

    public AudioSource m_musicSource;

    public static MusicMan instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        if (m_musicSource == null)
        {
            m_musicSource = gameObject.AddComponent<AudioSource>();
        }
    }
}
