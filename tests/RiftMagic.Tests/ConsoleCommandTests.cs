/*
 * Tests the mod's rift_* console commands by typing them through Host.Type and comparing what the
 * console and HUD said, joined into one string. Type turns cheats on, drains old output, types the
 * line, runs 0.1 s and returns the result; Dispose releases the test's companions and turns cheats
 * back off. Tests that change a species' config or a shared prefab set the old value back in
 * finally or at the end, because the values are shared with other tests. The companion tests bind
 * their creature at their own x coordinate so they stay apart.
 */
using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Example;
using RiftMagic.Visuals;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The mod's console commands, typed at the game's console with devcommands on. Each test's companions leave with it.</summary>
    public class ConsoleCommandTests : System.IDisposable
    {
        public void Dispose()
        {
            SaddleTests.ReleaseAll();
            // Cheats are turned back off so a later test starts from the game's usual state.
            Terminal.m_cheat = false;
        }

        /// <summary>Types <paramref name="line"/> with cheats on and returns what the console and HUD said.</summary>
        internal static string Type(string line)
        {
            // rift_* commands are cheat commands, so Type allows them first;
            // CommandsWithoutACreatureOrAWordSaySo shows the refusal when cheats are off.
            Terminal.m_cheat = true;
            // Earlier output is dropped so the result holds only this line's answer.
            Host.TakeOutput();
            Host.Type(line);
            Host.Run(0.1f);
            return string.Join(" | ", Host.TakeOutput());
        }

        [Fact]
        public void RiftSaddleFitsTheSpeciesAndRefusesAMissingBone()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(9300f, 0f, 0f));
            CompanionSpecies.TryFind("Wolf", out CompanionSpecies wolf);
            Transform saddle = pet.GetComponent<Tameable>().m_saddle.transform;
            // The old height and the saddle's height in the world are saved first, both to check
            // the change and to restore it.
            float height = wolf.SaddleHeight.Value, y = saddle.position.y;
            try
            {
                // "+0.5" nudges the current value instead of setting it, and the reply prints the
                // value with at most three decimal places, in invariant culture.
                Assert.Equal("Wolf saddle height = " + (height + 0.5f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Type("rift_saddle height +0.5"));
                Assert.True(saddle.position.y > y + 0.2f, "the saddle rises with its height");
                // The new value is also written to the species' config file on disk.
                Assert.Contains("SaddleHeight = " + (height + 0.5f).ToString(System.Globalization.CultureInfo.InvariantCulture), System.IO.File.ReadAllText(wolf.SaddleHeight.ConfigFile.ConfigFilePath));
                // An unknown bone is refused, and the reply points to rift_bones list.
                Assert.Equal("Wolf has no bone 'Tail9'. rift_bones Wolf list shows them all.", Type("rift_saddle wolf bone Tail9"));
                // Lox is refused outright because it has its own saddle.
                Assert.Equal("Lox wears a saddle of its own; there is no Rift Saddle to fit.", Type("rift_saddle lox scale 2"));
            }
            finally
            {
                // Restoring the height writes the old value back to the config.
                wolf.SaddleHeight.Value = height;
            }
        }

        [Fact]
        public void RiftEyesPlacesTheEyesAndAnExtraPair()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(9340f, 0f, 0f));
            CompanionSpecies.TryFind("Wolf", out CompanionSpecies wolf);
            Transform eyes = pet.GetComponentInChildren<CompanionEyes>().transform;
            float spacing = wolf.EyeSpacing.Value;
            try
            {
                // Distance between the two base eyes in world space.
                float Apart() => Vector3.Distance(eyes.Find("eyeL").position, eyes.Find("eyeR").position);
                float apart = Apart();
                Assert.Equal("Wolf eyes spacing = 0.6", Type("rift_eyes wolf spacing 0.6"));
                // The world distance changes by the change in spacing times the pet's lossy x
                // scale, with a tolerance of 0.01.
                Assert.Equal((0.6f - spacing) * pet.transform.lossyScale.x, Apart() - apart, 0.01f);
                // Pair 2 is the first extra pair, ExtraEyes[0], and "up +0.3" moves it relative to
                // the base EyeUp.
                string said = Type("rift_eyes wolf 2 up +0.3");
                Assert.Equal("Wolf eyes 2 = " + wolf.ExtraEyes[0].Value, said);
                // The pair's config is stored as a string and parsed here with EyePair.Parse.
                Assert.Equal(wolf.EyeUp.Value + 0.3f, EyePair.Parse(wolf.ExtraEyes[0].Value).Up, 3);
                // Two base eyes and the extra pair make four mesh renderers.
                Assert.Equal(4, eyes.GetComponentsInChildren<MeshRenderer>().Length);
                // "off" removes the extra pair and leaves the two base eyes.
                Assert.Equal("Wolf eyes 2 = off", Type("rift_eyes wolf 2 off"));
                Assert.Equal(2, eyes.GetComponentsInChildren<MeshRenderer>().Length);
            }
            finally
            {
                wolf.EyeSpacing.Value = spacing;
                // The extra pair's string config is set back to its default.
                wolf.ExtraEyes[0].Value = (string)wolf.ExtraEyes[0].DefaultValue;
            }
        }

        [Fact]
        public void RiftBonesMarksABoneThatTheSaddleThenTakes()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Boar", new Vector3(9380f, 0f, 0f));
            CompanionSpecies.TryFind("Boar", out CompanionSpecies boar);
            string bone = boar.SaddleBone.Value;
            try
            {
                string list = Type("rift_bones boar list");
                // Each line of the list shows an index, the bone and its parent after "<-".
                Assert.Contains("  1  Root  <- Armature", list);
                // Bone indexes start at 1, so bone 3 is the entry at position 2 of
                // CompanionRig.Bones.
                Assert.StartsWith("Boar bone 3/", Type("rift_bones boar 3"));
                Transform marked = BoneMarker.Current;
                Assert.Equal(CompanionRig.Bones(pet.transform)[2], marked);
                // "this" takes the bone that the marker is on.
                Assert.Equal("Boar saddle bone = " + marked.name, Type("rift_saddle boar bone this"));
                // The saddle moves to its new bone on the next frame.
                Host.Frame();
                Assert.Equal(marked, pet.GetComponent<Tameable>().m_saddle.GetComponent<BoneFollower>().Bone);
                Assert.Equal("Bone marker off.", Type("rift_bones boar off"));
                Assert.Null(BoneMarker.Current);
            }
            finally
            {
                boar.SaddleBone.Value = bone;
            }
        }

        [Fact]
        public void RiftSummonPullsTheCompanionToThePlayer()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(9420f, 0f, 0f));
            Player player = Player.m_localPlayer;
            // The player is moved 200 m away from the wolf.
            player.transform.position = new Vector3(9420f, 0f, 200f);
            // The command first says it is calling, then reports the arrival.
            Assert.Equal("Calling your Wolf through the rift... | Kori the Riftwolf is pulled through the rift to your side.", Type("rift_summon wolf"));
            Assert.True(Vector3.Distance(pet.transform.position, player.transform.position) < 5f);
            // The summoned companion also follows the player.
            Assert.Equal(player.gameObject, pet.GetComponent<MonsterAI>().GetFollowTarget());
        }

        [Fact]
        public void RiftPiePosesTheHeldPie()
        {
            World.Start();
            // This is the prefab's own transform, so any change made here lasts beyond the test.
            Transform pose = ZNetScene.instance.GetPrefab("RM_BlueberryPie").transform.Find("attach/pose");
            // Arguments are a position x y z, a rotation x y z, and then the scale.
            Assert.Equal("Held pie: position (0.1, 0.2, 0.3), rotation (0, 90, 0), scale 2", Type("rift_pie 0.1 0.2 0.3 0 90 0 2"));
            Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), pose.localPosition);
            Assert.Equal(2f, pose.localScale.x);
            // Sets the prefab's pose back to these values so that later tests do not see the test
            // pose.
            Type("rift_pie 0 0.05 0 0 0 0 1");
        }

        [Fact]
        public void CommandsWithoutACreatureOrAWordSaySo()
        {
            World.Start();
            int mark = World.Log.Count;
            SaddleTests.ReleaseAll();
            // The player is moved where there is no companion, and one frame later the move takes
            // effect.
            Player.m_localPlayer.transform.position = new Vector3(9460f, 0f, 0f);
            Host.Frame();
            // Cheats are off and Host.Type is used directly, to check the refusal that Type would
            // skip.
            Terminal.m_cheat = false;
            Host.TakeOutput();
            Host.Type("rift_bones");
            Assert.Equal(new[] { "'rift_bones' is a cheat command: turn on devcommands first." }, Host.TakeOutput());
            Assert.Equal("No companion in sight. Look at one, or name a species that is nearby.", Type("rift_bones"));
            Assert.StartsWith("No species given and no companion in sight. Known: ", Type("rift_eyes size 2"));
            // The reply lists the saddle fields that are allowed.
            Assert.Equal("'tail' is not one of: scale, height, forward, yaw, bone.", Type("rift_saddle wolf tail 2"));
            // The reply shows the accepted number forms, including "=" for a negative value.
            Assert.Equal("'much' is not a number. Use 0.2 to set, +0.05 / -0.05 to nudge, =-0.1 for a negative value.", Type("rift_eyes wolf 3 size much"));
            Assert.StartsWith("'dragon' is not a known species. Known: ", Type("rift_summon dragon"));
            // Without a species, rift_summon calls the first companion; with none bound it says
            // so.
            Assert.Equal("Calling your first rift companion through the rift... | You have no rift companion to call.", Type("rift_summon"));
            Assert.DoesNotContain(World.LogSince(mark), l => l.Contains("failed"));
        }
    }
}
