/*
 * Keeps a rift staff's anchor point and its world marker. RiftAnchor stores the anchor position as
 * text in the item's customData, along with a world id, and refuses to report an anchor recorded
 * under a different world. RiftAnchorMarker registers one persistent networked prefab, spawns it
 * at the anchor and writes the spawned object's id onto the staff. It later asks for removal by
 * routed RPC, which only the server carries out. Its Tick gives markers to anchored staffs in the
 * local inventory that lack one. RiftAnchorBeacon draws the marker on clients only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using RiftMagic.Items;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Spells;

/// <summary>
/// The staff's anchor: a point planted once that every rift delivers to until it is
/// cancelled. Stored in the staff's customData as "riftmagic.anchor.pos" =
/// "x;y;z", gated by a world id read on every access so an anchor planted in another world
/// never answers to a new one.
/// </summary>
internal static class RiftAnchor
{
    private const string PositionKey = "riftmagic.anchor.pos";
    /// <summary>
    /// An anchor stored without this key is accepted in any world.
    /// </summary>
    private const string WorldKey = "riftmagic.anchor.world";

    /// <summary>
    /// Returns false and a zero position for missing data, a world mismatch or malformed text.
    /// Stored "12.5;30;-4" gives (12.5, 30, -4).
    /// </summary>
    internal static bool TryGet(ItemDrop.ItemData item, out Vector3 position)
    {
        position = Vector3.zero;
        if (item == null || item.m_customData == null) return false;
        if (!item.m_customData.TryGetValue(PositionKey, out string value)) return false;

        // An anchor planted in another world does not answer here.
        if (item.m_customData.TryGetValue(WorldKey, out string world) && world != CurrentWorldId())
        {
            return false;
        }

        // Exactly three parts are needed; any other count counts as no anchor.
        string[] parts = value.Split(';');
        if (parts.Length != 3) return false;

        if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) return false;
        if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
        if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;

        position = new Vector3(x, y, z);
        return true;
    }

    internal static void Set(ItemDrop.ItemData item, Vector3 position)
    {
        if (item == null) return;
        if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();

        // Invariant culture keeps '.' as the decimal point so TryGet parses the text back. The
        // 0.## format rounds to two decimals, so 12.3456 is stored as "12.35".
        item.m_customData[PositionKey] = string.Format(CultureInfo.InvariantCulture, "{0:0.##};{1:0.##};{2:0.##}",
            position.x, position.y, position.z);
        item.m_customData[WorldKey] = CurrentWorldId();
    }

    /// <summary>
    /// Removes only the stored keys; the world marker is removed separately through
    /// RiftAnchorMarker.Remove.
    /// </summary>
    internal static void Clear(ItemDrop.ItemData item)
    {
        if (item == null || item.m_customData == null) return;
        item.m_customData.Remove(PositionKey);
        item.m_customData.Remove(WorldKey);
    }

    /// <summary>
    /// Whole-number coordinates for player-facing messages.
    /// </summary>
    internal static string Describe(Vector3 position)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0:0}, {1:0}, {2:0}", position.x, position.y, position.z);
    }

    /// <summary>
    /// Prefers the world uid, then the world name, and uses "none" when neither is available.
    /// </summary>
    private static string CurrentWorldId()
    {
        if (ZNet.instance == null) return "none";
        World world = ZNet.instance.GetWorld();
        return world != null ? world.m_uid.ToString(CultureInfo.InvariantCulture) : (ZNet.instance.GetWorldName() ?? "none");
    }
}

/// <summary>
/// The planted anchor's marker in the world: a persistent networked object whose id the staff
/// keeps in its customData, so the marker can be removed again through a server RPC.
/// </summary>
internal static class RiftAnchorMarker
{
    /// <summary>
    /// Also hashed in RPC_Remove to confirm that a target object is one of these markers.
    /// </summary>
    internal const string PrefabName = "RM_RiftAnchor";

    private const string MarkerKey = "riftmagic.anchor.marker";
    private const string RemoveRpc = "RM_RiftAnchorRemove";

    internal const float RingDiameter = 2.95f;
    private const float GroundOffset = 0.06f;
    // Staffs anchored without a marker get one, checked at this cadence.
    private const float LegacyCheckInterval = 2f;

    private static GameObject _prefab;
    /// <summary>
    /// Time.time at which Tick next scans the inventory.
    /// </summary>
    private static float _nextLegacyCheck;

    /// <summary>
    /// Runs once; a non-null _prefab means registration is already done. The placeholder collider
    /// and mesh are destroyed, and the view is made persistent and distant.
    /// </summary>
    internal static void RegisterPrefab()
    {
        if (_prefab != null) return;

        GameObject go = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
        if (go == null) return;

        // Strip the placeholder cube's collider and mesh; the beacon draws the marker.
        foreach (Collider collider in go.GetComponents<Collider>())
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
        UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());

        ZNetView nview = go.GetComponent<ZNetView>();
        nview.m_persistent = true;
        nview.m_distant = true;
        nview.m_type = ZDO.ObjectType.Default;
        go.AddComponent<RiftAnchorBeacon>();

        PrefabManager.Instance.AddPrefab(go);
        _prefab = go;
    }

    internal static void RegisterRpcs()
    {
        if (ZRoutedRpc.instance == null) return;
        // An ArgumentException from Register is swallowed, so a repeated call does not throw.
        try { ZRoutedRpc.instance.Register<ZDOID>(RemoveRpc, RPC_Remove); }
        catch (ArgumentException) { }
    }

    internal static void Place(ItemDrop.ItemData staff, Vector3 anchor)
    {
        // Any earlier marker is removed first, so a staff tracks at most one marker.
        Remove(staff);
        if (_prefab == null || ZNetScene.instance == null || staff == null) return;

        ZNetView nview = UnityEngine.Object.Instantiate(_prefab, GroundPoint(anchor), Quaternion.identity).GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;

        ZDOID id = nview.GetZDO().m_uid;
        if (staff.m_customData == null) staff.m_customData = new Dictionary<string, string>();
        // Stored as "UserID:ID", for example user 123 and id 45 give "123:45", matching TryParse.
        staff.m_customData[MarkerKey] = id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
    }

    internal static void Remove(ItemDrop.ItemData staff)
    {
        if (staff == null || staff.m_customData == null) return;
        if (!staff.m_customData.TryGetValue(MarkerKey, out string text)) return;
        // The key is removed before parsing, so unreadable text is discarded rather than retried.
        staff.m_customData.Remove(MarkerKey);
        if (!TryParse(text, out ZDOID id) || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(RemoveRpc, id);
    }

    private static void RPC_Remove(long sender, ZDOID id)
    {
        // Only the server acts. The prefab hash check stops an id from deleting any object that is
        // not a marker.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null || zdo.GetPrefab() != PrefabName.GetStableHashCode()) return;
        // Take ownership before destroying.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Runs at most every two seconds. It places a marker for each rift staff whose customData
    /// lacks a marker id but holds an anchor valid in this world.
    /// </summary>
    internal static void Tick()
    {
        if (Time.time < _nextLegacyCheck) return;
        _nextLegacyCheck = Time.time + LegacyCheckInterval;

        Player player = Player.m_localPlayer;
        if (player == null || _prefab == null || ZNetScene.instance == null) return;
        Inventory inv = player.GetInventory();
        if (inv == null) return;
        foreach (ItemDrop.ItemData gear in inv.GetAllItems())
        {
            if (!StaffFactory.IsRiftStaff(gear)) continue;

            if (gear.m_customData != null && !gear.m_customData.ContainsKey(MarkerKey) &&
                RiftAnchor.TryGet(gear, out Vector3 anchor))
            {
                Place(gear, anchor);
            }
        }
    }

    internal static Vector3 GroundPoint(Vector3 anchor)
    {
        // Settles the anchor with a 40 argument, then raises it 0.06 so the ring sits just above
        // the ground.
        return RiftGround.Settle(anchor, 40f) + Vector3.up * GroundOffset;
    }

    /// <summary>
    /// Requires exactly two parts, a long user id and a uint object id; anything else returns false
    /// with ZDOID.None.
    /// </summary>
    private static bool TryParse(string text, out ZDOID id)
    {
        id = ZDOID.None;
        string[] parts = text.Split(':');
        if (parts.Length != 2) return false;
        if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)) return false;
        if (!uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint zid)) return false;
        id = new ZDOID(user, zid);
        return true;
    }
}

/// <summary>
/// The marker's visible part: a spinning sigil and a pulsing light, skipped on a dedicated server.
/// </summary>
internal class RiftAnchorBeacon : MonoBehaviour
{
    private const float SpinDegreesPerSecond = 14f;

    private Transform _quad;
    private Light _light;

    private void Awake()
    {
        // Dedicated servers get neither light nor sigil, so Update's null checks make it do
        // nothing there.
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

        _light = gameObject.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = Sigil.Purple;
        _light.range = 6f;
        _light.intensity = 1.1f;
        _light.shadows = LightShadows.None;

        _quad = Sigil.Create(transform, RiftAnchorMarker.RingDiameter, false, out Material _);
    }

    private void Update()
    {
        if (_quad != null) Sigil.Spin(_quad, SpinDegreesPerSecond * Time.deltaTime);
        // Intensity swings between 0.85 and 1.35, one cycle about every 3.9 seconds.
        if (_light != null) _light.intensity = 1.1f + Mathf.Sin(Time.time * 1.6f) * 0.25f;
    }
}
