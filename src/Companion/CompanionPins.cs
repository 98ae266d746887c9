/*
 * Keeps minimap pins for the local player's companions in step with the stable's listing. Tick
 * subscribes OnWhere to the stable's answers, asks for the listing on a timer and moves pins of
 * loaded pets onto the live creatures. OnWhere then adds, renames, repositions and removes pins so
 * they match the pets in the latest answer. Pins and Icons are static state shared by these calls,
 * keyed by the pet's ZDOID and by prefab name. Turning the config option off removes every pin.
 */
using System.Collections.Generic;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Companion
{
    internal static class CompanionPins
    {
        /// <summary>
        /// Seconds between listing requests with the large map open or closed; LiveInterval paces
        /// FollowLoaded.
        /// </summary>
        private const float PollMapOpen = 2f;
        private const float PollMapClosed = 10f;
        private const float LiveInterval = 0.2f;

        private static Minimap _map;
        private static float _nextPoll;
        private static float _nextLive;
        private static bool _subscribed;

        internal static void Tick()
        {
            // The handler is static, so it is attached only once and then stays attached.
            if (!_subscribed)
            {
                CompanionStable.WhereAnswered += OnWhere;
                _subscribed = true;
            }

            Player local = Player.m_localPlayer;
            Minimap map = Minimap.instance;

            // The old pins belong to the previous Minimap instance, so the table is emptied
            // without calling RemovePin on the new one.
            if (map != _map)
            {
                Pins.Clear();
                _map = map;
                _nextPoll = 0f;     // the new instance knows none of them yet
            }

            if (local == null || map == null) return;

            // Checked only once both player and map exist, so disabling the option removes every
            // pin on the next such tick.
            if (!RiftConfig.CompanionMapPins.Value)
            {
                Clear();
                return;
            }

            if (Time.time >= _nextPoll)
            {
                // Example: a request at Time.time 100 with the large map open sets the next one
                // for 102; with the map closed, for 110.
                _nextPoll = Time.time + (map.m_mode == Minimap.MapMode.Large ? PollMapOpen : PollMapClosed);
                CompanionStable.RequestWhere(local);
            }

            if (Time.time >= _nextLive)
            {
                _nextLive = Time.time + LiveInterval;
                FollowLoaded();
            }
        }

        /// <summary>
        /// An empty list removes every pin, since no id is kept.
        /// </summary>
        private static void OnWhere(List<CompanionStable.Listed> list)
        {
            Minimap map = Minimap.instance;
            if (map == null || !RiftConfig.CompanionMapPins.Value)
                return;

            // The pets in this answer; pins of any others are removed below.
            HashSet<ZDOID> stored = new HashSet<ZDOID>();

            foreach (CompanionStable.Listed entry in list)
            {
                stored.Add(entry.Id);

                Pin pin;
                // A pin is built anew when none exists, its PinData is missing, or the listed
                // prefab differs, so the icon matches the creature.
                if (!Pins.TryGetValue(entry.Id, out pin) || pin.Data == null || pin.Prefab != entry.Prefab)
                {
                    if (pin != null && pin.Data != null) map.RemovePin(pin.Data);
                    pin = new Pin { Prefab = entry.Prefab };

                    // The pet's name on the pin, with the creature's icon where one is found.
                    pin.Data = map.AddPin(entry.Position, Minimap.PinType.None, entry.Name, false, false);

                    Sprite icon = Icon(entry.Prefab);
                    if (icon != null) pin.Data.m_icon = icon;

                    Pins[entry.Id] = pin;
                }
                else if (pin.Data.m_name != entry.Name)
                {
                    // A renamed pet: the pin is drawn again under its new name.
                    map.RemovePin(pin.Data);
                    pin.Data = map.AddPin(entry.Position, Minimap.PinType.None, entry.Name, false, false);

                    Sprite icon = Icon(entry.Prefab);
                    if (icon != null) pin.Data.m_icon = icon;
                }

                // A loaded pet's pin follows the pet itself (FollowLoaded); the others take
                // the listed position.
                if (Loaded(entry.Id) == null) pin.Data.m_pos = entry.Position;
            }

            // Ids are gathered first, because removing from Pins while enumerating it would throw.
            List<ZDOID> gone = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Pin> kv in Pins)
            {
                if (!stored.Contains(kv.Key)) gone.Add(kv.Key);
            }
            foreach (ZDOID id in gone)
            {
                if (Pins[id].Data != null) map.RemovePin(Pins[id].Data);
                Pins.Remove(id);
            }

            // Set after the pins change, so the map refreshes them.
            map.m_pinUpdateRequired = true;
        }

        private static void FollowLoaded()
        {
            foreach (KeyValuePair<ZDOID, Pin> kv in Pins)
            {
                GameObject loaded = Loaded(kv.Key);
                if (loaded != null && kv.Value.Data != null) kv.Value.Data.m_pos = loaded.transform.position;
            }
        }

        /// <summary>
        /// Returns the creature's GameObject only when its ZDO has a live instance in this scene;
        /// null before the network managers exist or when the pet is not loaded.
        /// </summary>
        private static GameObject Loaded(ZDOID id)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return null;

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            ZNetView nview = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            return nview != null ? nview.gameObject : null;
        }

        private static void Clear()
        {
            if (Pins.Count == 0) return;
            if (_map != null)
            {
                // Pins are removed from _map, the instance they were added to.
                foreach (Pin pin in Pins.Values)
                {
                    if (pin.Data != null) _map.RemovePin(pin.Data);
                }
            }
            Pins.Clear();
        }

        // A trophy the animal drops, so the pin looks like what the creature is. With none,
        // the saddle's icon.
        private static Sprite Icon(string prefab)
        {
            Sprite icon;
            // A cached null is not taken as an answer, so a prefab with no icon is looked up again
            // on each call.
            if (Icons.TryGetValue(prefab, out icon) && icon != null) return icon;

            GameObject creature = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            CharacterDrop drops = creature != null ? creature.GetComponent<CharacterDrop>() : null;
            if (drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    // Only the first drop whose prefab name starts with Trophy counts; if it has
                    // no ItemDrop, the saddle's icon is used instead.
                    if (drop.m_prefab == null || !drop.m_prefab.name.StartsWith("Trophy")) continue;
                    ItemDrop item = drop.m_prefab.GetComponent<ItemDrop>();
                    if (item != null) icon = item.m_itemData.GetIcon();
                    break;
                }
            }

            if (icon == null && ObjectDB.instance != null)
            {
                GameObject saddle = ObjectDB.instance.GetItemPrefab(SaddleCatalog.UniversalPrefab);
                ItemDrop item = saddle != null ? saddle.GetComponent<ItemDrop>() : null;
                if (item != null) icon = item.m_itemData.GetIcon();
            }

            Icons[prefab] = icon;
            return icon;
        }

        /// <summary>
        /// Prefab is compared with each answer to spot a listed pet whose creature changed.
        /// </summary>
        private sealed class Pin
        {
            internal Minimap.PinData Data;
            internal string Prefab;
        }

        private static readonly Dictionary<ZDOID, Pin> Pins = new Dictionary<ZDOID, Pin>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
    }
}
