using System.Collections.Generic;
using System.Linq;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Harvest;

/// <summary>What becomes of a target the rift has resolved: only Dissolve removes it.</summary>
internal enum ResolveResult
{
    Skip,
    Dissolve,
    Survives,
    BossResisted
}

/// <summary>
///     Works out what a target yields when it is dissolved and adds it to a
///     <see cref="HarvestManifest" />. Drop tables are read at their best roll, fallen trees and
///     logs are followed down their spawn chain, and a target that yields nothing is skipped.
/// </summary>
internal static class YieldResolver
{
    /// <summary>
    ///     How far the spawn chains are followed: a tree reduced to its logs, a log reduced to its
    ///     sub-logs. Bounded so a chain of prefabs nominating each other cannot wander.
    /// </summary>
    private const int MaxChainDepth = 4;

    /// <summary>
    ///     Resolves <paramref name="nview"/> into the manifest and tells the caller what becomes of
    ///     the target.
    /// </summary>
    internal static ResolveResult Resolve(ZNetView nview, HarvestManifest manifest, Player caster)
    {
        // The caller's ZNetView gives the object; every component check below reads it from this
        // GameObject only, not from its children.
        GameObject go = nview.gameObject;

        // Characters are their own case - inventory, drop table, bosses - and terminal either way.
        Character character = go.GetComponent<Character>();
        // A character returns here, so containers, pieces or drops on the same object are never
        // also counted.
        if (character != null)
            return ResolveCharacter(character, manifest, caster);

        // Each resolver is OR-ed in with |=, not ||, so every one runs even after an earlier one
        // has claimed the target.
        bool resolved = false;

        // A world container is emptied: its contents go into the manifest.
        Container container = go.GetComponent<Container>();
        if (container != null)
            resolved |= ResolveContainer(container, manifest);

        // A placed structure counts for what it cost to raise, only when the toggle is on.
        if (RiftConfig.RiftHarvestPieces.Value)
        {
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
                resolved |= ResolvePiece(piece, manifest);
        }

        // Rock and ore in every stock flavour.
        resolved |= ResolveMineables(go, manifest);

        // Trees and their logs and branches, single pickups and harvestable flora.
        resolved |= ResolveFlora(go, manifest, 0);

        // A lying-around item is its own drop, enchanted or not.
        ItemDrop itemDrop = go.GetComponent<ItemDrop>();
        if (itemDrop != null && itemDrop.m_itemData != null)
        {
            manifest.AddRich(itemDrop.m_itemData);
            resolved = true;
        }

        // Dissolve only when at least one resolver claimed the target; an object with none of
        // these components is left alone.
        return resolved ? ResolveResult.Dissolve : ResolveResult.Skip;
    }

