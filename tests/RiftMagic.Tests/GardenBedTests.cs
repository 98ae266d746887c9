/*
 * Tests Garden Bed pieces: one per wooden beam type, built with the Hammer for eight times that
 * beam's cost, with a soil collider that takes seeds without cultivated ground, and plants on it
 * that grow under a roof while RiftConfig.GardenBedUnderRoof allows it. Each test works at its own
 * x coordinate (3000, 3100, 3200) so its beds and plants do not touch another test's.
 * GardenBedUnderRoof is turned off in one test and set back in finally.
 */
using System.Linq;
using RiftMagic.Config;
using RiftMagic.Example;
using RiftMagic.Garden;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>Garden Beds, each test on its own patch of terrain.</summary>
    public class GardenBedTests
    {
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            // Returns the bare GameObject, so a caller can get whichever component it needs.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        [Fact]
        public void OneBedPerBeamBuiltWithTheHammerForEightBeamsOfItsWood()
        {
            World.Start();
            var hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            // Each tuple names the beam prefab, the bed's prefab suffix, and the label in its
            // localized name.
            foreach (var (beam, key, label) in new[] { ("wood_beam", "wood", "Wood"), ("woodiron_beam", "woodiron", "Wood & Iron"),
                         ("darkwood_beam", "darkwood", "Darkwood"), ("ashwood_beam_2m", "ashwood", "Ashwood"), ("stave_beam_2m", "stave", "Stave") })
            {
                Piece wood = ZNetScene.instance.GetPrefab(beam).GetComponent<Piece>();
                Piece bed = ZNetScene.instance.GetPrefab("RM_GardenBed_" + key).GetComponent<Piece>();
                Assert.Contains(bed.gameObject, hammer);
                Assert.Equal("Garden Bed (" + label + ")", Localization.instance.Localize(bed.m_name));
                // The bed is built at the same crafting station as its beam.
                Assert.Equal(wood.m_craftingStation, bed.m_craftingStation);
                // Each resource amount is eight times the beam's, in the same order: a beam
                // costing 2 of a resource makes a bed that costs 16.
                Assert.Equal(wood.m_resources.Select(r => (r.m_resItem.name, r.m_amount * 8)), bed.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
                // Eight beam meshes sit under the bed's "new" child, matching the eightfold cost.
                Assert.Equal(8, bed.transform.Find("new").GetComponentsInChildren<Transform>().Count(t => t.name == "beam"));
                BoxCollider soil = bed.GetComponentInChildren<GardenBedSoil>().GetComponent<BoxCollider>();
                // The soil box is 6 m by 2 m and 0.17 m high.
                Assert.Equal(new Vector3(6f, 0.17f, 2f), soil.size);
            }

            Player player = Player.m_localPlayer;
            // Sixteen wood is exactly the cost, so after building none is left.
            player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 16);
            GameObject built = Build.Place("RM_GardenBed_wood", new Vector3(3000f, 3f, -3f), new Vector3(3000f, 0f, 0f), out _);
            // The bed sits where it was aimed, within 0.01 m.
            Assert.True(Vector3.Distance(new Vector3(3000f, 0f, 0f), built.transform.position) < 0.01f);
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            // A point at y 0.17, 1 m and 0.5 m from the bed's middle, lies on the soil top.
            Assert.True(GardenBed.IsOnSoil(new Vector3(3001f, 0.17f, 0.5f)));
        }

        [Fact]
        public void ASeedIsSownOnABedWithoutCultivatedGroundButNotBesideIt()
        {
            World.Start();
            Spawn("RM_GardenBed_darkwood", new Vector3(3100f, 0f, 0f));

            // Aimed at the soil top, the sapling is placed at the soil's height, 0.17 m.
            GameObject sown = Build.Place("sapling_carrot", new Vector3(3100f, 3f, -3f), new Vector3(3101f, 0.17f, 0f), out _);
            Assert.NotNull(sown);
            Assert.Equal(0.17f, sown.transform.position.y, 3);

            // 6 m off in z is well past the bed's 2 m depth, so the usual rule applies and
            // placement fails with NeedCultivated.
            Assert.Null(Build.Place("sapling_carrot", new Vector3(3100f, 3f, 3f), new Vector3(3100f, 0f, 6f), out Player.PlacementStatus status));
            Assert.Equal(Player.PlacementStatus.NeedCultivated, status);
            // The prefab still requires cultivated ground, so the bed makes an exception without
            // clearing that flag.
            Assert.True(ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>().m_cultivatedGroundOnly);
        }

        [Fact]
        public void APlantOnABedGrowsUnderARoofWhileTheSettingAllows()
        {
            World.Start();
            Spawn("RM_GardenBed_wood", new Vector3(3200f, 0f, 0f));
            Plant onBed = Spawn("sapling_carrot", new Vector3(3198f, 0.17f, 0f)).GetComponent<Plant>();
            Plant beside = Spawn("sapling_carrot", new Vector3(3200f, 0f, 5f)).GetComponent<Plant>();
            // A 5 s grow time lets the plant finish within the 10.5 s run.
            onBed.m_growTime = 5f;
            // Two beams 3 m above the planting spots form the roof.
            Spawn("wood_beam", new Vector3(3198f, 3f, 0f));
            Spawn("wood_beam", new Vector3(3202f, 3f, 0f));
            Host.Run(10.5f);
            // A grown plant is replaced, so the old Plant compares equal to null and a Pickable
            // stands in its place.
            Assert.True(onBed == null, "grown");
            Assert.Contains(Physics.OverlapSphere(new Vector3(3198f, 0.17f, 0f), 0.1f), c => c.GetComponent<Pickable>() != null);
            // A sapling beside the bed, on ground that is not cultivated, does not grow.
            Assert.Equal(Plant.Status.NotCultivated, beside.GetStatus());

            RiftConfig.GardenBedUnderRoof.Value = false;
            try
            {
                Plant roofed = Spawn("sapling_carrot", new Vector3(3202f, 0.17f, 0f)).GetComponent<Plant>();
                Host.Run(10.5f);
                // With the setting off, the roof blocks it and the status is NoSun.
                Assert.Equal(Plant.Status.NoSun, roofed.GetStatus());
            }
            finally
            {
                RiftConfig.GardenBedUnderRoof.Value = true;
            }
        }
    }
}
