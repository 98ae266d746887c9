/*
 * Exercises the Serpent's Pearl from start to finish: where pearls come from, a pearl cast from a
 * boat luring and hooking a Serpent, the fight's thrash and tire phases, the ways a line is lost,
 * landing it tamed, the tow on the ship, and what a tamed or bound Serpent does. Boat builds a
 * bare ocean (a terrain-layer collider for a sea floor plus an Ocean heightmap), puts a Karve
 * there with the player aboard holding a rod and one bait, and Hook adds a Serpent and waits for
 * the bite. Several tests raise a RiftConfig value to force an outcome and set it back once their
 * checks pass. Remove unequips and deletes the rod and destroys the objects a test spawned.
 */
using System.Collections.Generic;
using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Config;
using RiftMagic.Example;
using RiftMagic.Items;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The Serpent's Pearl: found, cast from a boat, the fight with the Serpent it hooks, its end, the tow, the tamed Serpent.</summary>
    public class SerpentTests
    {
        private const string Pearl = SerpentPearlItem.PrefabName;

        private static Player Angler => Player.m_localPlayer;

        /// <summary>
        /// Open ocean around <paramref name="x"/>, past the edge of the world's land (its floor 20 m down), a Karve there with the local player on its deck,
        /// rested, a fishing rod in his hands and one <paramref name="bait"/> in his bag.
        /// </summary>
        private static Ship Boat(float x, string bait = Pearl)
        {
            World.Start();
            GameObject sea = new GameObject("ocean") { layer = LayerMask.NameToLayer("terrain") };
            sea.transform.position = new Vector3(x, 0f, 0f);
            BoxCollider floor = sea.AddComponent<BoxCollider>();
            // A box centred 25 m down and 10 m tall has its top face at -25 + 5 = -20, giving the
            // 20 m deep sea floor.
            floor.center = new Vector3(0f, -25f, 0f);
            floor.size = new Vector3(300f, 10f, 300f);
            Heightmap map = sea.AddComponent<Heightmap>();
            map.m_biome = Heightmap.Biome.Ocean;
            // The heightmap width matches the collider's 300 m footprint.
            map.m_width = 300;
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Ship>();
            // Releasing doodad control first takes the player off any helm or saddle an earlier
            // test left them on.
            Angler.StopDoodadControl();
            Angler.transform.position = new Vector3(x, 0.5f, 0f);
            Angler.SetLookDir(Vector3.forward);
            Angler.m_stamina = Angler.m_maxStamina;
            Inventory bag = Angler.GetInventory();
            // Pearls (up to 99) and fish bait (up to 999) left from earlier tests are cleared, so
            // the one bait added next is the only one in the bag.
            bag.RemoveItem(SerpentPearlItem.NameToken, 99);
            bag.RemoveItem("$item_fishingbait", 999);
            bag.AddItem(ZNetScene.instance.GetPrefab(bait), 1);
            Angler.EquipItem(bag.AddItem(ZNetScene.instance.GetPrefab("FishingRod"), 1));
            Host.Frame();
            Host.TakeOutput();
            return ship;
        }

        /// <summary>
        /// Each call overwrites all controls; block drives both the block press and its hold, while
        /// hold is the attack hold used to reel.
        /// </summary>
        private static void Controls(bool attack = false, bool block = false, bool hold = false, Vector3 move = default(Vector3))
        {
            Angler.SetControls(move, attack, hold, false, false, block, block, false, false, false, false, false);
        }

        /// <summary>Casts the rod: the float flies and lands on the water.</summary>
        private static FishingFloat Cast()
        {
            Controls(attack: true);
            Host.Run(1f);
            // Last picks the newest float this player owns, since floats from earlier casts may
            // still be listed in s_allInstances.
            return FishingFloat.s_allInstances.Last(f => f.GetOwner() == Angler);
        }

        private static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>A wild Serpent 55 m off the bow (beyond its sight, within the lure's range), then the pearl cast, until it bites.</summary>
        private static SerpentLine Hook(float x, out Character serpent)
        {
            Boat(x);
            FishingFloat cast = Cast();
            // The Serpent appears 1 m below the surface after the float has landed, so the lure
            // must find it from where the cast ended.
            serpent = Spawn<Character>("Serpent", new Vector3(x, -1f, 56f));
            SerpentLine line = cast.GetComponent<SerpentLine>();
            // Runs up to 400 frames for the bite and fails if none came.
            for (int i = 0; i < 400 && !line.Hooked; i++)
            {
                Host.Frame();
            }
            Assert.True(line.Hooked);
            return line;
        }

        /// <summary>Frames until the float is gone (landed or lost), at most <paramref name="seconds"/>.</summary>
        private static void RunWhileCast(FishingFloat cast, float seconds, System.Func<bool> block = null)
        {
            // Time advances by one frame length per pass; the loop ends early as soon as the float
            // is gone, and block, when given, is asked afresh each frame.
            for (float t = 0f; t < seconds && FishingFloat.s_allInstances.Contains(cast); t += Host.FrameSeconds)
            {
                if (block != null)
                {
                    Controls(block: block());
                }
                Host.Frame();
            }
            // Releases every input so a held block or reel does not carry into later steps.
            Controls();
        }

        private static int PearlsNear(Vector3 point) => Physics.OverlapSphere(point, 2f)
            .Select(c => c.GetComponentInParent<ItemDrop>()).Where(d => d != null && Utils.GetPrefabName(d.gameObject) == Pearl).Distinct().Count();

        private static void Remove(params Component[] things)
        {
            Angler.StopDoodadControl();
            ItemDrop.ItemData rod = Angler.GetRightItem();
            Angler.UnequipItem(rod);
            Angler.GetInventory().RemoveItem(rod);
            // The null filter uses Unity's overloaded comparison, so objects already destroyed,
            // such as a float that ended its cast, are skipped.
            foreach (Component c in things.Where(c => c != null))
            {
                ZNetScene.instance.Destroy(c.gameObject);
            }
            Host.Frame();
        }

        [Fact]
        public void BreakingAChunkOfLeviathanRockDropsAPearl()
        {
            World.Start();
            // At 100% every chance to drop a pearl succeeds, leaving only which hit breaks the
            // area to decide the result.
            RiftConfig.PearlLeviathanChance.Value = 100f;
            Vector3 at = new Vector3(4000f, 0f, 0f);
            MineRock rock = Object.Instantiate(ZNetScene.instance.GetPrefab("Leviathan"), at, Quaternion.identity).GetComponent<MineRock>();
            Vector3 point = rock.GetHitArea(0).bounds.center;
            foreach (float damage in new[] { 20f, 40f })
            {
                HitData hit = new HitData { m_point = point, m_dir = Vector3.forward };
                hit.m_damage.m_pickaxe = damage;
                hit.SetAttacker(Angler);
                // Hits go through the rock's "Hit" RPC on area 0 with 20 then 40 pickaxe damage.
                rock.m_nview.InvokeRPC("Hit", hit, 0);
                // Only the hit that breaks the area away holds a pearl.
                Assert.Equal(damage > 20f ? 1 : 0, PearlsNear(point));
            }
            RiftConfig.PearlLeviathanChance.Value = 3f;
        }

        [Fact]
        public void AFishCaughtInTheOceanComesUpWithAPearl()
        {
            // Plain fishing bait is used, so any pearl that ends up in the bag can only come from
            // the catch.
            Ship ship = Boat(10300f, "FishingBait");
            RiftConfig.PearlFishingChance.Value = 100f;
            FishingFloat cast = Cast();
            Fish fish = Spawn<Fish>("Fish1", cast.transform.position + Vector3.down);
            // The fish is spawned 1 m under the float and given up to 60 frames to start nibbling.
            for (int i = 0; i < 60 && cast.m_nibbler == null; i++)
            {
                Host.Frame();
            }
            Assert.Same(fish, cast.m_nibbler);
            // Holding the attack reels the fish in until the float is gone or 15 s pass.
            Controls(hold: true);
            RunWhileCast(cast, 15f);
            Assert.Equal(1, Angler.GetInventory().CountItems("$item_fish1"));
            Assert.Equal(1, Angler.GetInventory().CountItems(SerpentPearlItem.NameToken));
            RiftConfig.PearlFishingChance.Value = 3f;
            Remove(ship);
        }

        [Fact]
        public void APearlCastFromABoatDrawsTheNearestSerpentToTakeIt()
        {
            Ship ship = Boat(10400f);
            FishingFloat cast = Cast();
            Fish fish = Spawn<Fish>("Fish1", cast.transform.position + Vector3.down);
            // Two Serpents sit 56 m and 66 m from the boat on the same line, so only their
            // distance separates them.
            Character near = Spawn<Character>("Serpent", new Vector3(10400f, -1f, 56f));
            Character far = Spawn<Character>("Serpent", new Vector3(10400f, -1f, 66f));
            Host.Run(2.5f);
            SerpentLure lure = near.GetComponent<SerpentLure>();
            Assert.NotNull(lure);
            Assert.Null(far.GetComponent<SerpentLure>());
            // Asked on behalf of a different player id (the angler's plus one), the nearer Serpent
            // must already read as claimed.
            Assert.True(SerpentFightHud.ClaimedByOther(near.m_nview.GetZDO(), Angler.GetPlayerID() + 1));
            SerpentLine line = cast.GetComponent<SerpentLine>();
            for (int i = 0; i < 300 && !line.Hooked; i++)
            {
                Host.Frame();
            }
            Assert.True(lure.Hooked);
            Assert.Contains("Something vast takes the pearl!", Host.TakeOutput());
            // The fish beside the float never nibbled at the pearl.
            Assert.Null(cast.m_nibbler);
            Remove(ship, near, far, fish, cast);
        }

        [Fact]
        public void AHookedSerpentThrashesAndRestsOnTheHudAndShrugsOffAHarpoon()
        {
            SerpentLine line = Hook(10500f, out Character serpent);
            FishingFloat cast = line.GetComponent<FishingFloat>();
            float stamina = Angler.m_stamina;
            float health = serpent.GetHealth();
            var shown = new HashSet<string>();
            // Label texts drawn each frame over 11.5 s are gathered so both fight phases can be
            // checked on the HUD.
            for (float t = 0f; t < 11.5f; t += Host.FrameSeconds)
            {
                Host.Frame();
                shown.UnionWith(GUI.m_drawn.Where(d => d.kind == "Label").Select(d => d.text));
            }
            List<string> said = Host.TakeOutput();
            Assert.Contains("It slows. Reel it in!", said);
            Assert.Contains("It thrashes! Let it run.", said);
            Assert.Contains("Thrashing", shown);
            Assert.Contains("Tiring", shown);
            Assert.True(Angler.m_stamina < stamina);

            // A shipmate's harpoon does it no harm and pays out rather than snapping.
            Player mate = Spawn<Player>("Player", serpent.transform.position + serpent.transform.right * 6f + Vector3.up * 3f);
            mate.EquipItem(mate.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SpearChitin"), 1));
            Vector3 flat = serpent.GetCenterPoint() - mate.transform.position;
            flat.y = 0f;
            flat = flat.normalized;
            // Aims from a point 1 m up and 1.5 m along the flat direction towards the Serpent at a
            // spot 0.5 m above its centre, so the spear thrust lands on it.
            mate.SetLookDir(serpent.GetCenterPoint() + Vector3.up * 0.5f - (mate.transform.position + Vector3.up + flat * 1.5f));
            mate.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            Host.Run(2f);
            SE_Harpooned harpoon = serpent.GetSEMan().GetStatusEffects().OfType<SE_Harpooned>().Single();
            Assert.False(harpoon.m_broken);
            Assert.Equal(health, serpent.GetHealth());
            Assert.Contains(GUI.m_drawn, d => d.kind == "Label" && d.text.EndsWith(" - harpooned"));

            // Worn out, the angler loses it.
            Angler.m_stamina = 0f;
            RunWhileCast(cast, 1f);
            Assert.DoesNotContain(cast, FishingFloat.s_allInstances);
            Remove(serpent, mate);
        }

        [Fact]
        public void ReelingAgainstAThrashStrainsTheLineUntilItSnapsAndThePearlShatters()
        {
            SerpentLine line = Hook(10600f, out Character serpent);
            RiftConfig.PearlBreakChance.Value = 100f;
            // Block held every frame reels against the Serpent throughout, and with the break
            // chance at 100% the pearl is lost when the line snaps.
            RunWhileCast(line.GetComponent<FishingFloat>(), 3f, () => true);
            List<string> said = Host.TakeOutput();
            Assert.Contains("The line strains!", said);
            Assert.Contains("The Serpent's Pearl shattered.", said);
            Assert.Equal(0, Angler.GetInventory().CountItems(SerpentPearlItem.NameToken));
            // Lost, it turns on the angler.
            Host.Frame();
            Assert.Same(Angler, serpent.GetComponent<MonsterAI>().GetTargetCreature());
            RiftConfig.PearlBreakChance.Value = 20f;
            Remove(serpent);
        }

        [Fact]
        public void OffTheBoatTheLineTearsAndThePearlComesBack()
        {
            SerpentLine line = Hook(10700f, out Character serpent);
            FishingFloat cast = line.GetComponent<FishingFloat>();
            RiftConfig.PearlBreakChance.Value = 0f;
            // Moving the player 10 m sideways takes them off the Karve's deck while the line stays
            // hooked.
            Angler.transform.position += Vector3.right * 10f;
            Host.Run(3.5f);
            // After 3.5 s off the boat the float still exists, only the warning has been given,
            // and the line tears within the next second.
            Assert.Contains(cast, FishingFloat.s_allInstances);
            Assert.Contains("Get back aboard - the line is slipping!", Host.TakeOutput());
            RunWhileCast(cast, 1f);
            List<string> said = Host.TakeOutput();
            Assert.Contains("Without a ship beneath you, the line tears from your hands.", said);
            Assert.Contains("The Serpent's Pearl comes back on the line.", said);
            Assert.Equal(1, Angler.GetInventory().CountItems(SerpentPearlItem.NameToken));
            RiftConfig.PearlBreakChance.Value = 20f;
            Remove(serpent);
        }

        [Fact]
        public void ReelingWhileItRestsTiresItOutAndItIsLandedTamed()
        {
            SerpentLine line = Hook(10800f, out Character serpent);
            SerpentLure lure = serpent.GetComponent<SerpentLure>();
            RiftConfig.SerpentFightDifficulty.Value = 0.1f;
            // Reels only while the Serpent rests; at difficulty 0.1 it should tire and be landed
            // within 20 s.
            RunWhileCast(line.GetComponent<FishingFloat>(), 20f, () => !lure.Thrashing);
            Assert.True(serpent.IsTamed());
            Assert.Same(Angler.gameObject, serpent.GetComponent<MonsterAI>().GetFollowTarget());
            RiftConfig.SerpentFightDifficulty.Value = 1f;
            Remove(serpent);
        }

        [Fact]
        public void AThrashingSerpentTowsTheShipPastTheHelmAndLetsItRightItself()
        {
            SerpentLine line = Hook(10900f, out Character serpent);
            Ship ship = Angler.GetStandingOnShip();
            // A plain use of the ship's controls puts the angler at the helm while the Serpent is
            // still hooked.
            Assert.True(ship.GetComponentInChildren<ShipControlls>().Interact(Angler, false, false));
            Controls(move: Vector3.right);
            Host.Run(2f);
            // Steering right for 2 s must leave the rudder at 0 while the ship still moves faster
            // than 1 m/s.
            Assert.Equal(0f, ship.m_rudderValue);
            Assert.True(ship.m_body.linearVelocity.magnitude > 1f);
            Assert.Contains("A hooked serpent has the ship - the helm will not answer!", Host.TakeOutput());

            Angler.m_stamina = 0f;
            RunWhileCast(line.GetComponent<FishingFloat>(), 1f);
            // Ending the fight, then tilting the ship 10° on z with its spin cleared, shows
            // whether it starts turning back on its own: after one frame its z angular velocity
            // must be negative.
            ship.transform.rotation = Quaternion.Euler(0f, 0f, 10f);
            ship.m_body.angularVelocity = Vector3.zero;
            Host.Frame();
            Assert.True(ship.m_body.angularVelocity.z < 0f);
            Remove(serpent, ship);
        }

        [Fact]
        public void ATamedSerpentIsHappyAndLeavesAPearlWhenItDies()
        {
            World.Start();
            Character serpent = Spawn<Character>("Serpent", new Vector3(4800f, -1f, 0f));
            Tameable tameable = serpent.GetComponent<Tameable>();
            Angler.transform.position = new Vector3(4800f, 0.5f, 10f);
            Assert.Equal("", tameable.GetHoverText());
            // The devcommands command is typed only when cheats are off, so it does not switch
            // them off again.
            if (!Terminal.m_cheat)
            {
                Host.Type("devcommands");
            }
            Host.Type("rift_tameserpent");
            Assert.True(tameable.IsTamed());
            Assert.Equal("$hud_tamehappy", tameable.GetStatusString());
            Assert.NotEqual("", tameable.GetHoverText());
            Vector3 center = serpent.GetCenterPoint();
            HitData hit = new HitData { m_point = center };
            // A million slash damage kills the tamed Serpent in one hit, and a frame later exactly
            // one pearl lies within 2 m of its centre.
            hit.m_damage.m_slash = 1e6f;
            serpent.Damage(hit);
            Host.Frame();
            Assert.Equal(1, PearlsNear(center));
        }

        [Fact]
        public void HarpooningYourOwnBoundSerpentPutsYouInItsSaddle()
        {
            Vector3 at = new Vector3(11100f, -1f, 0f);
            RiftCompanion pet = SaddleTests.BindCompanion("Serpent", at);
            Sadle saddle = pet.GetComponent<Tameable>().m_saddle;
            // The angler stands 12 m behind the bound Serpent and 1 m higher, aiming with the same
            // offset used for the shipmate's harpoon.
            Angler.transform.position = at + new Vector3(0f, 1f, -12f);
            Angler.SetLookDir(pet.GetComponent<Character>().GetCenterPoint() + Vector3.up * 0.5f - (Angler.transform.position + Vector3.up + Vector3.forward * 1.5f));
            Angler.EquipItem(Angler.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SpearChitin"), 1));
            Controls(attack: true);
            Host.Run(1f);
            Assert.Same(saddle, Angler.GetDoodadController());
            Assert.True(Angler.IsAttached());
            // Instead of harpooning it, the hit puts the owner in the saddle, so no SE_Harpooned
            // effect is left on the Serpent.
            Assert.Empty(pet.GetComponent<Character>().GetSEMan().GetStatusEffects().OfType<SE_Harpooned>());
            // With nothing passed, Remove only clears the rod and the ride, and the bound Serpent
            // is then removed through ReleaseAll.
            Remove();
            SaddleTests.ReleaseAll("Serpent");
        }
    }
}
