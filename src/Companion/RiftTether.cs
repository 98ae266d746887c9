/*
 * Adds a craftable ring, cloned from a vanilla trinket with its effects removed, that asks
 * CompanionStable to summon a companion when the local player equips it. Each ring keeps its
 * chosen companion (species, name and id) in its own m_customData, while the cooldown is a single
 * timestamp in the player's m_customData. Middle-clicking the ring in the inventory requests the
 * companion list, and the reply moves the ring on to the next entry. Replies arrive through the
 * two events subscribed in Register. The static fields _awaitingFromTether and _cycling carry
 * context from each request to its reply, so only the latest request of each kind is remembered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RiftMagic.Items;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The Rift Tether: one ring that, when worn, calls the companion it is set to.
    ///
    /// It is an ordinary ring item, so equipping it goes through vanilla's own path, and the
    /// summon is sent only for the local player.
    /// </summary>
    internal static class RiftTether
    {
        /// <summary>
        /// Tether items are recognised by their shared m_name matching NameToken, not by this
        /// prefab name.
        /// </summary>
        internal const string PrefabName = "RM_RiftTether";
        internal const string NameToken = "$riftmagic_item_tether";

        private const string CloneSource = "TrinketBronzeHealth";
        /// <summary>
        /// Keys into the item's m_customData. The id is stored as the text "UserID:ID", which
        /// SelectedId parses back.
        /// </summary>
        private const string SpeciesKey = "RM_tether_species";
        private const string IdKey = "RM_tether_id";
        private const string NameKey = "RM_tether_name";
        /// <summary>
        /// Stored on the player, not the ring, so the cooldown is shared by every ring the player
        /// carries. The value is the UTC tick count at which summoning is allowed again.
        /// </summary>
        private const string ReadyKey = "RM_tether_ready";
        private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

        /// <summary>The purple the ring is tinted in.</summary>
        private static readonly Color TetherTint = new Color(0.62f, 0.32f, 1f);

        /// <summary>
        /// Set just before RequestSummon and consumed by OnSummonAnswered. A second request sent
        /// before the first reply overwrites it.
        /// </summary>
        private static bool _awaitingFromTether;

        /// <summary>The ring being re-aimed at the moment. Set before the list comes back and cleared
        /// once it has landed, so the reply knows which bead to write to — ItemData is reference-stable.</summary>
        private static ItemDrop.ItemData _cycling;

        /// <summary>
        /// Null-safe, so callers can pass an empty inventory slot or the result of a failed lookup.
        /// </summary>
        internal static bool IsTether(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == NameToken;
        }

        internal static void Register()
        {
            // If cloning fails, Register returns before subscribing to the events, so no replies
            // are ever handled.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneSource);
            if (prefab == null)
            {
                Logger.LogError("Could not clone '" + CloneSource + "'; the Rift Tether is unavailable.");
                return;
            }

            // The ring carries none of the trinket's effects: it exists to call a companion.
            StaffBuilder.Tint(prefab, TetherTint, 0.6f);
            // Editing the shared data changes the definition used by every instance of this
            // prefab.
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = "$riftmagic_item_tether_desc";
            shared.m_equipStatusEffect = null;
            shared.m_fullAdrenalineSE = null;
            shared.m_maxAdrenaline = 0f;

            // Rendered from the recolour, which is what the cursor in inventory will hold.
            IconMaker.RenderIcon(prefab, shared, true);

            ItemManager.Instance.AddItem(new CustomItem(prefab, false, new ItemConfig
            {
                Name = NameToken,
                Description = "$riftmagic_item_tether_desc",
                CraftingStation = "blackforge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "BlackCore", Amount = 2 },
                    new RequirementConfig { Item = "BlackMetal", Amount = 10 },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 10 },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 4 },
                },
            }));

            CompanionStable.SummonAnswered += OnSummonAnswered;
            CompanionStable.ListAnswered += OnListAnswered;
        }

        // ------------------------------------------------------------------ per-item state

        private static string Selected(ItemDrop.ItemData item)
        {
            // An empty string means the ring has never been aimed. The tooltip then shows the
            // first-use text, and an equip passes the empty species on to the summon.
            return item.m_customData.TryGetValue(SpeciesKey, out string prefab) ? prefab : "";
        }

        private static string SelectedName(ItemDrop.ItemData item)
        {
            return item.m_customData.TryGetValue(NameKey, out string name) ? name : "";
        }

        /// <summary>
        /// For example, "12345:67" gives ZDOID(12345, 67). A missing key, or a value without
        /// exactly one colon or with unparsable halves, gives ZDOID.None.
        /// </summary>
        private static ZDOID SelectedId(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue(IdKey, out string raw)) return ZDOID.None;
            string[] parts = raw.Split(':');
            return parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)
                ? new ZDOID(user, id) : ZDOID.None;
        }

        // ------------------------------------------------------------------ summoning

        internal static void Summon(Player player, string prefab, bool fromTether)
        {
            // Passes no specific individual, leaving the choice to the answer that comes back.
            Summon(player, prefab, ZDOID.None, fromTether);
        }

        /// <summary>
        /// Sends the summon request with a spot to arrive at; which individual answers is the
        /// server's to decide, in the callback below.
        /// </summary>
        private static void Summon(Player player, string prefab, ZDOID id, bool fromTether)
        {
            if (player == null) return;

            if (fromTether)
            {
                // Only ring summons are held back by the cooldown; other callers skip this check.
                TimeSpan left = CooldownLeft(player);
                if (left > TimeSpan.Zero)
                {
                    player.Message(MessageHud.MessageType.Center,
                        "$riftmagic_tether_cooldown " + Format(left));
                    return;
                }
            }

            Vector3 at;
            // Serpents need a water spot near the player rather than a landing point on ground.
            if (prefab == "Serpent")
            {
                if (!SerpentWater.NearPlayer(player, out at))
                {
                    player.Message(MessageHud.MessageType.Center, "$riftmagic_tether_nowater");
                    return;
                }
            }
            else if (!CompanionFollow.LandingPoint(player, out at))
            {
                // From the ring, no landing point means no summon; otherwise fall back to the
                // ground behind the player.
                if (fromTether)
                {
                    player.Message(MessageHud.MessageType.Center, "$riftmagic_tether_noground");
                    return;
                }
                // Only non-ring callers reach this fallback: three units behind where the player
                // faces.
                at = player.transform.position - player.transform.forward * 3f;
            }

            // Recorded so the reply knows whether to start the cooldown.
            _awaitingFromTether = fromTether;
            CompanionStable.RequestSummon(player, prefab, id, at, fromTether);
        }

        /// <summary>How the server answered, with the name, kind and health of the companion
        /// concerned. A summon made from the ring starts its cooldown.</summary>
        private static void OnSummonAnswered(CompanionStable.SummonResult result, string name, string kind, float health)
        {
            Player player = Player.m_localPlayer;
            // The flag is read and cleared before the null check, so it can never carry over into
            // the next reply.
            bool fromTether = _awaitingFromTether;
            _awaitingFromTether = false;
            if (player == null) return;

            switch (result)
            {
                case CompanionStable.SummonResult.Summoned:
                    if (fromTether)
                        player.m_customData[ReadyKey] = DateTime.UtcNow.Add(Cooldown).Ticks.ToString(CultureInfo.InvariantCulture);
                    player.Message(MessageHud.MessageType.Center, Describe(name, kind) + " $riftmagic_pet_recalled");
                    break;
                case CompanionStable.SummonResult.Recovering:
                    player.Message(MessageHud.MessageType.Center, Describe(name, kind) + " $riftmagic_tether_recovering");
                    break;
                case CompanionStable.SummonResult.Hurt:
                    player.Message(MessageHud.MessageType.Center,
                        Describe(name, kind) + " $riftmagic_tether_hurt " + Mathf.RoundToInt(health * 100f) + "%.");
                    break;
                default:
                    // Every other result lands here. If no kind was given, the generic "none" text
                    // is shown.
                    player.Message(MessageHud.MessageType.Center,
                        string.IsNullOrEmpty(kind) ? "$riftmagic_tether_none" : "$riftmagic_tether_nonekind " + Title(kind) + ".");
                    break;
            }
        }

        private static TimeSpan CooldownLeft(Player player)
        {
            if (!player.m_customData.TryGetValue(ReadyKey, out string raw)
                || !long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks))
                return TimeSpan.Zero;
            // This goes negative once the ready time has passed, which callers treat as ready. A
            // stored time more than ten minutes ahead, for example after the clock moved back, is
            // capped at the full cooldown.
            TimeSpan left = new DateTime(ticks, DateTimeKind.Utc) - DateTime.UtcNow;
            return left > Cooldown ? Cooldown : left;
        }

        private static string Format(TimeSpan span)
        {
            // Minutes are not wrapped at 60; for example, 9 minutes 5 seconds becomes "9:05".
            return ((int)span.TotalMinutes).ToString()
                + ':' + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string Describe(string name, string kind)
        {
            string noun = Title(kind);
            // For example, the name "Bjorn" with kind "Wolf" gives "Bjorn the " followed by the
            // wolf's title. With no name, it gives "$riftmagic_tether_your " followed by the
            // title.
            return string.IsNullOrEmpty(name) ? "$riftmagic_tether_your " + noun : name + " the " + noun;
        }

        private static string Title(string kind)
        {
            // Falls back to the raw kind when the species is unknown or has an empty title.
            return !string.IsNullOrEmpty(kind)
                && CompanionSpecies.TryFind(kind, out CompanionSpecies s) && s.TitleText.Length > 0
                ? s.TitleText : kind;
        }

        // ------------------------------------------------------------------ re-aiming it

        private static void OnListAnswered(List<CompanionStable.Listed> list)
        {
            // The pending ring is taken and cleared first, so a reply that arrives without a
            // middle click does nothing.
            ItemDrop.ItemData item = _cycling;
            _cycling = null;
            Player player = Player.m_localPlayer;
            if (item == null || player == null) return;

            Logger.LogInfo(string.Format("Rift Tether: the server lists {0} rift companion(s): ",
                list.Count) + string.Join(", ", list.ConvertAll(l => l.Prefab + " '" + l.Name + "' " + l.Id).ToArray()));

            if (list.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_tether_none");
                return;
            }

            ZDOID current = SelectedId(item);
            // This finds the ring's current position in the list by id. If there is no match, at
            // stays -1 and the ring moves to the first entry.
            int at = current.IsNone() ? -1 : list.FindIndex(l => l.Id == current);
            // A ring holding only a species, with no id, is matched to the first companion of that
            // species.
            if (at < 0 && current.IsNone()) at = list.FindIndex(l => l.Prefab == Selected(item)); // an old bead, named by species

            // The index wraps around; for example, with 3 entries and at = 2, the next entry is
            // list[0].
            CompanionStable.Listed next = list[(at + 1) % list.Count];
            item.m_customData[SpeciesKey] = next.Prefab;
            item.m_customData[NameKey] = next.Name ?? "";
            // Written in the same "UserID:ID" form that SelectedId parses.
            item.m_customData[IdKey] = next.Id.UserID.ToString(CultureInfo.InvariantCulture) + ':' + next.Id.ID.ToString(CultureInfo.InvariantCulture);
            player.Message(MessageHud.MessageType.Center, "$riftmagic_tether_now " + Describe(next.Name, next.Prefab) + ".");
        }

        // ------------------------------------------------------------------ summoning on equip

        /// <summary>
        /// Wearing the ring summons the companion it is set to, for the local player only, and only
        /// when the equip triggers its effects.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class HumanoidEquipItem
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, bool __result)
            {
                // A false __result means the equip failed. Equips made without effects, such as
                // silent ones, do not summon.
                if (!__result || !triggerEquipEffects || !IsTether(item)) return;

                Player player = __instance as Player;
                // Other players equipping a tether on this client send nothing.
                if (player != null && player == Player.m_localPlayer)
                    Summon(player, Selected(item), SelectedId(item), true);
            }
        }

        /// <summary>Middle click on an inventory item: cycle which companion the ring calls.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class InventoryGuiUpdate
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Mouse button 2 is the middle button.
                if (!InventoryGui.IsVisible() || !ZInput.GetMouseButtonDown(2)) return; // middle mouse

                Player player = Player.m_localPlayer;
                InventoryGrid grid = __instance.m_playerGrid;
                if (player == null || grid == null) return;

                InventoryElement element = grid.GetHoveredElement();
                if (element == null) return;
                Vector2i pos = grid.GetElementPos(element);
                // Only the player's own grid is checked, so rings in containers cannot be
                // re-aimed.
                ItemDrop.ItemData item = grid.GetInventory().GetItemAt(pos.x, pos.y);
                if (!IsTether(item)) return;

                // Set before the request goes out. Clicking another ring before the reply arrives
                // redirects the reply to that ring.
                _cycling = item;
                CompanionStable.RequestList(player);
            }
        }

        /// <summary>The called companion and the cooldown, appended after the item's own text.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool),
        })]
        private static class ItemTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!IsTether(item)) return;

                Player player = Player.m_localPlayer;
                string which = Selected(item);
                // The cooldown shown is the player's, so every ring shows the same time.
                TimeSpan left = player != null ? CooldownLeft(player) : TimeSpan.Zero;

                string extra = "\n\n$riftmagic_tether_calls: <color=#c9a6ff>"
                    + (which.Length == 0 ? "$riftmagic_tether_first" : Describe(SelectedName(item), which)) + "</color>\n"
                    + (left > TimeSpan.Zero ? "$riftmagic_tether_readyin " + Format(left) : "<color=#9be38f>$riftmagic_tether_ready</color>")
                    + "\n<color=#999999>$riftmagic_tether_cycle</color>";

                // The text is localised when a Localization instance exists; otherwise the raw
                // tokens are appended.
                __result += Localization.instance != null ? Localization.instance.Localize(extra) : extra;
            }
        }
    }
}
