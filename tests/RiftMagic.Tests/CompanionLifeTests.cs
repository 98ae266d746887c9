/*
 * Tests a bound rift companion through the running game, stepping time with Host.Frame and
 * Host.Run and reading the result from its ZDO, its MonsterAI, its hover text and the messages
 * Host.TakeOutput collects. Each test binds its companion at its own x coordinate so that
 * companions from different tests stay apart. Dispose calls SaddleTests.ReleaseAll after every
 * test, so no bound companion carries over to the next one. Tests usually drain output just before
 * the step they check, so an assertion sees only what that step said. RiftConfig values a test
 * changes are set back in finally, because every test shares them.
 */
using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Config;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>A bound rift companion's life: follow and stance, food, bond, rescue, home, one follower, pins.</summary>
    public class CompanionLifeTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so this release
        /// runs once per test, including when a test fails.
        /// </summary>
        public void Dispose() => SaddleTests.ReleaseAll();

        private static Character Spawn(string prefab, Vector3 at)
        {
            // The caller owns the returned creature and must remove it when it is no longer
            // wanted, as the stance test does through its ZNetView.
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>The owner's use on <paramref name="pet"/> with the guard key held: Follow / Stay.</summary>
        private static void Command(RiftCompanion pet)
        {
            // While "Block" is registered as held, Tameable.Interact takes its guard-key branch,
            // the Follow / Stay toggle, instead of the plain use.
            ZInput.m_buttons["Block"] = new ZInput.ButtonDef { m_name = "Block", m_held = true };
            // The try/finally removes the held key even when the assertion throws, so no later
            // test reads Block as held.
            try
            {
                Assert.True(pet.GetComponent<Tameable>().Interact(Player.m_localPlayer, false, false));
                // Half a second lets the command and its HUD message go through before the caller
                // checks the follow target or the output.
                Host.Run(0.5f);
            }
            finally
            {
                ZInput.m_buttons.Remove("Block");
            }
        }

        /// <summary>Steps frames until <paramref name="done"/> holds, at most <paramref name="seconds"/> of game time.</summary>
        private static bool Until(System.Func<bool> done, float seconds)
        {
            // The condition is checked before each frame, so a condition that already holds costs
            // no frame, and the loop runs about seconds / Host.FrameSeconds frames at most.
            for (float t = 0f; t < seconds && !done(); t += Host.FrameSeconds)
            {
                Host.Frame();
            }
            // The condition is checked once more so the result matches the state after the last
            // frame, including when time ran out.
            return done();
        }

        private static string Said()
        {
            // Taking the output also clears it, and " | " joins several messages into one string
            // that keeps their order.
            return string.Join(" | ", Host.TakeOutput());
        }

        [Fact]
        public void UseTogglesFollowAndHoldingUseSwitchesTheStance()
        {
            World.Start();
            SaddleTests.ReleaseAll();
            // Other tests may have left companions, so all are released first and this one gets
            // its own spot.
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(5200f, 0f, 0f));
            Player player = Player.m_localPlayer;
            MonsterAI ai = pet.GetComponent<MonsterAI>();
            // Drops whatever binding said, so the first assertion on Said covers only the two
            // commands.
            Host.TakeOutput();

            Command(pet);
            Assert.Equal(player.gameObject, ai.GetFollowTarget());
            // Following is also written to the ZDO under s_follow as the player's name, not only
            // set on the AI.
            Assert.Equal(player.GetPlayerName(), pet.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_follow));
            Command(pet);
            Assert.Null(ai.GetFollowTarget());
            // Both toggles are checked in order: the first use answers Follow and the second
            // answers Stay.
            Assert.Equal("Kori the Riftwolf [hud_tamefollow] | Kori the Riftwolf [hud_tamestay]", Said());

            // Held past 0.7 s, the use switches the stance, kept in the ZDO.
            Tameable tameable = pet.GetComponent<Tameable>();
            // The second argument of Interact is the hold flag: a first press with false, then a
            // held use on every frame.
            tameable.Interact(player, false, false);
            // Each pass steps one frame and repeats the held use, so the hold lasts 25 frames of
            // game time.
            for (int i = 0; i < 25; i++)
            {
                Host.Frame();
                tameable.Interact(player, true, false);
            }
            Host.Run(0.5f);
            Assert.Equal("Kori the Riftwolf is now <color=#8fd3ff>Defensive</color>", Said());
            Assert.Equal(CompanionStance.Defensive, pet.Stance);
            // Switching the stance does not bring back the follow target that the Stay command
            // cleared.
            Assert.Null(ai.GetFollowTarget());

            // Defensive: a sleeping greydwarf is left alone, one going for the player is not.
            MonsterAI greydwarf = Spawn("Greydwarf", pet.transform.position + new Vector3(0f, 0f, 8f)).GetComponent<MonsterAI>();
            // A sleeping greydwarf does not count as a threat to a Defensive companion.
            greydwarf.m_sleeping = true;
            Assert.Null(ai.FindEnemy());
            // Once the greydwarf targets the player, FindEnemy returns it, so Defensive means
            // guarding the player.
            greydwarf.SetTarget(player);
            Assert.Same(greydwarf.m_character, ai.FindEnemy());
            // Destroying it through its ZNetView removes its ZDO as well, so it does not stay in
            // the shared world.
            greydwarf.m_nview.Destroy();
        }

        [Fact]
        public void TheOwnersFoodIsEatenIntoItsFoodSlots()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(5240f, 0f, 0f));
            Player player = Player.m_localPlayer;
            Tameable tameable = pet.GetComponent<Tameable>();
            Character wolf = pet.GetComponent<Character>();
            // The hover text shows the Hungry hint before the companion has eaten anything.
            Assert.Contains("Hungry - feed it your own foods to grant buffs!", tameable.GetHoverText());
            // The baselines are taken before any meal, so each gain below is measured against the
            // unfed companion.
            float health = wolf.GetMaxHealth(), attack = pet.AttackMultiplier;
            Host.TakeOutput();

            // Feed gives the item, uses it on the saddle or on the Tameable, waits 1.1 s and
            // returns what was said.
            string Feed(string food, bool saddle = false)
            {
                ItemDrop.ItemData item = SaddleTests.GiveItem(food);
                Assert.True(saddle ? tameable.m_saddle.UseItem(player, item) : tameable.UseItem(player, item));
                Host.Run(1.1f);
                return Said();
            }

            // Health food: more health, and its regen mends it.
            wolf.SetHealth(100f);
            Assert.Equal("Kori the Riftwolf ate [item_loxpie]", Feed("LoxPie"));
            // Max health rises by 75 scaled by PetFoodHealthScale, checked to whole numbers.
            Assert.Equal(health + 75f * RiftConfig.PetFoodHealthScale.Value, wolf.GetMaxHealth(), 0);
            // Until stops on the first frame where health is above 100, so the 104 checked next is
            // what the first regeneration tick adds.
            Assert.True(Until(() => wolf.GetHealth() > 100f, 11f));
            Assert.Equal(104f, wolf.GetHealth(), 2);

            // Stamina food, given at the saddle: riding stamina. Eitr food: attack and defence.
            float riding = tameable.m_saddle.GetMaxStamina();
            // Food used at the saddle counts the same as food given to the pet, and its stamina
            // goes to the saddle's riding stamina.
            Assert.Equal("Kori the Riftwolf ate [item_bread]", Feed("Bread", saddle: true));
            Assert.Equal(riding + 70f * RiftConfig.PetFoodStaminaToRiding.Value, tameable.m_saddle.GetMaxStamina(), 0);
            Assert.Equal("Kori the Riftwolf ate [item_vineberry]", Feed("Vineberry"));
            // The eitr food raises AttackMultiplier and brings DamageTakenMultiplier below the
            // configured PetDamageTaken.
            Assert.True(pet.AttackMultiplier > attack && pet.DamageTakenMultiplier < RiftConfig.PetDamageTaken.Value);

            // Lox pie, bread and vineberry fill all three slots, so honey is refused as too full.
            Assert.Equal("Kori the Riftwolf is too full to eat", Feed("Honey"));
            // The lox pie was eaten only a few seconds earlier and has not passed the point where
            // it can be eaten again.
            Assert.Equal("Kori the Riftwolf isn't ready for more [item_loxpie]", Feed("LoxPie"));
            // A refused food stays in the inventory: the one honey given is still there.
            Assert.Equal(1, player.GetInventory().CountItems("$item_honey"));
            // Clears what is left over, including the refused lox pie.
            player.GetInventory().RemoveAll();
            // The hover lists the slots in the order they were eaten, each with its remaining time
            // in minutes.
            Assert.Contains("Fed: [item_loxpie] 30m, [item_bread] 20m, [item_vineberry] 15m", tameable.GetHoverText());
        }

        [Fact]
        public void FoodTakesThreeSlotsAndASpentOneMakesRoom()
        {
            World.Start();
            // CompanionFood is used on its own here, with no companion, and the time is passed in
            // directly as ticks.
            CompanionFood food = new CompanionFood();
            CompanionFood.EatResult Eat(string prefab, float seconds)
            {
                // Seconds become .NET ticks, 10,000,000 a second, so 301 s is passed as
                // 3,010,000,000.
                return food.Eat(prefab, CompanionFood.ResolveShared(prefab), (long)(seconds * System.TimeSpan.TicksPerSecond));
            }

            Assert.Equal(CompanionFood.EatResult.Ate, Eat("Raspberry", 0f));
            Assert.Equal(CompanionFood.EatResult.Ate, Eat("Blueberries", 0f));
            Assert.Equal(CompanionFood.EatResult.Ate, Eat("Mushroom", 0f));
            // At time 0 the three foods fill every slot, so a fourth is refused as Full.
            Assert.Equal(CompanionFood.EatResult.Full, Eat("Honey", 0f));
            // At 299 s the raspberry has not yet passed half its burn time, so eating it again is
            // refused.
            Assert.Equal(CompanionFood.EatResult.NotYet, Eat("Raspberry", 299f));

            // Past half its burn time, a food may be eaten again, or give its slot to another.
            Assert.Equal(CompanionFood.EatResult.Refreshed, Eat("Raspberry", 301f));
            // Honey is eaten at 301 s because the blueberries, also past half their time, give up
            // their slot.
            Assert.Equal(CompanionFood.EatResult.Ate, Eat("Honey", 301f));
            // Honey takes the blueberries' place in the middle, so a slot keeps its position when
            // its food is replaced.
            Assert.Equal(new[] { "Raspberry", "Honey", "Mushroom" }, food.Slots.Select(s => s.Prefab));
        }

        [Fact]
        public void KillsMealsAndTravelTogetherRaiseTheBondToItsStars()
        {
            // Only log lines written after this point are searched for errors at the end.
            int mark = World.Log.Count;
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(5280f, 0f, 0f));
            Player player = Player.m_localPlayer;
            Character wolf = pet.GetComponent<Character>();
            ZDO zdo = pet.GetComponent<ZNetView>().GetZDO();
            Tameable tameable = pet.GetComponent<Tameable>();

            // A kill of its own bites in a fight: 15, and 0.1 a point of the greydwarf's 40 health.
            Character greydwarf = Spawn("Greydwarf", wolf.transform.position + new Vector3(0f, 0f, 4f));
            // Once destroyed, the greydwarf compares equal to null through Unity's overloaded ==,
            // which is what the wait checks for.
            Assert.True(Until(() => greydwarf == null, 10f));
            Host.Run(0.2f);
            // 15 for the kill plus 0.1 × 40 health gives 19.
            Assert.Equal(19f, zdo.GetFloat(CompanionKeys.Xp), 2);

            // A meal: 25, and half a point a point of the raspberry's 27.
            Assert.True(tameable.UseItem(player, SaddleTests.GiveItem("Raspberry")));
            Host.Run(0.2f);
            // The meal adds 25 + 0.5 × 27 = 38.5, so the total is 19 + 38.5 = 57.5.
            Assert.Equal(57.5f, zdo.GetFloat(CompanionKeys.Xp), 2);

            // Twenty metres together, following its player.
            tameable.Command(player);
            Host.Run(1.1f);
            // The pet and the player move the same 20 m, so they stay together.
            pet.transform.position += new Vector3(0f, 0f, 20f);
            player.transform.position += new Vector3(0f, 0f, 20f);
            Host.Run(1.1f);
            // The XP rises from 57.5 to 77.5, one point for each metre, checked to whole numbers.
            Assert.Equal(77.5f, zdo.GetFloat(CompanionKeys.Xp), 0);
            // 77.5 out of the 20,000 needed for the first star rounds down to 0%.
            Assert.Contains("Bond: <color=#c9a6ff>0 / 2 stars</color>  0% to the next", tameable.GetHoverText());
            Host.TakeOutput();

            // Enough for the first star: its level rises and the rest carries on.
            CompanionBond.SendXp(wolf.GetZDOID(), 20000f);
            Host.Run(0.2f);
            // One star means level 2, since the level is the star count plus one.
            Assert.Equal(2, wolf.GetLevel());
            Assert.Contains("The bond between you and your pet grows.\nKori loves you very much!", Host.TakeOutput());
            // The 77.5 earned before is carried on, which is still 0% of the 80,000 needed for the
            // second star.
            Assert.Contains("Bond: <color=#c9a6ff>1 / 2 stars</color>  0% to the next", tameable.GetHoverText());

            // BondMaxStars is the last.
            CompanionBond.SendXp(wolf.GetZDOID(), 1000000f);
            Host.Run(0.2f);
            Assert.Equal(3, wolf.GetLevel());
            // At the last star nothing is kept: the XP is set to 0 instead of carrying on the
            // surplus.
            Assert.Equal(0f, zdo.GetFloat(CompanionKeys.Xp));
            Assert.Contains("Bond: <color=#c9a6ff>2 / 2 stars</color>  - as close as can be", tameable.GetHoverText());
            Assert.DoesNotContain(World.LogSince(mark), l => l.StartsWith("Error"));
        }

        [Fact]
        public void EachStarCostsFourTimesTheLastUpToMaxStars()
        {
            World.Start();
            // Each threshold is four times the last one: 20,000, 80,000 and 320,000.
            Assert.Equal(20000f, CompanionBond.Threshold(1));
            Assert.Equal(80000f, CompanionBond.Threshold(2));
            Assert.Equal(320000f, CompanionBond.Threshold(3));
            // The setting is shared, so it is set back to 2 in finally, the value the other bond
            // test expects.
            RiftConfig.BondMaxStars.Value = 3;
            try
            {
                // With three stars allowed, MaxLevel becomes 4, one more than the star count.
                Assert.Equal(4, CompanionBond.MaxLevel);
                RiftCompanion pet = SaddleTests.BindCompanion("Boar", new Vector3(5300f, 0f, 0f));
                // 100,005 = 20,000 + 80,000 + 5, which pays for two stars and leaves 5, far short
                // of the 320,000 the third one needs.
                CompanionBond.SendXp(pet.GetComponent<Character>().GetZDOID(), 100005f);
                Host.Run(0.2f);
                Assert.Equal(3, pet.GetComponent<Character>().GetLevel());
                Assert.Equal(5f, pet.GetComponent<ZNetView>().GetZDO().GetFloat(CompanionKeys.Xp), 2);
            }
            finally
            {
                RiftConfig.BondMaxStars.Value = 2;
            }
        }

        [Fact]
        public void AtZeroHealthTheRiftCarriesItHomeToRest()
        {
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(5320f, 0f, 0f));
            Character wolf = pet.GetComponent<Character>();
            ZDO zdo = pet.GetComponent<ZNetView>().GetZDO();
            // Home is read before the hit, so the check compares against the home the rescue was
            // meant to use.
            Vector3 home = RiftCompanion.HomeOf(Player.m_localPlayer);
            Host.TakeOutput();

            HitData hit = new HitData();
            // 10,000 blunt damage is far more than the wolf's health, so the hit would kill it
            // without the rescue.
            hit.m_damage.m_blunt = 10000f;
            wolf.Damage(hit);
            // One frame is enough for the damage and the rescue to happen.
            Host.Frame();
            Assert.False(wolf.IsDead());
            Assert.Contains("Kori the Riftwolf was caught by the rift and carried home to recover.", Host.TakeOutput());
            Assert.True(Vector3.Distance(home, wolf.transform.position) < 1f);
            Assert.True(pet.IsResting);
            float rescued = wolf.GetHealth();
            // The rescued companion keeps 5% of its max health.
            Assert.Equal(wolf.GetMaxHealth() * 0.05f, rescued, 1);
            // RestTick is where resting started, so the healing below can be measured against the
            // rest time actually counted.
            long from = zdo.GetLong(CompanionKeys.RestTick);

            // At home it is Rested, and heals PetRestHealPerMinute three times over: 1% of its health a second.
            Host.Run(3f);
            // The difference between the two RestTick values, converted to seconds, is the healing
            // time that was actually counted, which can differ from the 3 s run.
            float seconds = (zdo.GetLong(CompanionKeys.RestTick) - from) / (float)System.TimeSpan.TicksPerSecond;
            Assert.True(seconds >= 2f);
            // Expected health is the rescued amount plus 1% of max health for each counted second,
            // checked to one decimal place.
            Assert.Equal(rescued + wolf.GetMaxHealth() * 0.01f * seconds, wolf.GetHealth(), 1);
            string hover = pet.GetComponent<Tameable>().GetHoverText();
            Assert.Contains("Resting at home", hover);
            Assert.Contains("Rested", hover);
        }

        [Fact]
        public void OnlyABoundCompanionIsRescued()
        {
            // A tamed wolf that is not bound as a rift companion.
            Character tame = SaddleTests.SpawnTame("Wolf", new Vector3(5340f, 0f, 0f));
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            tame.Damage(hit);
            Host.Frame();
            // The wolf dies as usual and its object is gone, so it compares equal to null through
            // Unity's overloaded ==.
            Assert.True(tame == null);
            Assert.DoesNotContain(Host.TakeOutput(), l => l.Contains("caught by the rift"));
        }

        [Fact]
        public void TheStableBeaconIsHomeWhileItStands()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            Vector3 at = new Vector3(5400f, 0f, 0f);
            // The player stands 6 m behind the build spot.
            player.transform.position = at + new Vector3(0f, 0f, -6f);
            // The beacon is added to the Hammer's build pieces.
            Assert.Contains(ZNetScene.instance.GetPrefab(RiftStableBeacon.Prefab),
                ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            // These items pay for the beacon.
            foreach ((string item, int amount) in new[] { ("Stone", 20), ("Wood", 10), ("GreydwarfEye", 10), ("SurtlingCore", 4) })
            {
                player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), amount);
            }
            // The eye point, 2 m up and behind the spot, is where Build.Place aims from.
            Vector3 eye = at + new Vector3(0f, 2f, -6f);
            Host.TakeOutput();

            GameObject beacon = Build.Place(RiftStableBeacon.Prefab, eye, at, out _);
            Assert.NotNull(beacon);
            Assert.Equal("Your rift companions will come home here.", Said());
            // While the beacon stands, home is exactly its position.
            Assert.Equal(beacon.transform.position, RiftCompanion.HomeOf(player));

            // One per player.
            Assert.Null(Build.Place(RiftStableBeacon.Prefab, eye, at + new Vector3(3f, 0f, 0f), out _));
            Assert.Equal("Your Rift Stable Beacon already stands. Take it down first, to build it somewhere else (6 m)", Said());

            // Taken down, home is the world's spawn again once the server has answered.
            beacon.GetComponent<WearNTear>().Remove();
            // 2.5 s gives the server time to answer the removal before home is checked.
            Host.Run(2.5f);
            // Without a beacon, home falls back to the profile's home point.
            Assert.Equal(Game.instance.GetPlayerProfile().GetHomePoint(), RiftCompanion.HomeOf(player));
            // Removes any leftover building materials so they do not reach later tests.
            player.GetInventory().RemoveAll();
        }

        [Fact]
        public void OneFollowsAtATimeAndAFarFollowerIsPulledBack()
        {
            World.Start();
            SaddleTests.ReleaseAll();
            Player player = Player.m_localPlayer;
            RiftCompanion wolf = SaddleTests.BindCompanion("Wolf", new Vector3(5440f, 0f, 0f));
            // Renaming the wolf makes the "sent home" message name it, set apart from the boar's
            // default name Kori.
            wolf.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedName, "Fenrir");
            Command(wolf);
            RiftCompanion boar = SaddleTests.BindCompanion("Boar", new Vector3(5440f, 0f, 20f));
            Host.TakeOutput();

            // Calling the boar sends the wolf home.
            Command(boar);
            // The new follower sends the old one home, and the message lists it by name.
            Assert.Contains("Only one rift companion follows you at a time. Sent home through the rift to wait for you: Fenrir", Host.TakeOutput());
            Assert.True(Vector3.Distance(wolf.transform.position, RiftCompanion.HomeOf(player)) < 1f);
            // The wolf that was sent home no longer follows.
            Assert.Null(wolf.GetComponent<MonsterAI>().GetFollowTarget());

            // Left 150 m behind, the boar is pulled to the player's side.
            player.transform.position += new Vector3(0f, 0f, 150f);
            // The boar is checked within 5 m of the player, and it has 2.5 s to get there.
            Assert.True(Until(() => Vector3.Distance(boar.transform.position, player.transform.position) < 5f, 2.5f));
            // One more frame before the message is read.
            Host.Frame();
            Assert.Contains("Kori is pulled through the rift to your side.", Host.TakeOutput());

            // Also from a zone nobody has loaded: its ZDO is moved, and it comes back to life there.
            ZNetView view = boar.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            // Taking the ZDO out of the scene and clearing the view's ZDO leaves the ZDO in
            // existence while its GameObject is destroyed.
            ZNetScene.instance.RemoveInstance(zdo, view);
            view.ResetZDO();
            Object.Destroy(boar.gameObject);
            // The ZDO is placed 4000 m off, where no loaded zone will bring it back.
            zdo.SetPosition(new Vector3(5440f, 0f, 4000f));
            player.transform.position += new Vector3(0f, 0f, 150f);
            // The test waits until the scene has made a new instance for the moved ZDO, which
            // shows that the companion is back.
            Assert.True(Until(() => ZNetScene.instance.FindInstance(zdo) != null, 9f));
            Assert.True(Vector3.Distance(zdo.GetPosition(), player.transform.position) < 5f);
            Assert.Contains("Kori is pulled through the rift to your side.", Host.TakeOutput());
        }

        [Fact]
        public void EachCompanionHasAMapPinThatFollowsIt()
        {
            World.Start();
            SaddleTests.ReleaseAll();
            Minimap map = Minimap.instance;
            // The map is set to Large mode for the test and set back to Small in finally.
            map.m_mode = Minimap.MapMode.Large;
            try
            {
                // The pins of companions released before (by other tests) go first.
                Assert.True(Until(() => !map.m_pins.Any(p => p.m_name == "Kori"), 10.5f));
                RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(5520f, 0f, 0f));
                Assert.True(Until(() => map.m_pins.Any(p => p.m_name == "Kori"), 10.5f));
                // Single requires exactly one Kori pin.
                Minimap.PinData pin = map.m_pins.Single(p => p.m_name == "Kori");
                Assert.True(Vector3.Distance(pet.transform.position, pin.m_pos) < 0.5f);

                // Moved, renamed, released.
                pet.transform.position += new Vector3(0f, 0f, 10f);
                Host.Run(0.3f);
                // After 0.3 s the same pin object has moved with the pet.
                Assert.True(Vector3.Distance(pet.transform.position, pin.m_pos) < 0.5f);
                pet.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedName, "Fenrir");
                Assert.True(Until(() => map.m_pins.Any(p => p.m_name == "Fenrir"), 2.5f));
                // After the rename the old pin is gone, so renaming replaces the pin and does not
                // add a second one.
                Assert.DoesNotContain(map.m_pins, p => p.m_name == "Kori");
                SaddleTests.ReleaseAll();
                // Releasing the companion removes its pin.
                Assert.True(Until(() => !map.m_pins.Any(p => p.m_name == "Fenrir"), 2.5f));

                // Switched off, the pins go.
                SaddleTests.BindCompanion("Boar", new Vector3(5520f, 0f, 20f));
                Assert.True(Until(() => map.m_pins.Any(p => p.m_name == "Kori"), 2.5f));
                RiftConfig.CompanionMapPins.Value = false;
                // With the setting off, one frame is enough for the pins to go.
                Host.Frame();
                Assert.DoesNotContain(map.m_pins, p => p.m_name == "Kori");
            }
            finally
            {
                // The setting is shared, so it is switched back on whatever happened.
                RiftConfig.CompanionMapPins.Value = true;
                map.m_mode = Minimap.MapMode.Small;
            }
        }
    }
}
