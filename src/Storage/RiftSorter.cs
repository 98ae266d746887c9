using System;
using System.Collections.Generic;
using HarmonyLib;
using RiftMagic.Config;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Storage
{
    /// <summary>
    /// A sorting chest: its owner moves what it holds into nearby chests that already hold the
    /// same item and have room for it.
    /// </summary>
    /// <remarks>
    /// The owner stamps a heartbeat into the chest's ZDO. A client that sees items waiting and no
    /// heartbeat for a while takes the chest over, each client after its own spread so that they
    /// do not all claim it at once; opening a chest whose owner is silent takes it over as well.
    /// </remarks>
    internal class RiftSorter : MonoBehaviour
    {
        /// <summary>
        /// Owners beat every 2 s, so 6 s without a beat means about three missed beats before the
        /// owner counts as silent.
        /// </summary>
        private const float  TickSeconds    = 0.5f;
        private const float  RetrySeconds   = 5f;
        private const float  BeatSeconds    = 2f;
        private const double SilentSeconds  = 6d;
        /// <summary>
        /// A client waits up to this many seconds beyond SilentSeconds, so it waits 6 to 12 s in
        /// all.
        /// </summary>
        private const double TakeOverSpread = 6d;

        /// <summary>
        /// A stable hash, so every client reads and writes the same ZDO key.
        /// </summary>
        private static readonly int BeatKey = "RM_sorter_beat".GetStableHashCode();

        /// <summary>
        /// Shared by all sorters and filled in by the first one that wakes.
        /// </summary>
        private static int _pieceMask;

        private ZNetView  _nview;
        private Container _container;
        private Inventory _watched;
        private bool      _changed = true;
        private float     _nextRetry;
        private float     _nextBeat;

        private void Awake()
        {
            _nview     = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            if (_pieceMask == 0)
            {
                _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // The first tick comes after a random 0.5 to 1 s, so sorters loaded together do not
            // all tick on the same frame.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(TickSeconds, 1f), TickSeconds);
        }

        private void Tick()
        {
            if (_container == null || _nview == null || !_nview.IsValid())
            {
                return;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            Watch(inventory);

            if (!_nview.IsOwner())
            {
                // A chest with nothing waiting is never claimed, and neither is one seen only by a
                // client with no player.
                if (inventory.NrOfItems() > 0 && Player.m_localPlayer != null && OwnerIsSilent(SilentSeconds + ClientSpread()))
                {
                    TakeOver();
                }
                return;
            }

            // Only an owner that sorts beats: one with no player (a dedicated server) stays silent,
            // so that a client takes the chest over.
            if (Player.m_localPlayer == null)
            {
                return;
            }
            Beat();

            if (inventory.NrOfItems() == 0)
            {
                return;
            }
            // Sorts on every change, and otherwise retries now and then for room freed elsewhere.
            if (!_changed && Time.time < _nextRetry)
            {
                return;
            }

            Sort(inventory);
            _changed = false;
            _nextRetry = Time.time + RetrySeconds;
        }

        private void Watch(Inventory source)
        {
            // Subscribes once per inventory object, so repeated ticks do not stack handlers.
            if (_watched == source)
            {
                return;
            }
            _watched = source;
            source.m_onChanged += () => _changed = true;
        }

        private void Beat()
        {
            if (Time.time < _nextBeat || ZNet.instance == null)
            {
                return;
            }
            _nextBeat = Time.time + BeatSeconds;

            ZDO zdo = _nview.GetZDO();

            // Writing the beat bumps the data revision; a container that was up to date stays so,
            // rather than reloading its inventory for a heartbeat.
            bool current = _container.m_lastRevision == zdo.DataRevision;
            zdo.Set(BeatKey, ZNet.instance.GetTime().Ticks);
            if (current)
            {
                _container.m_lastRevision = zdo.DataRevision;
            }
        }

        private bool OwnerIsSilent(double seconds = SilentSeconds)
        {
            if (ZNet.instance == null)
            {
                return false;
            }
            // A chest that was never beaten reads 0 ticks, the start of DateTime, so it always
            // counts as silent.
            long beat = _nview.GetZDO().GetLong(BeatKey, 0L);
            return (ZNet.instance.GetTime() - new DateTime(beat)).TotalSeconds > seconds;
        }

        /// <summary>A per-session delay of up to <see cref="TakeOverSpread"/> seconds.</summary>
        private static double ClientSpread()
        {
            // The low 16 bits of the session ID scale to 0 to 6 s. For example, 32768 / 65535 * 6
            // is about 3.0 s.
            return (ZDOMan.GetSessionID() & 0xFFFF) / 65535d * TakeOverSpread;
        }

        private void TakeOver()
        {
            Jotunn.Logger.LogInfo("Rift Sorting Chest: its owner does not answer; taking it over.");
            _nview.ClaimOwnership();
            // Clearing the timer makes the beat go out at once, so other clients stop seeing a
            // silent owner.
            _nextBeat = 0f;
            Beat();
        }

        private void Sort(Inventory source)
        {
            List<Container> targets = FindTargets();
            if (targets.Count == 0)
            {
                return;
            }

            int moved = 0;
            var touched = new HashSet<Container>();

            // Iterates over a copy, because RemoveItem changes the source inventory during the
            // loop.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(source.GetAllItems()))
            {
                foreach (Container target in targets)
                {
                    Inventory dest = target.GetInventory();
                    // Only chests that already hold an item of the same name are filled.
                    if (!dest.ContainsItemByName(item.m_shared.m_name) || !HasRoomFor(dest, item))
                    {
                        continue;
                    }

                    // Ownership of the target is taken before its inventory is written.
                    if (!target.IsOwner())
                    {
                        target.m_nview.ClaimOwnership();
                    }

                    // AddItem can move part of a stack and shrink item.m_stack, so the size is
                    // recorded first.
                    int before = item.m_stack;
                    if (dest.AddItem(item))
                    {
                        source.RemoveItem(item);
                        // Counts single items rather than stacks. A full stack of 50 adds 50.
                        moved += before;
                        touched.Add(target);
                        break;
                    }

                    // Part of the stack went in; the rest tries the next chest.
                    if (item.m_stack < before)
                    {
                        moved += before - item.m_stack;
                        touched.Add(target);
                    }
                }
            }

            if (moved == 0)
            {
                return;
            }

            // A single change notice covers all the moves.
            source.Changed(false, false);

            Vector3 from = transform.position + Vector3.up;
            foreach (Container target in touched)
            {
                TrailFx.Trail(from, target.transform.position + Vector3.up * 0.5f);
            }

            InventoryGui gui = InventoryGui.instance;
            // The effect and message appear only when the local player has this chest open.
            if (gui != null && gui.m_currentContainer == _container)
            {
                gui.m_moveItemEffects.Create(transform.position, Quaternion.identity);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format("$riftmagic_sorter_sorted {0}", moved));
            }
        }

        /// <summary>Chests in range that may be filled, nearest first.</summary>
        private List<Container> FindTargets()
        {
            var targets = new List<Container>();
            var seen = new HashSet<Container>();
            Vector3 here = transform.position;
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();

            foreach (Collider collider in Physics.OverlapSphere(here, RiftConfig.SorterRange.Value, _pieceMask))
            {
                Container chest = collider.GetComponentInParent<Container>();
                if (chest == null || chest == _container || !seen.Add(chest))
                {
                    continue;
                }

                // Other sorters, carried or cart storage and self-emptying containers are left alone.
                if (chest.GetComponent<RiftSorter>() != null || chest.m_rootObjectOverride != null || chest.m_wagon != null || chest.m_autoDestroyEmpty)
                {
                    continue;
                }
                if (chest.GetComponent<Piece>() == null || chest.GetInventory() == null)
                {
                    continue;
                }

                ZNetView nview = chest.m_nview;
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                // The owner knows its in-use state directly; other clients read the flag shared in
                // the ZDO.
                bool inUse = chest.IsOwner() ? chest.IsInUse() : nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
                if (inUse || !chest.CheckAccess(playerId) || !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
                {
                    continue;
                }

                // Loads the target's inventory from its ZDO before it is checked and filled.
                chest.Load();
                targets.Add(chest);
            }

            // Squared distances keep the same order as distances without taking roots.
            targets.Sort((a, b) => (a.transform.position - here).sqrMagnitude.CompareTo((b.transform.position - here).sqrMagnitude));
            return targets;
        }

        private static bool HasRoomFor(Inventory dest, ItemDrop.ItemData item)
        {
            // An empty slot takes anything. Otherwise there must be a partial stack with the same
            // name, quality and world level.
            if (dest.HaveEmptySlot())
            {
                return true;
            }
            // Items that never stack cannot join an existing stack.
            if (item.m_shared.m_maxStackSize <= 1)
            {
                return false;
            }
            foreach (ItemDrop.ItemData held in dest.GetAllItems())
            {
                if (held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality && held.m_worldLevel == item.m_worldLevel && held.m_stack < held.m_shared.m_maxStackSize)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Opening a sorting chest whose owner is silent takes it over.</summary>
        [HarmonyPatch(typeof(Container), "Interact")]
        private static class ContainerInteract
        {
            private static void Prefix(Container __instance, bool hold)
            {
                // Hold interactions never take the chest over.
                if (hold)
                {
                    return;
                }

                RiftSorter sorter = __instance.GetComponent<RiftSorter>();
                if (sorter == null || sorter._nview == null || !sorter._nview.IsValid() || sorter._nview.IsOwner())
                {
                    return;
                }
                if (!sorter.OwnerIsSilent())
                {
                    return;
                }
                // The ward is checked only for chests that ask for it.
                if (__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
                {
                    return;
                }
                if (!__instance.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
                {
                    return;
                }

                // This runs before the game's Interact, so the chest is already owned here when it
                // opens.
                sorter.TakeOver();
            }
        }
    }
}
