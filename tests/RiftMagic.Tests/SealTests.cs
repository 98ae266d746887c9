using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Companion.Rave;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The seal: tamed and ridden, its flop, and the five-rung rave. Each test's companions leave with it.</summary>
    public class SealTests : System.IDisposable
    {
        private static Player Rider => Player.m_localPlayer;

        public void Dispose()
        {
            Rider.StopDoodadControl();
            SaddleTests.ReleaseAll();
            Terminal.m_cheat = false;
        }

        private static void Controls(Vector3 move = default(Vector3), bool secondary = false, bool crouch = false)
        {
            Rider.SetControls(move, false, false, secondary, secondary, false, false, false, crouch, false, false, false);
        }

        /// <summary>A bound seal with one star, ridden by the player looking along +z.</summary>
        private static Character Ride(Vector3 at)
        {
            World.Start();
            Rider.StopDoodadControl();
            RiftCompanion pet = SaddleTests.BindCompanion("Seal", at);
            Character seal = pet.GetComponent<Character>();
            for (int i = 0; i < 3 && pet.Stars < 1; i++)
            {
                CompanionBond.SendXp(seal.GetZDOID(), CompanionBond.Threshold(seal.GetLevel()));
                Host.Frame();
            }
            pet.GetComponent<Tameable>().Interact(Rider, false, false);
            Host.Run(0.5f);
            Assert.Same(pet.GetComponent<Tameable>().m_saddle, Rider.m_doodadController);
            Rider.SetLookDir(Vector3.forward);
            Host.TakeOutput();
            return seal;
        }

        [Fact]
        public void AWildSealFleesAndHidesItsHoverTextATamedOneIsHappy()
        {
            World.Start();
            GameObject prefab = ZNetScene.instance.GetPrefab("Seal");
            Assert.IsType<Humanoid>(prefab.GetComponent<Character>());
            Assert.IsType<MonsterAI>(prefab.GetComponent<BaseAI>());
            Character seal = SaddleTests.SpawnTame("Seal", new Vector3(9600f, 0f, 0f), tame: false, name: null);
            Tameable tameable = seal.GetComponent<Tameable>();
            Assert.Equal("", tameable.GetHoverText());
            Host.Run(1f);
            Assert.True(Vector3.Distance(seal.transform.position, Rider.transform.position) > 4f, "the seal runs from the player 2 m away");
            tameable.Tame();
            Assert.Equal("$hud_tamehappy", tameable.GetStatusString());
            Assert.NotEqual("", tameable.GetHoverText());
            ZNetScene.instance.Destroy(seal.gameObject);
        }

        [Fact]
        public void ARiddenSealWobblesOffItsHeadingAndNowAndThenBalks()
        {
            Character seal = Ride(new Vector3(9640f, 0f, 0f));
            bool wobbled = false, balked = false;
            for (int i = 0; i < 400 && !(wobbled && balked); i++)
            {
                Controls(Vector3.forward);
                Vector3 from = seal.transform.position;
                Host.Frame();
                Vector3 step = seal.transform.position - from;
                step.y = 0f;
                float off = Vector3.Angle(step, Vector3.forward);
                wobbled |= step.magnitude > 0.01f && off > 1f && off < 35f;
                balked |= step.magnitude < 0.001f || off > 50f;
            }
            Assert.True(wobbled && balked, "wobbled " + wobbled + ", balked " + balked);

            // Flopping, it stays where it is.
            Rider.m_maxEitr = Rider.m_eitr = 40f;
            Controls(secondary: true);
            Assert.Contains(seal, SealMount.Flopping);
            Vector3 at = seal.transform.position;
            Controls(Vector3.forward);
            Host.Run(1f);
            Assert.Equal(at, seal.transform.position);
        }

        [Fact]
        public void FiveEmpoweredFlopsClimbTheRaveToItsShow()
        {
            Vector3 at = new Vector3(9700f, 0f, 0f);
            Character seal = Ride(at);
            ZDO zdo = seal.GetComponent<ZNetView>().GetZDO();
            Transform visual = seal.transform.Find("Visual");
            Quaternion rest = visual.localRotation;
            int mark = World.Log.Count;
            string Flop(float seconds)
            {
                Rider.m_maxEitr = Rider.m_eitr = 50f;
                Controls(secondary: true);
                Assert.Equal(10f, Rider.m_eitr, 2);
                Controls();
                Host.Run(seconds);
                return string.Join(" | ", Host.TakeOutput());
            }

            Flop(1.5f);
            Assert.Equal(1, zdo.GetInt("RM_oiia_step"));
            Flop(0.1f);
            Assert.NotEqual(rest, visual.localRotation);
            Host.Run(0.5f);
            Assert.Equal(rest, visual.localRotation);
            Flop(0.5f);
            Assert.Equal(3, zdo.GetInt("RM_oiia_step"));

            // The fourth: it freezes in the dark, says "...", and six babies set out.
            Assert.Contains("...", Flop(2f));
            Assert.True(SealRave.Of(seal).Frozen);
            Assert.Equal(1f, SealRave.Darkness);
            RaveMob[] babies = RaveMob.All.Values.Where(m => m.name.StartsWith("Seal_Pup") && Vector3.Distance(m.transform.position, at) < 15f).ToArray();
            Assert.Equal(6, babies.Length);

            // The fifth: the rider comes off, the seal rises in a rainbow coat, the crowd comes.
            Flop(3f);
            Assert.Null(Rider.m_doodadController);
            Assert.Equal(0, zdo.GetInt("RM_oiia_step"));
            Assert.False(SealRave.Of(seal).Frozen);
            Assert.True(visual.localPosition.y > 0.3f, "levitates");
            RaveShow show = seal.GetComponent<RaveShow>();
            Assert.True(show.Running);
            Assert.Contains("Info: The crowd has arrived (87).", World.LogSince(mark));
            RaveMob[] crowd = RaveMob.All.Values.Where(m => Vector3.Distance(m.transform.position, at) < 40f).ToArray();
            System.Console.WriteLine(string.Join(", ", crowd.GroupBy(m => Utils.GetPrefabName(m.gameObject) + ":" + RaveCrowd.RoleOf(m.GetComponent<ZNetView>())).Select(g => g.Key + " " + g.Count())));
            System.Console.WriteLine(string.Join("\n", World.LogSince(mark).Distinct()));
            Assert.DoesNotContain(World.LogSince(mark), l => l.StartsWith("Error"));
        }
    }
}
