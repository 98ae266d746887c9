/*
 * Build.Place builds a piece the way the player does: it makes a placement ghost, aims the game
 * camera and calls TryPlacePiece. RiftSorterTests check the sorting chest's recipe and hammer
 * listing, that it opens and stores like a chest, that stacks put into it move to a nearby chest
 * already holding that item, and how ownership passes using a heartbeat value on the chest's ZDO.
 * Other tests cover a sorter with no local player, and the eyes and seam light following the lid
 * and the console settings. Tests that open the inventory window or change settings undo this in
 * finally blocks.
 */
using System.Linq;
using RiftMagic.Config;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>Building as the player does: a placement ghost and the camera's aim.</summary>
    internal static class Build
    {
        /// <summary>The local player builds <paramref name="prefab"/> where the camera at <paramref name="eye"/> aims at <paramref name="target"/>; null when it may not stand there.</summary>
        internal static GameObject Place(string prefab, Vector3 eye, Vector3 target, out Player.PlacementStatus status)
        {
            Player player = Player.m_localPlayer;
            GameObject piece = ZNetScene.instance.GetPrefab(prefab);
            // The flag is on only while the ghost is instantiated, so the ghost copy does not
            // start as a networked object. Pieces made later start normally.
            ZNetView.m_forceDisableInit = true;
            player.m_placementGhost = Object.Instantiate(piece);
            ZNetView.m_forceDisableInit = false;
            // With its colliders off, the camera's aim can pass through the ghost and reach the
            // ground behind it.
            foreach (Collider collider in player.m_placementGhost.GetComponentsInChildren<Collider>())
            {
                collider.enabled = false;
            }
            // TryPlacePiece places where the game camera aims, so the camera is put at the eye and
            // turned toward the target.
            GameCamera.instance.transform.position = eye;
            GameCamera.instance.transform.rotation = Quaternion.LookRotation(target - eye);
            bool placed = player.TryPlacePiece(piece.GetComponent<Piece>());
            status = player.m_placementStatus;
            Object.DestroyImmediate(player.m_placementGhost);
            player.m_placementGhost = null;
            // When placement succeeds, the new piece is the last piece in Piece.s_allPieces with
            // this prefab name. When it fails, null is returned and status holds the reason.
            return placed ? Piece.s_allPieces.Last(p => Utils.GetPrefabName(p.gameObject) == prefab).gameObject : null;
        }
    }

    /// <summary>The Rift Sorting Chest, each test's chests at their own spot.</summary>
    public class RiftSorterTests
    {
        /// <summary>
        /// Spawns a chest at ground height with no rotation, skipping the building step.
        /// </summary>
        private static Container Chest(string prefab, float x, float z = 0f)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Container>();
        }

        private static void Put(Container chest, string item, int amount)
        {
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), amount);
        }

        private static int Count(Container chest, string item)
        {
            // CountItems matches the shared name token, so the token is read from the item prefab.
            return chest.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        private static void Close()
        {
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void BuiltWithTheHammerItOpensAndStoresLikeAChest()
        {
            World.Start();
            Piece stock = ZNetScene.instance.GetPrefab("piece_chest_grausten").GetComponent<Piece>();
            Piece sorter = ZNetScene.instance.GetPrefab("RM_RiftSortingChest").GetComponent<Piece>();
            // The sorter must be on the hammer's build list and need the same crafting station as
            // the stock Grausten chest.
            Assert.Contains(sorter.gameObject, ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal(stock.m_craftingStation, sorter.m_craftingStation);
            // The costs must be exactly these three, in this order, with the Molten Core count
            // taken from config.
            Assert.Equal(new[] { ("Grausten", 15), ("Blackwood", 5), ("MoltenCore", RiftConfig.SorterMoltenCores.Value) },
                sorter.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            Assert.Equal("Rift Sorting Chest", Localization.instance.Localize(sorter.m_name));
            Assert.StartsWith("A Grausten chest with a Molten Core", Localization.instance.Localize(sorter.m_description));

            Player player = Player.m_localPlayer;
            foreach (Piece.Requirement cost in sorter.m_resources)
            {
                player.GetInventory().AddItem(cost.m_resItem.gameObject, cost.m_amount);
            }
            // The eye is 3 m up and 3 m back from the spot, and the piece must land within 1 cm of
            // it.
            Container built = Build.Place("RM_RiftSortingChest", new Vector3(2000f, 3f, -3f), new Vector3(2000f, 0f, 0f), out _).GetComponent<Container>();
            Assert.True(Vector3.Distance(new Vector3(2000f, 0f, 0f), built.transform.position) < 0.01f);
            // The player was given exactly the costs, so no Molten Core may be left once the chest
            // is built.
            Assert.Equal(0, player.GetInventory().CountItems("$item_moltencore"));
            Assert.Equal("Rift Sorting Chest", Localization.instance.Localize(built.m_name));

            Assert.True(built.Interact(player, false, false));
            Assert.Same(built, InventoryGui.instance.m_currentContainer);
            Put(built, "Coal", 3);
            Close();
            Assert.Equal(3, Count(built, "Coal"));
        }

        [Fact]
        public void SortsEachStackIntoTheNearestChestInRangeThatHoldsItAndHasRoom()
        {
            World.Start();
            // The range is set to 10 m for this layout and put back in the finally block.
            float range = RiftConfig.SorterRange.Value;
            RiftConfig.SorterRange.Value = 10f;
            Container sorter = Chest("RM_RiftSortingChest", 2100f);
            // Seen from the sorter, the first wood chest is 3 m away, the second 6 m, the stone
            // chest 4 m and the resin chest 14 m, which is outside the 10 m range.
            Container near = Chest("piece_chest_wood", 2103f);
            Container far = Chest("piece_chest_wood", 2106f);
            Container full = Chest("piece_chest_wood", 2100f, 4f);
            Container outOfRange = Chest("piece_chest_wood", 2100f, -14f);
            Put(near, "Wood", 1);
            Put(far, "Wood", 1);
            // Ten stacks of 50 stone fill this chest, so it has no room for the sorter's stone.
            for (int i = 0; i < 10; i++)
            {
                Put(full, "Stone", 50);
            }
            Put(outOfRange, "Resin", 1);
            try
            {
                sorter.Interact(Player.m_localPlayer, false, false);
                // Output from opening the chest is dropped here, so the later Contains check sees
                // only what sorting printed.
                Host.TakeOutput();
                Put(sorter, "Wood", 30);
                Put(sorter, "Stone", 5);
                Put(sorter, "Resin", 4);
                Put(sorter, "Coal", 2);
                Host.Run(1f);

                // All 30 wood go to the nearer chest (1 + 30 = 31) and the farther one keeps its
                // 1.
                Assert.Equal((31, 1), (Count(near, "Wood"), Count(far, "Wood")));
                // Stone stays because its only chest is full, resin because its chest is out of
                // range, and coal because no chest holds any.
                Assert.Equal((0, 5, 4, 2), (Count(sorter, "Wood"), Count(sorter, "Stone"), Count(sorter, "Resin"), Count(sorter, "Coal")));
                Assert.Contains("Sorted into nearby chests: 30", Host.TakeOutput());
            }
            finally
            {
                Close();
                RiftConfig.SorterRange.Value = range;
            }
        }

        [Fact]
        public void OpeningASorterWhoseOwnerIsSilentTakesItOver()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            Container silent = Chest("RM_RiftSortingChest", 2200f);
            Container alive = Chest("RM_RiftSortingChest", 2200f, 20f);
            Container wood = Chest("piece_chest", 2202f);
            Put(wood, "Wood", 1);
            // This is the heartbeat key, hashed with GetStableHashCode.
            int beat = "RM_sorter_beat".GetStableHashCode();
            // Both chests are given an owner other than this client, as the later IsOwner checks
            // show.
            silent.m_nview.GetZDO().SetOwner(424242L);
            alive.m_nview.GetZDO().SetOwner(424242L);
            Host.Run(1f);
            // After a second, only this chest gets a fresh heartbeat, set to the current network
            // time, so its owner looks alive and the other chest's owner looks silent.
            alive.m_nview.GetZDO().Set(beat, ZNet.instance.GetTime().Ticks);
            try
            {
                // Interact still returns true, but no window opens and the owner stays the same.
                Assert.True(alive.Interact(player, false, false));
                Assert.Null(InventoryGui.instance.m_currentContainer);
                Assert.False(alive.m_nview.IsOwner());

                Assert.True(silent.Interact(player, false, false));
                Assert.Same(silent, InventoryGui.instance.m_currentContainer);
                Assert.True(silent.m_nview.IsOwner());
                Put(silent, "Wood", 7);
                Host.Run(1f);
                // The 7 wood go to the wood chest 2 m away (1 + 7 = 8), and the new owner writes
                // its own heartbeat.
                Assert.Equal(8, Count(wood, "Wood"));
                Assert.True(silent.m_nview.GetZDO().GetLong(beat, 0L) > 0L);
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void AnOwnerWithNoPlayerLeavesItsSorterToAClient()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            Container sorter = Chest("RM_RiftSortingChest", 2250f);
            Container wood = Chest("piece_chest", 2252f);
            Put(wood, "Wood", 1);
            Put(sorter, "Wood", 4);
            // A dedicated server owns the chest: it has no player, so it does not sort.
            Player.m_localPlayer = null;
            try
            {
                Host.Run(3f);
            }
            finally
            {
                Player.m_localPlayer = player;
            }
            // After three seconds without a player, all 4 wood are still in the sorter.
            Assert.Equal(4, Count(sorter, "Wood"));

            // The chest handed to another peer: this client finds that owner silent and sorts it at once.
            sorter.m_nview.GetZDO().SetOwner(424242L);
            // Within a second this client takes the chest over and sorts it: 1 + 4 = 5 wood.
            Host.Run(1f);
            Assert.True(sorter.m_nview.IsOwner());
            Assert.Equal(5, Count(wood, "Wood"));
        }

        [Fact]
        public void EyesAndSeamFollowTheLidAndTheSettings()
        {
            World.Start();
            Container sorter = Chest("RM_RiftSortingChest", 2300f);
            // The player stands before the chest looking at it, the game camera behind him.
            Player.m_localPlayer.transform.position = new Vector3(2300f, 0f, 6f);
            Player.m_localPlayer.SetLookDir(-Vector3.forward);
            Host.Run(0.2f);
            Transform eyes = sorter.transform.Find("rift_eyes");
            Transform left = eyes.Find("eyeL");
            Light seam = sorter.transform.Find("rift_seam/rift_seam_light").GetComponent<Light>();
            Vector3 shut = left.position;
            float shutGlow = seam.intensity;
            // With the lid shut, the left eye sits half the eye spacing left of the chest's
            // centre, at the configured height and forward offset, rounded to one decimal.
            Assert.Equal(2300f - RiftConfig.SorterEyeSpacing.Value / 2f, shut.x, 1);
            Assert.Equal(RiftConfig.SorterEyeUp.Value, shut.y, 1);
            Assert.Equal(RiftConfig.SorterEyeForward.Value, shut.z, 1);
            try
            {
                sorter.Interact(Player.m_localPlayer, false, false);
                Host.Run(0.5f);
                // Opening the lid lifts the eyes more than 0.4 m and moves them behind the chest's
                // origin.
                Assert.True(left.position.y > shut.y + 0.4f && left.position.z < 0f, "the eyes ride up and back with the lid");
                Assert.True(seam.intensity > shutGlow * 1.5f, "the seam glows brighter while open");

                // devcommands toggles cheats, so it is typed only when they are off; typing it
                // while they are on would turn them off.
                if (!Terminal.m_cheat)
                {
                    Host.Type("devcommands");
                }
                Host.Type("rift_eyes chest spacing 0.4");
                Host.Type("rift_eyes chest glow 0");
                Host.Frame();
                // A spacing of 0.4 puts the two eyes 0.4 m apart, and a glow of 0 switches the
                // seam light off.
                Assert.Equal(0.4f, Vector3.Distance(left.position, eyes.Find("eyeR").position), 1);
                Assert.False(seam.enabled);
                Host.Type("rift_eyes chest size 0");
                Host.Frame();
                // A size of 0 hides the eye object itself.
                Assert.False(left.gameObject.activeSelf);
            }
            finally
            {
                Close();
                // The console commands change these config entries, so each one is reset to its
                // default. The cheat state is not changed back.
                RiftConfig.SorterEyeSpacing.Value = (float)RiftConfig.SorterEyeSpacing.DefaultValue;
                RiftConfig.SorterSeamGlow.Value = (float)RiftConfig.SorterSeamGlow.DefaultValue;
                RiftConfig.SorterEyeSize.Value = (float)RiftConfig.SorterEyeSize.DefaultValue;
            }
        }
    }
}
