using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>Riding a rift companion from the rider's own controls: speeds, jumps, the saddle's stamina, swings, specials, breath, trample, peck.
    /// Each test's rider gets off, and its companions and foes leave with it.</summary>
    public class RidingTests : System.IDisposable
    {
        /// <summary>
        /// Foes spawned by Foe(), kept so Dispose can destroy them after each test.
        /// </summary>
        private readonly System.Collections.Generic.List<Character> _foes = new System.Collections.Generic.List<Character>();

        private static Player Rider => Player.m_localPlayer;

        public void Dispose()
        {
            // The rider gets off first, so the saddle is no longer in use when the companions are
            // released.
            Rider.StopDoodadControl();
            SaddleTests.ReleaseAll();
            _foes.ForEach(foe => ZNetScene.instance.Destroy(foe.gameObject));
        }

        /// <summary>The rider's input of one frame, as the player's controller hands it to Player.SetControls.</summary>
        private static void Controls(Vector3 move = default(Vector3), bool attack = false, bool secondary = false, bool jump = false, bool crouch = false, bool run = false)
        {
            // Attack and secondary each go in both as the press and as the hold; block, auto-run
            // and dodge always stay off.
            Rider.SetControls(move, attack, attack, secondary, secondary, false, false, jump, crouch, run, false, false);
        }

        /// <summary>Bond stars the mod's own way: bond XP sent to the companion's owner until it levels up (RM_PetXp, then RM_PetLevel).</summary>
        private static void Stars(RiftCompanion pet, int stars)
        {
            Character body = pet.GetComponent<Character>();
            // Each round sends exactly the XP the current level needs, so one round is one star.
            // Three rounds cap the loop, and the assert below fails if the stars were not reached.
            for (int i = 0; i < 3 && pet.Stars < stars; i++)
            {
                CompanionBond.SendXp(body.GetZDOID(), CompanionBond.Threshold(body.GetLevel()));
                // A frame lets the XP and level-up messages be handled before Stars is read again.
                Host.Frame();
            }
            Assert.Equal(stars, pet.Stars);
        }

        /// <summary>The owner's plain use of the companion (a tap of Use), which mounts it through its saddle.</summary>
        private static void Use(RiftCompanion pet)
        {
            pet.GetComponent<Tameable>().Interact(Rider, false, false);
            // Half a second lets the mount, or the refusal message, go through.
            Host.Run(0.5f);
        }

        /// <summary>A bound companion with <paramref name="stars"/> stars, ridden.</summary>
        private static RiftCompanion Mount(string prefab, Vector3 at, int stars = 0, int quality = 1)
        {
            RiftCompanion pet = SaddleTests.BindCompanion(prefab, at, quality);
            Stars(pet, stars);
            Use(pet);
            // Being ridden means the saddle is the rider's doodad controller.
            Assert.Same(pet.GetComponent<Tameable>().m_saddle, Rider.m_doodadController);
            // Drops the messages from mounting, so each test reads only its own.
            Host.TakeOutput();
            return pet;
        }

        /// <summary>A wild frost troll asleep at <paramref name="at"/>: it stands still and is anyone's foe.</summary>
        private Character Foe(Vector3 at)
        {
            Character foe = Object.Instantiate(ZNetScene.instance.GetPrefab("TrollFrost"), at, Quaternion.identity).GetComponent<Character>();
            // Asleep, it stays where it was put and does not fight back.
            foe.GetComponent<MonsterAI>().m_sleeping = true;
            _foes.Add(foe);
            Host.Frame();
            return foe;
        }

        /// <summary>Its speed over three frames: a tenth of a second, five fixed steps.</summary>
        private static float Speed(Character body)
        {
            Vector3 from = body.transform.position;
            Host.Frame();
            Host.Frame();
            Host.Frame();
            // Distance over elapsed time; at 12.1 m/s the body covers about 1.21 m in the three
            // frames.
            return Vector3.Distance(from, body.transform.position) / (3f * Host.FrameSeconds);
        }

        [Fact]
        public void ACompanionWithItsStarsIsRiddenAtItsSpeciesSpeedsUntilTheRideEnds()
        {
            // Wolf: RideMinStars 1, ride speeds 6 and 10; a quality 3 saddle adds 2 x 5 %, its one star 10 %.
            RiftCompanion pet = SaddleTests.BindCompanion("Wolf", new Vector3(7200f, 0f, 0f), quality: 3);
            Character wolf = pet.GetComponent<Character>();
            Sadle saddle = pet.GetComponent<Tameable>().m_saddle;
            Host.TakeOutput();
            Assert.Contains("Ride (not ready yet)", pet.GetComponent<Tameable>().GetHoverText());
            Use(pet);
            Assert.Equal(new[] { "Kori the Riftwolf is not ready to carry a rider yet." }, Host.TakeOutput());
            Assert.Null(Rider.m_doodadController);

            Stars(pet, 1);
            Use(pet);
            Assert.Same(saddle, Rider.m_doodadController);
            Assert.True(Rider.IsAttached());
            // The bonuses multiply: 1.1 for the saddle quality times 1.1 for the star is 1.21, so
            // the walk speed is 7.26 and the run speed 12.1.
            Assert.Equal(6f * 1.21f, wolf.m_speed, 3);
            Assert.Equal(10f * 1.21f, wolf.m_runSpeed, 3);

            // Its riding stamina: the saddle's 100, +25 % for the star, +2 x 25 % for the quality; sprinting spends it.
            Assert.Equal(175f, saddle.GetMaxStamina(), 2);
            Controls(Vector3.forward, run: true);
            Host.Run(0.5f);
            // The run speed of 10 x 1.21.
            Assert.Equal(12.1f, Speed(wolf), 1);
            Assert.True(saddle.GetStamina() < 175f);

            // Crouch gets off (the mod turns it into the stock dismount); the speeds go back.
            Controls(crouch: true);
            Host.Frame();
            Assert.Null(Rider.m_doodadController);
            // The wolf's own speeds, 3.5 and 7, once the rider is off.
            Assert.Equal(3.5f, wolf.m_speed, 3);
            Assert.Equal(7f, wolf.m_runSpeed, 3);
        }

        [Fact]
        public void ASeaMountSwimsAtItsRideSpeedsAndDoesNotDrown()
        {
            // Serpent: rideable without stars, ride speeds 8 and 12; a metre under the sea past the land it swims.
            RiftCompanion pet = Mount("Serpent", new Vector3(11300f, -1f, 0f));
            Character serpent = pet.GetComponent<Character>();
            Sadle saddle = pet.GetComponent<Tameable>().m_saddle;
            Assert.True(serpent.IsSwimming());
            Controls(Vector3.forward, run: true);
            Host.Run(0.5f);
            // Its ride run speed of 12; the saddle quality is 1 and it has no stars, so there is
            // no bonus.
            Assert.Equal(12f, Speed(serpent), 1);

            // Out of riding stamina it swims on at its run speed, and takes no drowning damage.
            saddle.SetStamina(0f);
            float health = serpent.GetHealth();
            Host.Run(2f);
            // With stamina at zero the sprint drops to 8, the lower of its two ride speeds.
            // Unchanged health means no drowning damage.
            Assert.Equal(8f, Speed(serpent), 1);
            Assert.Equal(health, serpent.GetHealth());
        }

        [Fact]
        public void JumpsSpendRidingStaminaWithAirJumpsAndTheRiderFallsGentlyToTheGround()
        {
            // Hen: one star to ride, two air jumps, feather fall; a jump costs 5, an air jump 12, each as strong as the rider's.
            RiftCompanion pet = Mount("Hen", new Vector3(7400f, 0f, 0f), stars: 1);
            Character hen = pet.GetComponent<Character>();
            Sadle saddle = pet.GetComponent<Tameable>().m_saddle;
            // The feather fall is the Feather cape's own equip effect, found by its name hash.
            int feather = ObjectDB.instance.GetItemPrefab("CapeFeather").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect.NameHash();
            Assert.True(hen.GetSEMan().HaveStatusEffect(feather));
            Assert.True(Rider.GetSEMan().HaveStatusEffect(feather));
            float max = saddle.GetMaxStamina();
            Controls(jump: true);
            // The hen's lift equals the rider's own jump force; 5 stamina is spent.
            Assert.Equal(Rider.m_jumpForce, hen.m_body.linearVelocity.y, 3);
            Assert.Equal(max - 5f, saddle.GetStamina(), 2);
            Assert.True(Rider.IsAttached());

            // Up in the air (the stand-in's bodies do not fly by their velocity): two more jumps, not a third.
            hen.transform.position += Vector3.up * 6f;
            for (int i = 0; i < 3; i++)
            {
                // Zeroing the velocity before each press means a refused third jump leaves y at 0,
                // which is checked below.
                hen.m_body.linearVelocity = Vector3.zero;
                Controls(jump: true);
            }
            // 5 + 12 + 12 = 29; the third air jump is refused and costs nothing.
            Assert.Equal(max - 29f, saddle.GetStamina(), 2);
            Assert.Equal(0f, hen.m_body.linearVelocity.y);

            // Off its back in the air, the rider keeps the feather fall until landing; the hen loses it at once.
            Controls(crouch: true);
            Host.Frame();
            Assert.False(hen.GetSEMan().HaveStatusEffect(feather));
            Assert.True(Rider.GetSEMan().HaveStatusEffect(feather));
            // Putting the rider on the ground counts as landing, which ends the feather fall.
            Rider.transform.position = new Vector3(7402f, 0f, 0f);
            Host.Frame();
            Assert.False(Rider.GetSEMan().HaveStatusEffect(feather));
        }

        [Fact]
        public void TheRiderSwingsFromTheSaddleAtFoesButNeverHitsHisMount()
        {
            RiftCompanion pet = Mount("Lox", new Vector3(7500f, 0f, 0f));
            Character lox = pet.GetComponent<Character>();
            Character foe = Foe(new Vector3(7500f, 0f, 2f));
            Rider.SetLookDir(Vector3.forward);
            ItemDrop.ItemData club = SaddleTests.GiveItem("Club");
            Rider.EquipItem(club);
            float loxHealth = lox.GetHealth(), foeHealth = foe.GetHealth();

            Controls(attack: true);
            Host.Frame();
            Assert.True(Rider.InAttack());
            // The riding pose is off while the swing plays and comes back once it ends.
            Assert.False(Rider.m_animator.GetBool(Rider.m_attachAnimation));
            Host.Run(0.5f);
            // The club's hit takes 12 from the troll, and the lox under the rider takes none.
            Assert.Equal(foeHealth - 12f, foe.GetHealth(), 2);
            Assert.Equal(loxHealth, lox.GetHealth());
            Assert.True(Rider.m_animator.GetBool(Rider.m_attachAnimation));
            Assert.True(Rider.IsAttached());
            // The club is taken away so later tests start without it.
            Rider.UnequipItem(club);
            Rider.GetInventory().RemoveItem(club);
        }

        [Fact]
        public void TheMountsSpecialCostsTheRidersEitrAndCallsItsSpeciesMove()
        {
            // Moose: no star needed to ride; its head rises 0.3 m while ridden.
            RiftCompanion pet = SaddleTests.BindCompanion("Moose", new Vector3(7600f, 0f, 0f));
            Character moose = pet.GetComponent<Character>();
            Transform head = CompanionRig.FindHead(moose.transform);
            float headHeight = head.position.y;
            Use(pet);
            Host.Run(1f);
            // The head has risen 0.3 m after a second of riding.
            Assert.Equal(headHeight + 0.3f, head.position.y, 3);

            // Its special wants a star and 30 eitr: without a star it only swings its horns, for nothing;
            // with one, too little eitr flashes the eitr bar, and again it only swings.
            Character foe = Foe(new Vector3(7600f, 0f, 12f));
            float health = foe.GetHealth();
            Rider.SetLookDir(Vector3.forward);
            // 40 eitr covers the 30 the special costs, with 10 left over.
            Rider.m_maxEitr = Rider.m_eitr = 40f;
            Controls(secondary: true);
            // With no star nothing is spent.
            Assert.Equal(40f, Rider.m_eitr);
            Host.Run(1f);
            Stars(pet, 1);
            Rider.m_eitr = 0f;
            Animator flash = Hud.instance.m_eitrAnimator;
            // The flash flag is cleared first, so the assert sees this press set it.
            flash.SetBool("flash", false);
            Controls(secondary: true);
            Assert.True(flash.GetBool("flash"));
            Host.Run(1f);
            // Neither unpaid try hurts the foe 12 m ahead.
            Assert.Equal(health, foe.GetHealth());

            // Paid for, the horns call lightning down a strip ahead: 70 x its attack (1.75).
            Rider.m_maxEitr = Rider.m_eitr = 40f;
            Controls(secondary: true);
            // 40 - 30 = 10.
            Assert.Equal(10f, Rider.m_eitr, 2);
            Host.Run(0.5f);
            // 70 x 1.75 = 122.5 lightning damage.
            Assert.Equal(health - 70f * 1.75f, foe.GetHealth(), 2);

            // Fed eitr, the mount shows it on a bar under its stamina bar.
            Assert.True(moose.GetComponent<Tameable>().UseItem(Rider, SaddleTests.GiveItem("Vineberry")));
            Host.Run(1.5f);
            Transform bar = Hud.instance.m_mountStaminaBar.transform.parent.Find("RM_MountEitrBar");
            Assert.True(bar.gameObject.activeSelf);
            Assert.True(bar.position.y < Hud.instance.m_mountStaminaBar.transform.position.y);
            // After the berry the bar reads full (1).
            Assert.Equal(1f, bar.GetComponent<GuiBar>().GetValue(), 2);
        }

        [Theory]
        [InlineData("Boar", 8000f, 6f, 50f)]     // a charge: 50 blunt
        [InlineData("Wolf", 8100f, 5f, 95f)]     // a pounce: 95 slash
        [InlineData("Lox", 8200f, 7f, 100f)]     // a stomp on the ground ahead: 100 blunt
        [InlineData("Asksvin", 8300f, 10f, 150f)] // a fireball: 90 fire, 60 blunt
        [InlineData("Serpent", 8400f, 10f, 30f)] // a surge: 30 blunt
        [InlineData("Hen", 8500f, 3f, 22.5f)]    // a great breath: 15 fire x 1.5
        public void EachSpeciesSpecialIsItsOwnMove(string prefab, float x, float ahead, float damage)
        {
            // The serpent starts a metre under the sea so that it swims.
            Vector3 at = new Vector3(x, prefab == "Serpent" ? -1f : 0f, 0f);
            RiftCompanion pet = Mount(prefab, at, stars: 1);
            // The far foe at 40 m must stay untouched, which shows each move reaches only its own
            // distance.
            Character foe = Foe(at + Vector3.forward * ahead), far = Foe(at + Vector3.forward * 40f);
            float health = foe.GetHealth();
            Rider.SetLookDir(Vector3.forward);
            Rider.m_maxEitr = Rider.m_eitr = 40f;
            // The swing that winds the special up lands too where it reaches; its own damage is kept out of this.
            var swings = pet.GetComponentsInChildren<Humanoid>().SelectMany(h => h.GetInventory().GetAllItems()).Select(i => (i.m_shared, i.m_shared.m_damages)).ToList();
            swings.ForEach(s => s.m_shared.m_damages = new HitData.DamageTypes());
            try
            {
                Controls(secondary: true);
                Host.Run(1f);
            }
            finally
            {
                swings.ForEach(s => s.m_shared.m_damages = s.m_damages);
            }
            // For example, the Asksvin: 150 x 1.75 = 262.5.
            Assert.Equal(health - damage * 1.75f, foe.GetHealth(), 2);
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
        }

        [Fact]
        public void AnEmpoweredAsksvinSpitsThreeFireballsThatEachFly()
        {
            // With two stars its three fireballs leave one mouth, 9 degrees apart: each reaches the foe in its line.
            Vector3 at = new Vector3(8600f, 0f, 0f);
            Mount("Asksvin", at, stars: 2);
            // Three foes 20 m out, at -9, 0 and 9 degrees about the up axis.
            Character[] foes = new[] { -9f, 0f, 9f }.Select(degrees => Foe(at + Quaternion.AngleAxis(degrees, Vector3.up) * Vector3.forward * 20f)).ToArray();
            Rider.SetLookDir(Vector3.forward);
            Rider.m_maxEitr = Rider.m_eitr = 40f;
            Controls(secondary: true);
            Host.Run(1.5f);
            // Each fireball deals its full 150 x 1.75 = 262.5 to its own foe.
            Assert.All(foes, foe => Assert.Equal(foe.GetMaxHealth() - 150f * 1.75f, foe.GetHealth(), 2));
        }

        [Fact]
        public void ACompanionWithItsBreathBurnsAFoeInFrontOfItEveryCooldown()
        {
            // Hen: breath with one star, 15 fire x its attack (1.75), every 4 s; its peck is kept out of this.
            World.Start();
            CompanionSpecies.TryFind("Hen", out CompanionSpecies hen);
            float peck = hen.PeckDamage.Value;
            // With the peck at zero only the breath does damage; the finally block puts the peck
            // back.
            hen.PeckDamage.Value = 0f;
            try
            {
                RiftCompanion pet = SaddleTests.BindCompanion("Hen", new Vector3(7700f, 0f, 0f));
                Stars(pet, 1);
                Character foe = Foe(new Vector3(7700f, 0f, 3f));
                float health = foe.GetHealth();
                Host.Run(0.5f);
                // 15 x 1.75 = 26.25.
                Assert.Equal(health - 15f * 1.75f, foe.GetHealth(), 2);
                // One breath is showing at 0.5 s, none at 2.5 s, and a new one at 4.5 s, once the
                // 4 s cooldown has run.
                Assert.Single(pet.GetComponentsInChildren<Aoe>());
                Host.Run(2f);
                Assert.Empty(pet.GetComponentsInChildren<Aoe>());
                Host.Run(2f);
                Assert.Single(pet.GetComponentsInChildren<Aoe>());
            }
            finally
            {
                hen.PeckDamage.Value = peck;
            }
        }

        [Fact]
        public void ASprintingMountTramplesTheFoesItRunsThrough()
        {
            // Lox: TrampleDamage 60 x its attack (1.75), blunt, while it runs faster than halfway from its walk to its sprint.
            RiftCompanion pet = Mount("Lox", new Vector3(7800f, 0f, 0f));
            Character foe = Foe(new Vector3(7800f, 0f, 8f));
            float health = foe.GetHealth();
            Rider.SetLookDir(Vector3.forward);
            Controls(Vector3.forward, run: true);
            // Up to 60 frames (2 s), stopping at the first hit so only one trample is counted.
            for (int i = 0; i < 60 && foe.GetHealth() == health; i++)
            {
                Host.Frame();
            }
            // 60 x 1.75 = 105.
            Assert.Equal(health - 60f * 1.75f, foe.GetHealth(), 2);
        }

        [Fact]
        public void APeckingCompanionPecksAFoeCloseInFront()
        {
            // Hen: 10 pierce x its attack (1.75), the owner dealing it once the strike lands.
            RiftCompanion pet = SaddleTests.BindCompanion("Hen", new Vector3(7900f, 0f, 0f));
            Character foe = Foe(new Vector3(7900f, 0f, 4f));
            float health = foe.GetHealth();
            // Up to 150 frames (5 s), stopping at the first peck.
            for (int i = 0; i < 150 && foe.GetHealth() == health; i++)
            {
                Host.Frame();
            }
            // 10 x 1.75 = 17.5.
            Assert.Equal(health - 10f * 1.75f, foe.GetHealth(), 2);
        }
    }
}
