/*
 * Checks that the single World.Start leaves the plug-in fully registered. The log must hold its
 * version line and no failure lines. Items and pieces must be in ObjectDB and ZNetScene, the
 * hammer must offer its pieces, and the config sections must be on disk. Localization, console
 * commands and the skill are checked too. The other tests check that a live config change reaches
 * item data and that a ZDO with an unknown prefab hash is handled.
 */
using System.IO;
using System.Linq;
using RiftMagic.Config;
using RiftMagic.Spells;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The plug-in started as the example starts it: everything it registers is there.</summary>
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAndRegistersEverything()
        {
            World.Start();
            string[] log = World.Log.ToArray();
            Assert.Contains(log, l => l.Contains("Rift Magic 1.6.8 loaded."));
            Assert.DoesNotContain(log, l => l.Contains("patch(es) failed") || l.Contains("Failed to register"));

            // Each item must exist both as an item in ObjectDB and as a spawnable prefab in
            // ZNetScene; the name is the assert message, so a failure says which one.
            foreach (string item in new[] { "RM_RiftCore", "RM_StaffRiftwalker", "RM_StaffGnarledRoot", "RM_SerpentPearl",
                         "RM_BlueberryPie", "RM_BlueberryPieUncooked", "RM_RottenPie", "RM_RottenPieUncooked", "RM_RiftSaddle",
                         "RM_RiftSaddle_Wolf", "RM_RiftTether", "RM_RiftAegis" })
            {
                Assert.True(ObjectDB.instance.GetItemPrefab(item) != null, item);
                Assert.True(ZNetScene.instance.GetPrefab(item) != null, item);
            }
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == "RM_StaffRiftwalker");
            // These are checked only in ZNetScene, as spawned or built objects rather than items.
            foreach (string prefab in new[] { "RM_RiftAnchor", "RM_Riftling", "RM_RiftStableBeacon", "RM_RiftSortingChest" })
            {
                Assert.True(ZNetScene.instance.GetPrefab(prefab) != null, prefab);
            }
            PieceTable hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(hammer.m_pieces, p => p.name == "RM_RiftSortingChest");
            // Garden beds are matched by prefix because their names vary after it.
            Assert.Contains(hammer.m_pieces, p => p.name.StartsWith("RM_GardenBed_"));

            // The config file, with the per-species sections.
            string cfg = File.ReadAllText(Path.Combine(World.Root, "BepInEx", "config", RiftMagicPlugin.PluginGuid + ".cfg"));
            Assert.Contains("[Blink]", cfg);
            Assert.Contains("[Rift Companion: Wolf]", cfg);

            // English words, the console commands, the skill and the Game.Start RPCs.
            Assert.Equal("Riftwalker's Staff", Localization.instance.Localize("$riftmagic_item_riftwalker"));
            Host.Type("help");
            // The help listing is joined into one string, so each command name is found anywhere
            // in it.
            string help = string.Join("\n", Host.TakeOutput());
            foreach (string command in new[] { "rift_saddle", "rift_eyes", "rift_bones", "rift_summon", "rift_restart" })
            {
                Assert.Contains(command, help);
            }
            // The skill must be the plug-in's own type, not the built-in ElementalMagic.
            Assert.NotEqual(Skills.SkillType.ElementalMagic, RiftSkills.Skill);
            Assert.NotNull(Player.m_localPlayer);
        }

        [Fact]
        public void ChangedSettingReachesTheStaves()
        {
            World.Start();
            var staff = ObjectDB.instance.GetItemPrefab("RM_StaffRiftwalker").GetComponent<ItemDrop>();
            float before = RiftConfig.BlinkEitrCost.Value;
            // The new eitr cost reaches the staff's shared attack data at once, with no restart.
            RiftConfig.BlinkEitrCost.Value = before + 7f;
            Assert.Equal(before + 7f, staff.m_itemData.m_shared.m_attack.m_attackEitr);
            RiftConfig.BlinkEitrCost.Value = before;
        }

        [Fact]
        public void UnknownPrefabIsSkippedAndLoggedOnce()
        {
            World.Start();
            int mark = World.Log.Count;
            // A ZDO whose prefab hash the test expects no prefab to match.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), 123456789);
            // Several frames pass, yet Assert.Single requires the missing prefab to be logged just
            // once; the scene must survive it.
            Host.Run(0.2f);
            Assert.Single(World.LogSince(mark), l => l.Contains("Missing prefab 123456789"));
            Assert.NotNull(ZNetScene.instance);
        }
    }
}
