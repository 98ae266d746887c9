using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>Rift saddles: crafted, learned, bound to a tamed creature, taken off. Each test's companions leave with it.</summary>
    public class SaddleTests : System.IDisposable
    {
        /// <summary>
        /// Runs after every test, so the one-of-each-kind rule never refuses the next test's bind.
        /// </summary>
        public void Dispose() => ReleaseAll();

        /// <summary>A creature of <paramref name="prefab"/> at <paramref name="at"/>, tamed (else asleep) and named unless told not, the player moved beside it.</summary>
        internal static Character SpawnTame(string prefab, Vector3 at, bool tame = true, string name = "Kori")
        {
            World.Start();
            // The player stands 2 m along +x from the creature, which the seal tests take as their
            // starting distance.
            Player.m_localPlayer.transform.position = at + new Vector3(2f, 0f, 0f);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // Tamed before its first frame, or else asleep, so that it never goes for the player beside it.
            if (tame)
            {
                go.GetComponent<Tameable>().Tame();
            }
            else
            {
                go.GetComponent<MonsterAI>().m_sleeping = true;
            }
            // The name goes on its ZDO only after a frame has passed; with name null the creature
            // stays unnamed, which the refusal test relies on.
            Host.Frame();
            if (name != null)
            {
                go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedName, name);
            }
            Host.Frame();
            // Spawn messages are dropped so that callers read only their own output.
            Host.TakeOutput();
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// A tamed, named creature of <paramref name="prefab"/> at <paramref name="at"/>, bound to the local player
        /// the player's own way: its species' saddle (else the universal one) used on it through Tameable.UseItem,
        /// the server asked, the bond made. Any earlier companion of that kind of the player's is removed first.
        /// </summary>
        internal static RiftCompanion BindCompanion(string prefab, Vector3 at, int quality = 1)
        {
            World.Start();
            // Only one companion of each kind may be bound to a player, so an earlier one would
            // turn this bind into a refusal.
            ReleaseAll(prefab);
            Character creature = SpawnTame(prefab, at);
            // A species with no catalog entry falls back to the universal saddle.
            string saddle = SaddleCatalog.ForSpecies(prefab)?.Prefab ?? SaddleCatalog.UniversalPrefab;
            // UseItem returns true on a refusal as well, so this only shows the item was taken up;
            // the bond itself is checked below.
            Assert.True(creature.GetComponent<Tameable>().UseItem(Player.m_localPlayer, GiveItem(saddle, quality)));
            // The bond needs the server's answer, which takes a few frames.
            Host.Run(0.2f);
            RiftCompanion pet = creature.GetComponent<RiftCompanion>();
            // Fail throws, so the message with the collected output is built only when the bond is
            // missing.
            Assert.True(pet.IsBound || Fail(prefab + " was not bound: " + string.Join(" | ", Host.TakeOutput())));
            return pet;
        }

        /// <summary>
        /// Typed bool only so that it can stand in an || expression; it never returns.
        /// </summary>
        private static bool Fail(string why) => throw new Xunit.Sdk.XunitException(why);

        /// <summary>Removes every companion of <paramref name="prefab"/> (of every kind when null) bound to the local player.</summary>
        internal static void ReleaseAll(string prefab = null)
        {
            string me = Player.m_localPlayer.GetPlayerName();
            // ToList takes a snapshot first, because destroying while enumerating m_objectsByID
            // would change it. Owners are matched by player name, not by ID.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList().Where(z => (prefab == null || z.GetPrefab() == prefab.GetStableHashCode())
                         && z.GetBool(CompanionKeys.Bound) && z.GetString(CompanionKeys.BondedTo) == me))
            {
                // A companion with a live instance is destroyed through the scene; one not loaded
                // is removed as a bare ZDO.
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                else ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        internal static ItemDrop.ItemData GiveItem(string prefab, int quality = 1, int amount = 1)
        {
            // AddItem gives null when the bag is full. Quality is set on the stack after it is
            // added.
            ItemDrop.ItemData item = Player.m_localPlayer.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount);
            Assert.True(item != null, "no room in the inventory for " + prefab);
            item.m_quality = quality;
            return item;
        }

        /// <summary>
        /// Throws when no recipe makes the prefab.
        /// </summary>
        private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == prefab);

        /// <summary>Whether the local player may craft <paramref name="prefab"/> at <paramref name="quality"/> with its resources in hand.</summary>
        private static bool CanCraft(string prefab, int quality)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = RecipeOf(prefab);
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Each resource is given in the amount the requested quality needs.
                player.GetInventory().AddItem(r.m_resItem.gameObject, r.GetAmount(quality));
            }
            bool can = player.HaveRequirements(recipe, false, quality, 1);
            // This empties the whole inventory, not only the resources added above.
            player.GetInventory().RemoveAll();
            return can;
        }

        [Fact]
        public void EverySaddleIsCraftedAtItsStationUpToQualityFour()
        {
            World.Start();
            // Teaches the Moose saddle so that quality 4 of it can be checked below.
            SaddleUnlocks.Remember(Player.m_localPlayer, "Moose");
            foreach (SaddleCatalog.Entry entry in SaddleCatalog.All)
            {
                Recipe recipe = RecipeOf(entry.Prefab);
                Assert.Equal(entry.Station, recipe.m_craftingStation.name);
                Assert.Equal(entry.StationLevel, recipe.m_minStationLevel);
                // Compared as "item + amount/per level" strings, so the order of requirements must
                // match too.
                Assert.Equal(entry.Requirements.Select(r => r.Item + r.Amount + "/" + r.AmountPerLevel),
                    recipe.m_resources.Select(r => r.m_resItem.name + r.m_amount + "/" + r.m_amountPerLevel));
                Assert.Equal(4, recipe.m_item.m_itemData.m_shared.m_maxQuality);
                Assert.Equal(entry.Token, recipe.m_item.m_itemData.m_shared.m_name);
            }
            Assert.True(CanCraft("RM_RiftSaddle_Moose", 4));
            // CanCraft has just emptied the bag, so the universal saddle's resources are missing.
            Assert.False(Player.m_localPlayer.HaveRequirements(RecipeOf("RM_RiftSaddle"), false, 1, 1));
            Assert.Equal("Rift Saddle", Localization.instance.Localize("$riftmagic_item_riftsaddle"));
        }

        [Fact]
        public void TamesNearThePlayerTeachTheirSpeciesSaddle()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            // Forgets earlier tames so that the Boar and Lox saddles start unlearned.
            player.m_customData.Remove("riftmagic.tamed.Boar");
            player.m_customData.Remove("riftmagic.tamed.Lox");
            Assert.False(CanCraft("RM_RiftSaddle_Boar", 1));
            // The universal saddle needs no taming to be learned.
            Assert.True(CanCraft("RM_RiftSaddle", 1));

            // A tame within 40 m is found by the plug-in's Update scan.
            Character boar = SpawnTame("Boar", new Vector3(760f, 0f, 0f), tame: false);
            boar.GetComponent<MonsterAI>().MakeTame();
            // Gives the scan time to find the boar.
            Host.Run(3.5f);
            Assert.Contains("You could cut a saddle for this animal now: Bronzebound Rift Saddle", Host.TakeOutput());
            Assert.True(CanCraft("RM_RiftSaddle_Boar", 1));

            // One tamed 60 m away, beyond the scan, is learned from the taming itself.
            Character lox = SpawnTame("Lox", new Vector3(760f, 0f, 60f), tame: false);
            // SpawnTame moved the player beside the lox; moving him back puts it 60 m away, beyond
            // the scan.
            player.transform.position = new Vector3(760f, 0f, 0f);
            Assert.False(CanCraft("RM_RiftSaddle_Lox", 1));
            lox.GetComponent<Tameable>().Tame();
            Assert.True(lox.IsTamed());
            Assert.True(CanCraft("RM_RiftSaddle_Lox", 1));
            Assert.Equal("1", player.m_customData["riftmagic.tamed.Lox"]);
        }
        [Fact]
        public void SaddledTameIsBoundThroughTheRift()
        {
            // Marks the log so that only this test's errors are checked.
            int mark = World.Log.Count;
            RiftCompanion pet = BindCompanion("Wolf", new Vector3(800f, 0f, 0f), quality: 3);
            Player player = Player.m_localPlayer;
            Character wolf = pet.GetComponent<Character>();
            Assert.True(pet.IsOwnedBy(player));
            Assert.Equal(player.GetPlayerName(), pet.OwnerName);
            Assert.Equal("RM_RiftSaddle_Wolf", pet.SaddlePrefab);
            // Binding uses up the saddle.
            Assert.Equal(0, player.GetInventory().CountItems("$riftmagic_item_saddle_wolf"));
            Assert.Contains("Kori the Riftwolf is bound to you through the rift, and becomes a Riftwolf.", string.Join("\n", Host.TakeOutput()));

            // Larger, glowing eyes, its title on its name.
            Assert.Equal(1.5f, pet.transform.localScale.x, 3);
            Assert.NotNull(pet.GetComponentInChildren<CompanionEyes>());
            Assert.Equal("Kori the Riftwolf", pet.GetComponent<Tameable>().GetHoverName());

            // Quality 3 is two levels above the base: health x(2.5 + 2 x 0.5), riding stamina +50%, damage x(1.75 + 2 x 0.25).
            Assert.Equal(80f * 3.5f, wolf.GetMaxHealth(), 1);
            // The riding stamina rises from 100 to 150 through the +50%.
            Assert.Equal(150f, pet.GetComponent<Tameable>().m_saddle.GetMaxStamina(), 1);
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10f;
            // The damage boost is applied to the attack through the wolf's status effects.
            wolf.GetSEMan().ModifyAttack(Skills.SkillType.None, ref hit);
            // 1.75 + 2 x 0.25 = 2.25, and 10 slash x 2.25 = 22.5.
            Assert.Equal(22.5f, hit.GetTotalDamage(), 2);
            Assert.DoesNotContain(World.LogSince(mark), l => l.StartsWith("Error"));
        }

        [Fact]
        public void SaddleRefusalsEachSayWhy()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            // Each refusal keeps the saddle in the bag (a count of 1), then empties the bag for
            // the next one.
            string Refusal(Character creature, string saddle)
            {
                // Earlier output is dropped so that only the refusal is returned.
                Host.TakeOutput();
                Assert.True(creature.GetComponent<Tameable>().UseItem(player, GiveItem(saddle)));
                Host.Run(0.2f);
                Assert.Equal(1, player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(saddle).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
                player.GetInventory().RemoveAll();
                return string.Join(" | ", Host.TakeOutput());
            }

            // The creatures stand 10 m apart along z so that they don't collide.
            Assert.Equal("Tame it first.", Refusal(SpawnTame("Wolf", new Vector3(840f, 0f, 0f), tame: false), "RM_RiftSaddle"));
            Assert.Equal("Give it a name before binding it with a rift saddle.", Refusal(SpawnTame("Wolf", new Vector3(840f, 0f, 10f), name: null), "RM_RiftSaddle"));
            Assert.Equal("That animal cannot wear this: Silverbound Rift Saddle.", Refusal(SpawnTame("Boar", new Vector3(840f, 0f, 20f)), "RM_RiftSaddle_Wolf"));
            Assert.Equal("This creature cannot bear a rift saddle.", Refusal(SpawnTame("Wolf_cub", new Vector3(840f, 0f, 30f)), "RM_RiftSaddle"));

            RiftCompanion first = BindCompanion("Wolf", new Vector3(840f, 0f, 40f));
            Assert.Equal("Kori the Riftwolf already wears a rift saddle.", Refusal(first.GetComponent<Character>(), "RM_RiftSaddle"));
            // A different name lets the message show which wolf is already bound.
            Character second = SpawnTame("Wolf", new Vector3(840f, 0f, 50f), name: "Fenrir");
            Assert.Equal("Only one of each kind of animal can be bound to you through the rift, and you already have Kori the Riftwolf.",
                Refusal(second, "RM_RiftSaddle"));
            Assert.False(second.GetComponent<RiftCompanion>().IsBound);
        }
        [Fact]
        public void OwnerTakesTheSaddleOffAndAStrangerOnlyPetsIt()
        {
            RiftCompanion pet = BindCompanion("Wolf", new Vector3(880f, 0f, 0f), quality: 3);
            Player player = Player.m_localPlayer;
            Tameable tameable = pet.GetComponent<Tameable>();
            ZDO zdo = pet.GetComponent<ZNetView>().GetZDO();
            Host.TakeOutput();

            // Bound to someone else: the alternate use says whom it answers to, a plain use pets it.
            zdo.Set(CompanionKeys.BondedTo, "Ragnar");
            zdo.Set(CompanionKeys.BondedToId, 4242L);
            // For a stranger the alternate use returns false but still reports the owner.
            Assert.False(tameable.Interact(player, false, true));
            Assert.True(tameable.Interact(player, false, false));
            Assert.Equal(new[] { "Kori the Riftwolf answers only to Ragnar.", "Kori the Riftwolf [hud_tamelove]" }, Host.TakeOutput());
            Assert.True(pet.IsBound);

            // Its owner's alternate use takes the saddle off: it drops at its quality, and a plain tame is left.
            zdo.Set(CompanionKeys.BondedTo, player.GetPlayerName());
            zdo.Set(CompanionKeys.BondedToId, player.GetPlayerID());
            Assert.True(tameable.Interact(player, false, true));
            // The unbinding takes effect on the next frame.
            Host.Frame();
            Assert.False(pet.IsBound);
            Assert.False(tameable.HaveSaddle());
            Assert.True(tameable.IsTamed());
            Assert.Equal(1f, pet.transform.localScale.x, 3);
            Assert.Null(pet.GetComponentInChildren<CompanionEyes>());
            Assert.Equal("Kori", tameable.GetHoverName());
            // Single asserts exactly one saddle dropped within 5 m.
            ZDO drop = ZDOMan.instance.m_objectsByID.Values.Single(z => z.GetPrefab() == "RM_RiftSaddle_Wolf".GetStableHashCode()
                && Vector3.Distance(z.GetPosition(), pet.transform.position) < 5f);
            Assert.Equal(3, ZNetScene.instance.FindInstance(drop).GetComponent<ItemDrop>().m_itemData.m_quality);
        }

        [Fact]
        public void TheGlowingEyesStayOnTheHeadAsItMoves()
        {
            RiftCompanion pet = BindCompanion("Wolf", new Vector3(900f, 0f, 0f));
            Transform eye = pet.GetComponentInChildren<CompanionEyes>().transform.Find("eyeL");
            Transform head = CompanionRig.FindHead(pet.transform);
            // The eye's offset is measured after one frame has placed it.
            Host.Frame();
            Vector3 onHead = eye.position - head.position;

            // A nod of the animation lifts the head; the eyes go with it and no further.
            head.position += Vector3.up * 0.3f;
            Host.Frame();
            Assert.True(Vector3.Distance(head.position + onHead, eye.position) < 0.05f, "the eye is " + (eye.position - head.position - onHead) + " off its spot");
        }

        [Fact]
        public void ShippedSpeciesNumbersShapeTheCompanion()
        {
            // src/companion_defaults.json: Boar Size 2, EyeSize 0.08, SaddleScale 0.8.
            RiftCompanion boar = BindCompanion("Boar", new Vector3(920f, 0f, 0f));
            Assert.True(CompanionSpecies.TryFind("Boar", out CompanionSpecies species));
            Assert.Equal("Rift Tusker", species.TitleText);
            Assert.Equal(2f, boar.transform.localScale.x, 3);
            Host.Frame();
            // The light's range is EyeSize x 11 x Size: 0.08 x 11 x 2 = 1.76.
            Assert.Equal(0.08f * 11f * 2f, boar.GetComponentInChildren<CompanionEyes>().GetComponentInChildren<Light>().range, 3);

            // The saddle fit follows the entry: twice the SaddleScale, twice the saddle.
            Transform saddle = boar.GetComponent<Tameable>().m_saddle.transform;
            float fitted = saddle.localScale.x;
            Assert.Equal(0.8f, species.SaddleScale.Value, 3);
            species.SaddleScale.Value = 1.6f;
            // The fit is applied on this frame and not again before the assert.
            Host.Frame();
            // Restored before the assert, so the shared entry stays at 0.8 even if the assert
            // fails.
            species.SaddleScale.Value = 0.8f;
            Assert.Equal(fitted * 2f, saddle.localScale.x, 3);

            // A Lox wears its own saddle, at the Size of its entry (1) rather than MountSizeMultiplier (1.5).
            RiftCompanion lox = BindCompanion("Lox", new Vector3(920f, 0f, 30f));
            Assert.Equal(1f, lox.transform.localScale.x, 3);
            Assert.True(lox.GetComponent<Tameable>().m_saddle.gameObject.activeSelf);
        }
    }
}
