using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiftMagic.Harvest
{
    /// <summary>
    /// Everything a single rift brought home. Sent by the server to the caster's
    /// client.
    /// </summary>
    internal class HarvestManifest
    {
        internal const int Format = 1;

        /// <summary>
        /// Prefab name hash → count.
        /// </summary>
        internal readonly Dictionary<int, int> Bulk = new Dictionary<int, int>();

        /// <summary>
        /// One entry per distinct instance: ItemDrop.ItemData is a mutable class,
        /// so two pickaxes of the same tool must never merge here.
        /// </summary>
        internal readonly List<RichItem> Rich = new List<RichItem>();

        /// <summary>
        /// Messages gathered during the harvest, without duplicates.
        /// </summary>
        internal readonly List<string> Notices = new List<string>();

        internal int SourceCount;

        /// <summary>
        /// Bosses this rift struck dead.
        /// </summary>
        internal int BossesStruck;

        /// <summary>
        /// True when the rift took nothing at all.
        /// </summary>
        internal bool IsEmpty => Bulk.Count == 0 && Rich.Count == 0;

        /// <summary>
        /// Prefab-backed bulk → count, keyed by
        /// <c>GetPrefabName(...).GetStableHashCode()</c>.
        /// </summary>
        internal void AddBulk(GameObject prefab, int count)
        {
            if (prefab == null || count <= 0) return;
            AddBulk(Utils.GetPrefabName(prefab).GetStableHashCode(), count);
        }

        /// <summary>Merge a prefab name hash directly (server-side entries already hashed).</summary>
        internal void AddBulk(int prefabHash, int count)
        {
            if (prefabHash == 0 || count <= 0) return;

            int had;
            Bulk.TryGetValue(prefabHash, out had);
            Bulk[prefabHash] = had + count;
        }

        /// <summary>
        /// Queues a copy of a real item instance, keyed by its drop prefab name or
        /// its shared name.
        /// </summary>
        internal void AddRich(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_stack <= 0) return;

            string key = item.m_dropPrefab != null
                ? Utils.GetPrefabName(item.m_dropPrefab)
                : item.m_shared.m_name;
            if (string.IsNullOrEmpty(key)) return;

            Rich.Add(new RichItem
            {
                PrefabHash = key.GetStableHashCode(),
                Data = item.Clone()
            });
        }

        internal void Notice(string message)
        {
            if (!string.IsNullOrEmpty(message) && !Notices.Contains(message))
                Notices.Add(message);
        }

        /// <summary>For the cast's summary line.</summary>
        internal int TotalItems()
        {
            int items = 0;
            foreach (System.Collections.Generic.KeyValuePair<int, int> tally in Bulk) items += tally.Value;
            foreach (RichItem rich in Rich) items += UnityEngine.Mathf.Max(1, rich.Data.m_stack);
            return items;
        }

        // ---------------------------------------------------------------------
        //  Wire format.
        // ---------------------------------------------------------------------

        internal void Write(ZPackage pkg)
        {
            pkg.Write(Format);
            pkg.Write(SourceCount);

            pkg.Write(Bulk.Count);
            foreach (KeyValuePair<int, int> tally in Bulk)
            {
                pkg.Write(tally.Key);
                pkg.Write(tally.Value);
            }

            pkg.Write(Rich.Count);
            foreach (RichItem rich in Rich)
            {
                pkg.Write(rich.PrefabHash);
                rich.Data.Save(pkg);
            }

            pkg.Write(Notices.Count);
            foreach (string note in Notices) pkg.Write(note);
        }

        internal static HarvestManifest Read(ZPackage pkg)
        {
            int format = pkg.ReadInt();
            if (format != Format)
                throw new InvalidOperationException($"Unsupported rift manifest format {format} (expected {Format})");

            HarvestManifest manifest = new HarvestManifest { SourceCount = pkg.ReadInt() };

            int bulk = pkg.ReadInt();
            for (int i = 0; i < bulk; i++)
            {
                int hash = pkg.ReadInt();
                manifest.Bulk[hash] = pkg.ReadInt();
            }

            int rich = pkg.ReadInt();
            for (int i = 0; i < rich; i++)
            {
                int hash = pkg.ReadInt();
                ItemDrop.ItemData data = new ItemDrop.ItemData();
                // Reads back the item format written by Save above.
                ItemDrop.ItemData.Load(pkg, data, Version.Item.Current);
                manifest.Rich.Add(new RichItem { PrefabHash = hash, Data = data });
            }

            int notes = pkg.ReadInt();
            for (int i = 0; i < notes; i++) manifest.Notices.Add(pkg.ReadString());

            return manifest;
        }

        internal struct RichItem
        {
            internal int PrefabHash;
            internal ItemDrop.ItemData Data;
        }
    }
}
