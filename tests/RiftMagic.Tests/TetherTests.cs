/*
 * Exercises the Rift Tether ring through the local player. Ring resets the player's trinket slot,
 * inventory and cooldown key, then hands over a new ring that may name a species in its custom
 * data. Wear re-equips the ring, runs 0.2 s and returns the messages shown. Companions are bound
 * through SaddleTests helpers and released after every test, so each test starts with none. Tests
 * that raise ZoneSystem's water level put it back to 0 in finally blocks.
 */
using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The Rift Tether: a ring that calls a rift companion to the player's side. Each test's companions leave with it.</summary>
    public class TetherTests : System.IDisposable
    {
        /// <summary>
        /// xunit builds a new instance per test and disposes it afterwards, so every test's
        /// companions are released.
        /// </summary>
        public void Dispose() => SaddleTests.ReleaseAll();

        /// <summary>A fresh ring in the player's inventory, set to call <paramref name="species"/> (any companion when empty), its cooldown cleared.</summary>
        private static ItemDrop.ItemData Ring(string species = "")
        {
            Player player = Player.m_localPlayer;
            // The cooldown key lives on the player, not the ring, so it must be cleared here for a
            // new ring to be ready.
            player.m_customData.Remove("RM_tether_ready");
            player.UnequipItem(player.m_trinketItem);
            // After unequipping the worn trinket and clearing the inventory, the new ring is the
            // only item.
            player.GetInventory().RemoveAll();
            ItemDrop.ItemData ring = SaddleTests.GiveItem(RiftTether.PrefabName);
            // With an empty species no key is set, and the ring calls any companion.
            if (species.Length > 0) ring.m_customData["RM_tether_species"] = species;
            // Drops the pickup messages, so Wear returns only the tether's answer.
            Host.TakeOutput();
            return ring;
        }

        /// <summary>Puts the ring on, lets the server answer, and returns what the player was told.</summary>
        private static string Wear(ItemDrop.ItemData ring)
        {
            Player player = Player.m_localPlayer;
            // Unequipping first makes the equip count as fresh even when the ring is already worn.
            player.UnequipItem(ring);
            Assert.True(player.EquipItem(ring));
            Host.Run(0.2f);
            return string.Join(" | ", Host.TakeOutput());
        }

        [Fact]
        public void TetherIsARingCraftedAtTheBlackForge()
        {
            World.Start();
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == RiftTether.PrefabName);
            Assert.Equal("blackforge", recipe.m_craftingStation.name);
            Assert.Equal(1, recipe.m_minStationLevel);
            Assert.Equal(new[] { "BlackCore", "BlackMetal", "GreydwarfEye", "LeatherScraps" }, recipe.m_resources.Select(r => r.m_resItem.name));
            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            Assert.Equal(ItemDrop.ItemData.ItemType.Trinket, shared.m_itemType);
            Assert.Null(shared.m_equipStatusEffect);
            Assert.Equal("Rift Tether", Localization.instance.Localize(shared.m_name));
        }

        [Fact]
        public void WearingTheTetherCallsTheCompanionAndSendsTheOthersHome()
        {
            // The boar is commanded to follow the player. The player then stands far from both
            // companions, at z=150, so the wolf's arrival proves the pull.
            RiftCompanion boar = SaddleTests.BindCompanion("Boar", new Vector3(1000f, 0f, -40f));
            boar.GetComponent<Tameable>().Command(Player.m_localPlayer);
            RiftCompanion wolf = SaddleTests.BindCompanion("Wolf", new Vector3(1000f, 0f, 0f));
            Player player = Player.m_localPlayer;
            player.transform.position = new Vector3(1000f, 0f, 150f);
            ItemDrop.ItemData ring = Ring("Wolf");

            Assert.Contains("Kori the Riftwolf is pulled through the rift to your side.", Wear(ring));
            Assert.True(Vector3.Distance(wolf.transform.position, player.transform.position) < 5f);
            Assert.Equal(0f, wolf.transform.position.y, 2);
            Assert.Equal(player.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());
            // Companions not being called are sent to the player's home point, and their follow
            // target is cleared to an empty string.
            Assert.True(Vector3.Distance(boar.transform.position, RiftCompanion.HomeOf(player)) < 1f);
            Assert.Equal("", boar.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow));

            // Worn again at once: the ring has not recovered.
            Assert.StartsWith("The Rift Tether has not recovered yet. Ready in 9:5", Wear(ring));
        }

        [Fact]
        public void TetherRefusalsEachSayWhy()
        {
            World.Start();
            SaddleTests.ReleaseAll();
            // With all companions released, the ring has nothing to call.
            Assert.Equal("You have no rift companion to call.", Wear(Ring()));

            RiftCompanion wolf = SaddleTests.BindCompanion("Wolf", new Vector3(1040f, 0f, 0f));
            ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
            zdo.Set(CompanionKeys.Resting, true);
            // The Resting flag alone blocks the call.
            Assert.Equal("Kori the Riftwolf is still recovering from the rift, and cannot come yet.", Wear(Ring()));
            zdo.Set(CompanionKeys.Resting, false);
            Character body = wolf.GetComponent<Character>();
            body.SetHealth(body.GetMaxHealth() * 0.3f);
            // Health at 30% of maximum is refused, and the message shows the percentage.
            Assert.Equal("Kori the Riftwolf is too badly hurt to come through the rift: 30%.", Wear(Ring()));

            // At water level 0 there is no water for a serpent at the player's spot.
            Assert.Equal("There is no open water here for a serpent to come through.", Wear(Ring("Serpent")));

            // Out at sea, a serpent comes up in the deep water behind its swimming player.
            RiftCompanion serpent = SaddleTests.BindCompanion("Serpent", new Vector3(1040f, 0f, 60f));
            Player.m_localPlayer.transform.position = new Vector3(1040f, 0f, 200f);
            ZoneSystem.instance.m_waterLevel = 10f;
            try
            {
                // At water level 10 the serpent comes up at the water surface (y = 10) within 10 m
                // of the player across the ground.
                Assert.Contains("Kori the Rift Serpent is pulled through the rift to your side.", Wear(Ring("Serpent")));
                Assert.Equal(10f, serpent.transform.position.y, 3);
                Assert.True(Utils.DistanceXZ(serpent.transform.position, Player.m_localPlayer.transform.position) < 10f);
            }
            finally
            {
                ZoneSystem.instance.m_waterLevel = 0f;
            }
            ZoneSystem.instance.m_waterLevel = 10f;
            try
            {
                // The same raised water leaves a land companion nowhere to stand.
                Assert.Equal("There is no ground here for a companion to land on.", Wear(Ring("Wolf")));
            }
            finally
            {
                ZoneSystem.instance.m_waterLevel = 0f;
            }
        }

        [Fact]
        public void MiddleClickChoosesWhichCompanionTheTetherCalls()
        {
            World.Start();
            SaddleTests.ReleaseAll();
            // Wolf is bound before Boar, and clicks step through them in that order: the first
            // click moves to the Tusker, the second back to the wolf.
            SaddleTests.BindCompanion("Wolf", new Vector3(1080f, 0f, 0f));
            SaddleTests.BindCompanion("Boar", new Vector3(1080f, 0f, 20f));
            ItemDrop.ItemData ring = Ring();
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null);
            // One frame lets the opened inventory build its grid elements before one is picked as
            // hovered.
            Host.Frame();
            gui.m_playerGrid.m_hoveredElement = gui.m_playerGrid.m_elements.First(e => e.m_pos.x == ring.m_gridPos.x && e.m_pos.y == ring.m_gridPos.y);
            string Click()
            {
                // Middle mouse is button index 2; its press is set for the next frame, which the
                // run then reaches.
                ZInput.m_mouseButtons[2].m_downFrame = Time.frameCount + 1;
                Host.Run(0.2f);
                return string.Join(" | ", Host.TakeOutput());
            }
            Assert.Equal("The Rift Tether now calls Kori the Rift Tusker.", Click());
            Assert.Equal("The Rift Tether now calls Kori the Riftwolf.", Click());
            gui.Hide();

            string tip = ItemDrop.ItemData.GetTooltip(ring, 1, false, 1f, -1, false);
            // Before wearing, the tooltip shows the chosen companion and Ready; after one call it
            // shows the countdown.
            Assert.Contains("Calls: <color=#c9a6ff>Kori the Riftwolf</color>\n<color=#9be38f>Ready</color>", tip);
            Assert.Contains("Kori the Riftwolf is pulled through the rift to your side.", Wear(ring));
            Assert.Contains("Ready in 9:5", ItemDrop.ItemData.GetTooltip(ring, 1, false, 1f, -1, false));
        }
    }
}