    private static ResolveResult ResolveCharacter(Character character, HarvestManifest manifest, Player caster)
    {
        // The caster's own body is never a target, and other players need their own toggle on.
        if (character is Player player)
        {
            // With no caster there is nothing to compare against, so any player passes this check.
            if (caster != null && player == caster) return ResolveResult.Skip;
            if (!RiftConfig.RiftHarvestPlayers.Value) return ResolveResult.Skip;

            Inventory inventory = player.GetInventory();
            if (inventory != null)
            {
                // A copied list is walked, so the loop does not depend on the inventory's live
                // list.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                    manifest.AddRich(item);               // equipment keeps its affixes
                // Emptied only after every item is in the manifest.
                inventory.RemoveAll();
            }
            manifest.Notice("$riftmagic_notice_playerstripped");

            // The body survives.
            return ResolveResult.Survives;
        }

        // Bosses are never dissolved: they take one configured blow and stay in the world.
        if (character.IsBoss())
        {
            HitData blow = new();
            blow.m_damage.m_damage = RiftConfig.RiftBossDamage.Value;
            blow.m_point = character.GetCenterPoint();
            blow.m_dir = Vector3.up;
            blow.m_hitType = HitData.HitType.PlayerHit;
            if (caster != null)
                blow.SetAttacker(caster);

            character.Damage(blow);
            manifest.BossesStruck++;
            manifest.Notice("$riftmagic_notice_bossresisted");
            return ResolveResult.BossResisted;
        }

        CharacterDrop drops = character.GetComponent<CharacterDrop>();
        if (drops != null)
        {
            // Floored at 1, so the setting can raise drops but never lower them. With 3 dropped
            // and 1.5, the manifest gets CeilToInt(4.5) = 5.
            float multiplier = Mathf.Max(1f, RiftConfig.RiftCreatureDropMultiplier.Value);
            List<KeyValuePair<GameObject, int>> dropped = drops.GenerateDropList();
            foreach (KeyValuePair<GameObject, int> drop in dropped)
                manifest.AddBulk(drop.Key, Mathf.CeilToInt(drop.Value * multiplier));

            // The first entry whose prefab name starts with "Trophy", in any case, is added once,
            // and only when the roll above did not already drop it.
            if (RiftConfig.RiftGuaranteeTrophy.Value && drops.m_drops != null)
            {
                CharacterDrop.Drop trophy = drops.m_drops.FirstOrDefault(d =>
                    d.m_prefab != null && Utils.GetPrefabName(d.m_prefab).StartsWith("Trophy", System.StringComparison.OrdinalIgnoreCase));
                if (trophy != null && !dropped.Any(d => d.Key == trophy.m_prefab))
                    manifest.AddBulk(trophy.m_prefab, 1);
            }
        }

        // A creature without a CharacterDrop still dissolves, yielding nothing.
        return ResolveResult.Dissolve;
    }

    private static bool ResolveContainer(Container container, HarvestManifest manifest)
    {
        Inventory inventory = container.GetInventory();
        // Without an inventory the container claims nothing; other resolvers may still claim the
        // object.
        if (inventory == null) return false;

        List<ItemDrop.ItemData> items = inventory.GetAllItems();
        if (items.Count == 0)
            return true;     // an empty chest still *is* the target; there is just nothing to carry

        foreach (ItemDrop.ItemData item in items.ToList())
            manifest.AddRich(item);
        inventory.RemoveAll();
        return true;
    }

    private static bool ResolvePiece(Piece piece, HarvestManifest manifest)
    {
        Piece.Requirement[] resources = piece.m_resources;
        if (resources == null || resources.Length == 0)
            return false;

        bool any = false;
        foreach (Piece.Requirement req in resources)
        {
            if (req == null || req.m_resItem == null) continue;
            // A requirement of zero or less still counts as one.
            manifest.AddBulk(req.m_resItem.gameObject, Mathf.Max(1, req.m_amount));
            any = true;
        }
        // False when every requirement entry was null or had no item.
        return any;
    }

    /// <summary>
    ///     Mineable rock and ore: the best yield once per intact HitArea for MineRock5, once per
    ///     collider for MineRock, and whatever a Destructible spawns on its way out.
    /// </summary>
    private static bool ResolveMineables(GameObject go, HarvestManifest manifest)
    {
        bool any = false;

        MineRock5 rock5 = go.GetComponent<MineRock5>();
        if (rock5 != null)
        {
            // Only hit areas with health left count; each one adds a full best-yield roll. With 3
            // intact areas the table is added three times.
            int areas = rock5.m_hitAreas == null ? 0 : rock5.m_hitAreas.Count(a => a.m_health > 0f);
            if (areas > 0)
            {
                AddMaxYield(rock5.m_dropItems, manifest, areas);
                any = true;
            }
        }

        MineRock rock = go.GetComponent<MineRock>();
        if (rock != null)
        {
            // Active colliders on the object and its children, at least 1; inactive ones are not
            // counted.
            int pieces = Mathf.Max(1, go.GetComponentsInChildren<Collider>(false).Length);
            AddMaxYield(rock.m_dropItems, manifest, pieces);
            any = true;
        }

        Destructible destructible = go.GetComponent<Destructible>();
        if (destructible != null && destructible.m_spawnWhenDestroyed != null)
            any |= ResolveSpawnedPrefab(destructible.m_spawnWhenDestroyed, manifest, 0);

        return any;
    }

