/*
 * Exercises the seal: a wild one fleeing, a ridden one drifting and balking, its flop, the
 * five-step rave with its crowd, and the console commands behind it. Ride binds a seal through
 * SaddleTests.BindCompanion, feeds it bond XP until it has a star, and mounts the local player, so
 * the later tests start in the saddle. All tests share the local player, the scene and ZNet's
 * clock, which the rave test pushes forward to cross the reset window and the show's end. Dispose
 * takes the rider off the saddle, removes every companion bound to the player and switches cheats
 * off again.
 */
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

        /// <summary>
        /// Runs after each test in order: the player leaves whatever doodad they control, then
        /// every bound companion of any kind is removed, then cheats are switched off.
        /// </summary>
        public void Dispose()
        {
            Rider.StopDoodadControl();
            SaddleTests.ReleaseAll();
            Terminal.m_cheat = false;
        }

        /// <summary>
        /// Each call replaces the player's whole control state, so Controls() with no arguments
        /// releases everything; secondary sets both the secondary press and its hold, and crouch is
        /// the ninth flag.
        /// </summary>
        private static void Controls(Vector3 move = default(Vector3), bool secondary = false, bool crouch = false)
        {
            Rider.SetControls(move, false, false, secondary, secondary, false, false, false, crouch, false, false, false);
        }

        /// <summary>A bound seal with one star, ridden by the player looking along +z.</summary>
        private static Character Ride(Vector3 at)
        {
            // Stopping doodad control first frees the player from a saddle an earlier test may
            // have left them in.
            World.Start();
            Rider.StopDoodadControl();
            RiftCompanion pet = SaddleTests.BindCompanion("Seal", at);
            Character seal = pet.GetComponent<Character>();
            // Each round sends exactly the XP threshold for the seal's current level and waits a
            // frame for it to land; at most three rounds are tried, so a bond that never reaches a
            // star cannot loop forever.
            for (int i = 0; i < 3 && pet.Stars < 1; i++)
            {
                CompanionBond.SendXp(seal.GetZDOID(), CompanionBond.Threshold(seal.GetLevel()));
                Host.Frame();
            }
            // A plain (non-alternate) use of the bound tame mounts it, and half a second later its
            // saddle must be the rider's doodad controller.
            pet.GetComponent<Tameable>().Interact(Rider, false, false);
            Host.Run(0.5f);
            Assert.Same(pet.GetComponent<Tameable>().m_saddle, Rider.m_doodadController);
            Rider.SetLookDir(Vector3.forward);
            // Drops the messages from binding and mounting so each test reads only what its own
            // actions printed.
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
            // Spawned asleep and unnamed, with the player placed 2 m beside it by SpawnTame.
            Character seal = SaddleTests.SpawnTame("Seal", new Vector3(9600f, 0f, 0f), tame: false, name: null);
            Tameable tameable = seal.GetComponent<Tameable>();
            // An untamed seal shows no hover text at all.
            Assert.Equal("", tameable.GetHoverText());
            seal.GetComponent<MonsterAI>().m_sleeping = false;
            Host.Run(1f);
            // Starting 2 m off, more than 4 m after one second means it moved away rather than
            // towards the player.
            Assert.True(Vector3.Distance(seal.transform.position, Rider.transform.position) > 4f, "the seal runs from the player 2 m away");
            tameable.Tame();
            Assert.Equal("$hud_tamehappy", tameable.GetStatusString());
            Assert.NotEqual("", tameable.GetHoverText());
            // Destroyed here because it was never bound, and Dispose's ReleaseAll removes only
            // bound companions.
            ZNetScene.instance.Destroy(seal.gameObject);
        }

        [Fact]
        public void ARiddenSealWobblesOffItsHeadingAndNowAndThenBalks()
        {
            Character seal = Ride(new Vector3(9640f, 0f, 0f));
            bool wobbled = false, balked = false;
            // Holds forward for up to 400 frames, stopping early once both behaviours have been
            // seen.
            for (int i = 0; i < 400 && !(wobbled && balked); i++)
            {
                Controls(Vector3.forward);
                Vector3 from = seal.transform.position;
                Host.Frame();
                Vector3 step = seal.transform.position - from;
                step.y = 0f;
                float off = Vector3.Angle(step, Vector3.forward);
                // A drift is real movement (over 1 cm a frame) that strays between 1° and 35° off
                // +z.
                wobbled |= step.magnitude > 0.01f && off > 1f && off < 35f;
                // A balk is a frame with almost no movement (under 1 mm) or one turned more than
                // 50° away; a step between 35° and 50° counts as neither.
                balked |= step.magnitude < 0.001f || off > 50f;
            }
            Assert.True(wobbled && balked, "wobbled " + wobbled + ", balked " + balked);

            // Flopping, it stays where it is.
            Rider.m_maxEitr = Rider.m_eitr = 50f;
            // A single secondary press starts the flop, and the seal joins SealMount.Flopping at
            // once, before any frame runs.
            Controls(secondary: true);
            Assert.Contains(seal, SealMount.Flopping);
            Vector3 at = seal.transform.position;
            Controls(Vector3.forward);
            Host.Run(1f);
            // A full second of forward input leaves the position exactly unchanged, not merely
            // close.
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
            // Each flop refills eitr to 50 and expects 10 left after the press, so a flop here
            // costs 40; controls are released before the given seconds run and the printed
            // messages come back joined.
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

            // Nothing for ResetSeconds (90) on the shared clock: the count starts again from one.
            ZNet.instance.m_netTime += 91.0;
            Flop(1.5f);
            Assert.Equal(1, zdo.GetInt("RM_oiia_step"));
            // A 0.1 s run catches the visual still turned mid-flop; half a second later it must be
            // back at its exact rest rotation.
            Flop(0.1f);
            Assert.NotEqual(rest, visual.localRotation);
            Host.Run(0.5f);
            Assert.Equal(rest, visual.localRotation);
            Flop(0.5f);
            // Flops two and three follow straight after the reset flop, bringing the step to 3.
            Assert.Equal(3, zdo.GetInt("RM_oiia_step"));

            // The fourth: it freezes in the dark, says "...", and six babies set out.
            Assert.Contains("...", Flop(2f));
            Assert.True(SealRave.Of(seal).Frozen);
            Assert.Equal(1f, SealRave.Darkness);
            Assert.Equal(6, RaveMob.All.Values.Count(m => m.name.StartsWith("Seal_Pup") && Vector3.Distance(m.transform.position, at) < 15f));

            // The fifth: the rider comes off, the seal rises in a rainbow coat, the show starts and the crowd comes.
            Renderer body = visual.GetComponentsInChildren<Renderer>().First();
            // The coat colour is read before the fifth flop so the change it makes can be
            // compared.
            Color coat = body.sharedMaterial.color;
            Flop(0.5f);
            Assert.Null(Rider.m_doodadController);
            // The fifth flop ends the climb: the step goes back to 0 and the rider is put off.
            Assert.Equal(0, zdo.GetInt("RM_oiia_step"));
            Assert.False(SealRave.Of(seal).Frozen);
            Assert.True(visual.localPosition.y > 0.3f, "levitates");
            Assert.NotEqual(coat, body.sharedMaterial.color);
            RaveShow show = seal.GetComponent<RaveShow>();
            Assert.True(show.Running);
            Assert.Contains("Info: The crowd has arrived (87).", World.LogSince(mark));
            RaveMob[] crowd = RaveMob.All.Values.Where(m => Vector3.Distance(m.transform.position, at) < 40f).ToArray();
            // Picks the first crowd member within 40 m whose network view carries the given role.
            RaveMob Of(RaveRole role) => crowd.First(m => RaveCrowd.RoleOf(m.GetComponent<ZNetView>()) == role);
            Character witch = Of(RaveRole.Witch).GetComponent<Character>();
            Animator jotun = Of(RaveRole.JotunDance).GetComponent<Character>().m_animator;
            Assert.True(witch.IsFlying() && witch.transform.position.y > 5f, "the Witches fly above");
            Assert.True(jotun.GetBool("emote_dance"), "the Jotuns dance");

            // The Elakings circle the seal, each at a distance of its own.
            Host.Run(4f);
            // Distances are measured on the ground plane only, so a difference above 4 m between
            // the nearest and farthest Elaking shows distinct circles rather than height.
            float[] rings = crowd.Where(m => RaveCrowd.RoleOf(m.GetComponent<ZNetView>()) == RaveRole.Elaking)
                .Select(m => Vector3.Distance(new Vector3(m.transform.position.x, 0f, m.transform.position.z), at)).ToArray();
            Assert.True(rings.Max() - rings.Min() > 4f, "the Elakings circle at " + string.Join(", ", rings.Select(r => r.ToString("0.0"))));

            // A player dancing on the floor is lifted and spun with the beat, and put back when they stop.
            ZDO me = Rider.m_nview.GetZDO();
            // Only the player's emote value is set, with no input; one frame is enough for the
            // lift, and clearing it returns Visual to exactly 0.
            me.Set(ZDOVars.s_emote, "dance");
            Host.Frame();
            Assert.True(Rider.transform.Find("Visual").localPosition.y > 0.9f, "the dancer floats");
            me.Set(ZDOVars.s_emote, "");
            Host.Frame();
            Assert.Equal(0f, Rider.transform.Find("Visual").localPosition.y);

            // Nobody's enemy, taking no damage and dealing none.
            Character greydwarf = Of(RaveRole.Greydwarf).GetComponent<Character>();
            Assert.False(BaseAI.IsEnemy(greydwarf, Rider));
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 50f;
            hit.SetAttacker(Rider);
            // A 50 blunt hit from the player leaves the Greydwarf at full health, and the same hit
            // from it leaves the player's health unchanged after a frame.
            greydwarf.Damage(hit);
            Assert.Equal(greydwarf.GetMaxHealth(), greydwarf.GetHealth());
            float health = Rider.GetHealth();
            hit = new HitData();
            hit.m_damage.m_blunt = 50f;
            hit.SetAttacker(greydwarf);
            Rider.Damage(hit);
            Host.Frame();
            Assert.Equal(health, Rider.GetHealth());

            // The song's end on the shared clock: Greydwarfs walk off, Jotuns bow; by the outro's end each has puffed away.
            float near = Vector3.Distance(greydwarf.transform.position, at);
            // Setting the clock 0.05 s past the show's end triggers the outro; 2.5 s later the
            // Greydwarf must be over 2 m farther out than before.
            ZNet.instance.m_netTime = show.EndTime + 0.05;
            Host.Run(2.5f);
            Assert.True(Vector3.Distance(greydwarf.transform.position, at) > near + 2f, "the Greydwarf walks off");
            // A Jotun passes if any one of these eight emote flags is set on its animator.
            Assert.Contains(new[] { "bow", "kneel", "despair", "point", "toast", "thumbsup", "blowkiss", "wave" }, b => jotun.GetBool("emote_" + b));
            // The clock is set 0.2 s before the outro ends and then run 0.5 s, so the end is
            // crossed inside this run.
            ZNet.instance.m_netTime = show.EndTime + RaveMob.OutroSeconds - 0.2;
            Host.Run(0.5f);
            Assert.DoesNotContain(RaveMob.All.Values, m => Vector3.Distance(m.transform.position, at) < 60f);
            Assert.Equal(93, ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == "vfx_corpse_destruction_small".GetStableHashCode() && Vector3.Distance(z.GetPosition(), at) < 60f));
            Assert.False(show.Running);
            Assert.DoesNotContain(World.LogSince(mark), l => l.StartsWith("Error"));
        }

        [Fact]
        public void TheRaveCommandsRingARungAndSetTheEmoteSpeeds()
        {
            // The commands act on a wild, unnamed seal, so no binding or riding is needed.
            Character seal = SaddleTests.SpawnTame("Seal", new Vector3(9800f, 0f, 0f), tame: false, name: null);
            Transform visual = seal.transform.Find("Visual");
            Quaternion rest = visual.localRotation;
            try
            {
                Assert.Equal("Rung 3. Sounds loaded: noise False, music False, slow False.", ConsoleCommandTests.Type("rift_oiia 3"));
                Assert.NotEqual(rest, visual.localRotation);
                Assert.Equal("Rave emote speeds: dance 3, vibe 1.6, headbang 2, cheer 2.5, laugh 1.8, flex 1.8", ConsoleCommandTests.Type("rift_ravespeed dance 3"));
                Assert.Equal(3f, RaveMob.SpeedOf("dance"));
                Assert.Equal("'spin' is not one of: all, dance, vibe, headbang, cheer, laugh, flex.", ConsoleCommandTests.Type("rift_ravespeed spin 2"));
            }
            finally
            {
                // Runs even when an assertion fails, putting the dance speed back to 2.1 and
                // removing the seal so later tests see neither change.
                RaveMob.EmoteSpeeds["dance"] = 2.1f;
                ZNetScene.instance.Destroy(seal.gameObject);
            }
        }
    }
}
