/*
 * Spawns the items of a finished harvest manifest as world drops around a destination point, or
 * holds the manifest in a queue when the destination's zone is not loaded. Enqueue tries delivery
 * at once. Tick, on the server, retries each queued entry every few seconds and removes the ones
 * that land. The queue is a static list that EnsureLoaded reads lazily from a per-world file and
 * that Save rewrites in full after every change, so the list must be loaded before anything is
 * added or saved. Reset drops both the list and the cached file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using RiftMagic.Harvest;

namespace RiftMagic.Net
{
    /// <summary>
    /// Server-side only: drops harvested items at the rift destination, and holds deliveries
    /// for zones that are not loaded, persisted per world until they are.
    /// </summary>
    internal static class RiftDelivery
    {
        /// <summary>
        /// Drops land at random within a disc of this radius in metres, centred DropHeight above
        /// the destination.
        /// </summary>
        private const float ScatterRadius = 1.6f;
        private const float DropHeight = 1f;

        // One delivery spawns at most this many stacks in total.
        private const int MaxStacksPerDelivery = 2000;
        /// <summary>
        /// Minimum seconds of game time between two queue retries in Tick.
        /// </summary>
        private const float FlushIntervalSeconds = 3f;

        /// <summary>
        /// A held delivery: the manifest and where it goes. It is also the unit written to the
        /// queue file.
        /// </summary>
        private class Pending
        {
            internal Vector3 Destination;
            internal HarvestManifest Manifest;
        }

        private static readonly List<Pending> Queue = new List<Pending>();
        private static float _nextFlush;
        private static bool _loaded;
        private static string _cachedPath;

        /// <summary>
        /// Delivers a finished harvest right away when the destination is loaded; otherwise
        /// queues it and persists the queue.
        /// </summary>
        internal static void Enqueue(HarvestManifest manifest, Vector3 destination)
        {
            if (manifest == null || manifest.IsEmpty) return;

            // Immediate deliveries pass announce false, so only deliveries released from the queue
            // play the spawn effect.
            if (TryDeliver(manifest, destination, announce: false))
                return;

            Jotunn.Logger.LogInfo(
                $"Rift destination {destination} is not loaded; holding {manifest.TotalItems()} items until it is.");
            // Loading must come first: Save rewrites the whole file from the list, so saving an
            // unloaded list would erase entries persisted earlier.
            EnsureLoaded();
            Queue.Add(new Pending { Destination = destination, Manifest = manifest });
            Save();
        }

        internal static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // With the 3 s interval, a call at time 10.0 sets the next retry to 13.0, and every
            // call before then returns at once.
            if (Time.time < _nextFlush) return;
            _nextFlush = Time.time + FlushIntervalSeconds;

            EnsureLoaded();
            if (Queue.Count == 0) return;

            bool removed = false;
            // Walks backwards so RemoveAt only shifts entries that were already visited.
            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                if (!TryDeliver(Queue[i].Manifest, Queue[i].Destination, announce: true)) continue;
                Queue.RemoveAt(i);
                removed = true;
            }
            // The file is rewritten only when something left the queue.
            if (removed) Save();
        }

        /// <summary>Forgets the pending queue and the cached queue file path.</summary>
        internal static void Reset()
        {
            Queue.Clear();
            _loaded = false;
            _cachedPath = null;
        }

        /// <summary>
        /// Returns false and leaves the manifest untouched when the scene or zone system is missing
        /// or the destination zone is not loaded. Otherwise it spawns and returns true, even when
        /// unknown prefabs made it drop some items, so the caller treats the manifest as done.
        /// </summary>
        private static bool TryDeliver(HarvestManifest manifest, Vector3 destination, bool announce)
        {
            if (ZNetScene.instance == null || ZoneSystem.instance == null) return false;
            if (!ZoneSystem.instance.IsZoneLoaded(destination)) return false;

            Vector3 center = destination + Vector3.up * DropHeight;
            int spawned = 0;

            // Bulk maps a prefab hash to an item count that is split into stacks. spawned carries
            // the running stack count, so the cap spans every entry.
            foreach (var pair in manifest.Bulk)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(pair.Key);
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning($"Rift cannot deliver unknown prefab hash {pair.Key}; {pair.Value} items lost.");
                    continue;
                }
                spawned += SpawnStacks(prefab, pair.Value, center, spawned);
            }

            // Each rich entry carries full item data and becomes exactly one stack, checked
            // against the same cap before it spawns.
            foreach (var rich in manifest.Rich)
            {
                if (spawned >= MaxStacksPerDelivery) break;

                GameObject prefab = ZNetScene.instance.GetPrefab(rich.PrefabHash);
                if (prefab == null)
                {
                    Jotunn.Logger.LogWarning($"Rift cannot deliver unknown item hash {rich.PrefabHash}.");
                    continue;
                }
                if (SpawnExact(prefab, rich.Data, center) != null)
                    spawned++;
            }

            Jotunn.Logger.LogInfo($"Rift delivered {spawned} stacks to {destination}.");
            if (announce) RiftEffects.Play("vfx_spawn_large", destination);
            return true;
        }

        /// <summary>
        /// Splits count into stacks of the prefab's max stack size and returns how many stacks it
        /// made. With count 250 and a max stack of 100, it makes stacks of 100, 100 and 50 and
        /// returns 3. It stops early and logs the remainder as dropped once runningTotal plus its
        /// own stacks reaches MaxStacksPerDelivery. A prefab without usable item data yields 0.
        /// </summary>
        private static int SpawnStacks(GameObject prefab, int count, Vector3 center, int runningTotal)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return 0;
            // Clamped to at least 1, because a max stack of 0 would make take 0 and the loop would
            // never end.
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

            int created = 0;
            while (count > 0)
            {
                if (runningTotal + created >= MaxStacksPerDelivery)
                {
                    Jotunn.Logger.LogWarning(
                        $"Rift delivery hit the {MaxStacksPerDelivery} stack cap; " +
                        $"{count} of {prefab.name} dropped.");
                    break;
                }

                int take = Mathf.Min(maxStack, count);
                count -= take;

                ItemDrop item = UnityEngine.Object.Instantiate(prefab, Scatter(center), RandomYaw()).GetComponent<ItemDrop>();
                if (item != null)
                {
                    item.m_itemData.m_stack = take;
                    item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    item.Save();
                }
                // Counted even when the instance had no ItemDrop, since its items were already
                // taken from count.
                created++;
            }
            return created;
        }

        /// <summary>
        /// Spawns one item and replaces its stock item data with a clone of the captured data, so
        /// the captured state carries over. Returns null when the spawned object has no ItemDrop.
        /// </summary>
        private static ItemDrop SpawnExact(GameObject prefab, ItemDrop.ItemData data, Vector3 center)
        {
            ItemDrop item = UnityEngine.Object.Instantiate(prefab, Scatter(center), RandomYaw()).GetComponent<ItemDrop>();
            if (item == null) return null;

            // Instantiate ran Awake() on stock data; overwrite with the captured state.
            data.m_dropPrefab = prefab;
            // The clone carries the drop prefab assigned just above, so the new item refers to the
            // prefab it was spawned from.
            item.m_itemData = data.Clone();
            // Only upgraded items, with quality above 1, go through SetQuality.
            if (item.m_itemData.m_quality > 1)
                item.SetQuality(item.m_itemData.m_quality);
            item.Save();
            return item;
        }

        private static Vector3 Scatter(Vector3 center)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * ScatterRadius;
            return center + new Vector3(offset.x, 0f, offset.y);
        }

        private static Quaternion RandomYaw()
        {
            // The integer Range excludes its maximum, so the yaw is a whole degree from 0 to 359.
            return Quaternion.Euler(0f, (float)UnityEngine.Random.Range(0, 360), 0f);
        }

        // One queue file per world, in the BepInEx config folder.
        private static string QueuePath()
        {
            // Computed once per world. Reset clears it so the next world gets its own file.
            if (!string.IsNullOrEmpty(_cachedPath)) return _cachedPath;

            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world)) world = "unknown";
            // Characters that are not allowed in file names become underscores, so a world named
            // a:b uses riftmagic_pending_a_b.dat.
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');

            _cachedPath = Path.Combine(Paths.ConfigPath, "riftmagic_pending_" + world + ".dat");
            return _cachedPath;
        }

        private static void EnsureLoaded()
        {
            // _loaded is set before reading, so a file that fails to parse is not read again until
            // Reset.
            if (_loaded) return;
            _loaded = true;

            string path = QueuePath();
            if (!File.Exists(path)) return;

            try
            {
                // Same layout Save writes: an int count, then for each entry a Vector3 destination
                // followed by the manifest's own serialized form.
                ZPackage package = new ZPackage(File.ReadAllBytes(path));
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    Vector3 destination = package.ReadVector3();
                    Queue.Add(new Pending { Destination = destination, Manifest = HarvestManifest.Read(package) });
                }
                Jotunn.Logger.LogInfo($"Restored {Queue.Count} pending rift deliveries.");
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"Could not read pending rift deliveries from {path}: {ex.Message}");
                // A bad file leaves an empty queue rather than a partly read one. The file stays
                // until the next Save overwrites or deletes it.
                Queue.Clear();
            }
        }

        private static void Save()
        {
            string path = QueuePath();
            try
            {
                // An empty queue deletes the file instead of writing a zero count.
                if (Queue.Count == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                    return;
                }

                ZPackage package = new ZPackage();
                package.Write(Queue.Count);
                foreach (Pending entry in Queue)
                {
                    package.Write(entry.Destination);
                    entry.Manifest.Write(package);
                }
                File.WriteAllBytes(path, package.GetArray());
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the in-memory queue is left as it was.
                Jotunn.Logger.LogError($"Could not persist pending rift deliveries to {path}: {ex.Message}");
            }
        }
    }
}