    /// <summary>
    ///     Flora: trees give their table and fall into logs; logs give theirs and split into
    ///     sub-logs; pickables give what they would be picked for, extra drops included.
    /// </summary>
    private static bool ResolveFlora(GameObject go, HarvestManifest manifest, int depth)
    {
        // Depths 0 through MaxChainDepth are resolved, five levels in all; deeper calls add
        // nothing.
        if (depth > MaxChainDepth) return false;

        bool any = false;

        TreeBase tree = go.GetComponent<TreeBase>();
        if (tree != null)
        {
            AddMaxYield(tree.m_dropWhenDestroyed, manifest, 1);
            if (tree.m_logPrefab != null)
                ResolveSpawnedPrefab(tree.m_logPrefab, manifest, depth + 1);
            any = true;
        }

        TreeLog log = go.GetComponent<TreeLog>();
        if (log != null)
        {
            // The log's own table, then its sub-log further down the chain.
            AddMaxYield(log.m_dropWhenDestroyed, manifest, 1);
            if (log.m_subLogPrefab != null)
                ResolveSpawnedPrefab(log.m_subLogPrefab, manifest, depth + 1);
            any = true;
        }

        Pickable pickable = go.GetComponent<Pickable>();
        // An already picked pickable adds nothing and does not claim the target.
        if (pickable != null && !pickable.m_picked)
        {
            if (pickable.m_itemPrefab != null)
                manifest.AddBulk(pickable.m_itemPrefab, Mathf.Max(1, pickable.m_amount));
            AddMaxYield(pickable.m_extraDrops, manifest, 1);
            any = true;
        }

        return any;
    }

    /// <summary>
    ///     Resolves a prefab by what it itself carries: an ItemDrop is one (stacked) item, flora and
    ///     mineables resolve through their own tables, bounded by <see cref="MaxChainDepth" />.
    /// </summary>
    private static bool ResolveSpawnedPrefab(GameObject prefab, HarvestManifest manifest, int depth)
    {
        if (prefab == null || depth > MaxChainDepth) return false;

        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop != null)
        {
            // Missing item data counts as a stack of 1; a stack of zero or less also counts as 1.
            int stack = drop.m_itemData == null ? 1 : drop.m_itemData.m_stack;
            manifest.AddBulk(prefab, Mathf.Max(1, stack));
            return true;
        }

        // Single | so the mineables still resolve when flora already did.
        return ResolveFlora(prefab, manifest, depth) | ResolveMineables(prefab, manifest);
    }

    /// <summary>
    ///     Adds a drop table at its best yield, <paramref name="repeats" /> times over.
    /// </summary>
    private static void AddMaxYield(DropTable table, HarvestManifest manifest, int repeats)
    {
        // Zero or negative repeats add nothing.
        if (table == null || table.m_drops == null || table.m_drops.Count == 0 || repeats <= 0)
            return;

        foreach (KeyValuePair<GameObject, int> max in MaxYield(table))
            manifest.AddBulk(max.Key, max.Value * repeats);
    }

    private static Dictionary<GameObject, int> MaxYield(DropTable table)
    {
        Dictionary<GameObject, int> result = new();
        // Entries without an item are dropped before counting; no per-entry chance is rolled.
        List<DropTable.DropData> entries = table.m_drops.Where(d => d.m_item != null).ToList();
        if (entries.Count == 0) return result;

        // m_oneOfEach takes every entry once; otherwise the larger of min and max is the roll count.
        // Every roll takes the entry's biggest stack, going through the entries in order.
        int rolls = table.m_oneOfEach ? entries.Count : Mathf.Max(1, Mathf.Max(table.m_dropMin, table.m_dropMax));
        // With min 1, max 3 and entries A (stack max 2) and B (stack max 5): 3 rolls go A, B, A,
        // giving A 4 and B 5.
        for (int i = 0; i < rolls; i++)
        {
            DropTable.DropData entry = entries[i % entries.Count];
            // A stack max of zero or less still counts as 1.
            int stack = Mathf.Max(1, entry.m_stackMax);
            result.TryGetValue(entry.m_item, out int current);
            result[entry.m_item] = current + stack;
        }

        return result;
    }
}
