/*
 * Tests that the two pies are made at the prep table, baked in the oven and eaten, and that they
 * tame bears. A held pie lures and calms a Bjorn until the player hits it. A dropped pie is eaten
 * and speeds up taming. A tamed bear without the bound flag goes wild again. Each test calls
 * World.Start and reuses the one local player. Each bear is placed near its own x coordinate
 * (6000, 6100, 6200) so the tests don't disturb each other. Config values changed for a test are
 * set back and the bears are destroyed afterwards.
 */
using System.Linq;
using RiftMagic.Companion;
using RiftMagic.Config;
using RiftMagic.Example;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>Bear taming with pies, each bear at its own spot far from the others.</summary>
    public class BearTamingTests
    {
        /// <summary>
        /// Spawns the prefab from ZNetScene at the given spot and returns its Character, so each
        /// test gets a fresh bear where it wants one.
        /// </summary>
        private static Character Bear(string prefab, Vector3 at)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>
        /// All tests share the single local player, so each one moves it to its own spot before it
        /// acts.
        /// </summary>
        private static Player PlayerAt(Vector3 at)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = at;
            return player;
        }

        private static string Hover(Character bear) => bear.GetComponent<Tameable>().GetHoverText();

        [Fact]
        public void PiesAreMadeAtThePrepTableBakedInTheOvenAndEaten()
        {
            World.Start();
            CookingStation oven = ZNetScene.instance.GetPrefab("piece_oven").GetComponent<CookingStation>();
            foreach (var (pie, name) in new[] { ("RM_BlueberryPie", "Blueberry Pie"), ("RM_RottenPie", "Rotten Meat Pie") })
            {
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == pie + "Uncooked");
                Assert.Equal("piece_preptable", recipe.m_craftingStation.name);
                CookingStation.ItemConversion bake = oven.m_conversion.Single(c => c.m_from.name == pie + "Uncooked");
                // The name and the cook time are checked as one tuple: the uncooked pie must bake
                // into the pie of the same name in 50 seconds.
                Assert.Equal((pie, 50f), (bake.m_to.name, bake.m_cookTime));
                ItemDrop.ItemData.SharedData food = bake.m_to.m_itemData.m_shared;
                Assert.Equal(name, Localization.instance.Localize(food.m_name));
                Assert.True(food.m_food > 0f);
                Assert.Contains("Secondary attack: eat it.", Localization.instance.Localize(food.m_description));
            }
            // The blueberry pie must feed exactly as much as DeerStew.
            Assert.Equal(ObjectDB.instance.GetItemPrefab("DeerStew").GetComponent<ItemDrop>().m_itemData.m_shared.m_food,
                ObjectDB.instance.GetItemPrefab("RM_BlueberryPie").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);
        }

        [Fact]
        public void SecondaryAttackWithAPieInHandEatsIt()
        {
            World.Start();
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData pie = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RM_RottenPie"), 1);
            Assert.True(player.EquipItem(pie));

            // The second argument asks for the secondary attack. With a pie in hand, that must eat
            // the pie instead of swinging it, so the pie leaves both the inventory and the hand
            // and shows up among the player's foods.
            Assert.True(player.StartAttack(null, true));

            Assert.False(player.GetInventory().ContainsItem(pie));
            Assert.Null(player.GetRightItem());
            Assert.Contains(player.m_foods, f => f.m_name == "RM_RottenPie");
        }

        [Fact]
        public void APieInHandLuresAndCalmsABjornUntilHitMakesItAngry()
        {
            World.Start();
            Character bear = Bear("Bjorn", new Vector3(6000f, 0f, 0f));
            Player player = PlayerAt(new Vector3(6000f, 0f, 20f));
            ItemDrop.ItemData pie = player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RM_BlueberryPie"), 1);
            player.EquipItem(pie);
            try
            {
                // The player stands 20 m away along z. After 2 s the bear should not count the
                // player as an enemy, should show Calm, should have walked past z = 5 and should
                // be facing +z.
                Host.Run(2f);
                Assert.False(BaseAI.IsEnemy(bear, player));
                Assert.Contains("Calm", Hover(bear));
                Assert.True(bear.transform.position.z > 5f, "walks up to the pie");
                Assert.True(Vector3.Dot(bear.GetLookDir(), Vector3.forward) > 0.9f, "faces the pie");

                // A single point of blunt damage with the player as attacker is enough to turn the
                // bear hostile and end the calm.
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(player);
                bear.Damage(hit);
                Assert.True(BaseAI.IsEnemy(bear, player));
                Assert.DoesNotContain("Calm", Hover(bear));
            }
            finally
            {
                // Removes the bear and takes the pie back out of the shared player's hand and
                // inventory, so later tests start without them.
                ZNetScene.instance.Destroy(bear.gameObject);
                player.UnequipItem(pie);
                player.GetInventory().RemoveItem(pie);
            }
        }

        [Fact]
        public void ADroppedPieIsEatenAndTamesTwiceAsFast()
        {
            World.Start();
            float minutes = RiftConfig.BearTamingMinutes.Value;
            RiftConfig.BearTamingMinutes.Value = 0.1f; // 6 s: two 3 s taming ticks unfed by pie, one with it
            PlayerAt(new Vector3(6100f, 0f, 200f));
            Character bear = Bear("Bjorn", new Vector3(6100f, 0f, 0f));
            // The short value is restored straight after the bear is created and before anything
            // else runs. The test therefore relies on the bear taking its taming time when it is
            // spawned.
            RiftConfig.BearTamingMinutes.Value = minutes;
            GameObject pie = Object.Instantiate(ZNetScene.instance.GetPrefab("RM_BlueberryPie"), new Vector3(6102f, 0f, 0f), Quaternion.identity);
            try
            {
                // The pie lies 2 m from the bear. After 1 s it must be gone, but no 3 s taming
                // tick has passed yet, so the bear is still wild.
                Host.Run(1f);
                Assert.True(pie == null, "the pie is eaten");
                Assert.False(bear.IsTamed());
                // By 3.3 s one tick has passed. Fed by the pie, that single tick covers the whole
                // 6 s, so the bear is tamed.
                Host.Run(2.3f);
                Assert.True(bear.IsTamed());
            }
            finally
            {
                ZNetScene.instance.Destroy(bear.gameObject);
            }
        }

        [Fact]
        public void ATamedBearWithoutARiftSaddleGoesWildAgain()
        {
            World.Start();
            float minutes = RiftConfig.BearWildMinutes.Value;
            RiftConfig.BearWildMinutes.Value = 0.05f; // 3 s
            Player player = PlayerAt(new Vector3(6200f, 0f, 35f));
            Character bear = Bear("Unbjorn", new Vector3(6200f, 0f, 0f));
            Character bound = Bear("Unbjorn", new Vector3(6205f, 0f, 0f));
            // One host frame runs between spawning the bears and taming them.
            Host.Frame();
            bear.GetComponent<Tameable>().Tame();
            bound.GetComponent<Tameable>().Tame();
            // Only the second bear gets the bound flag, so the two bears differ in nothing else.
            bound.m_nview.GetZDO().Set(CompanionKeys.Bound, true); // what binding with a Rift Saddle sets
            // Clears the output gathered so far, so the later search for "goes wild again!" only
            // sees messages from this run.
            Host.TakeOutput();
            try
            {
                Host.Run(1.5f);
                Assert.Contains("Goes wild without a Rift Saddle in", Hover(bear));
                Assert.DoesNotContain("Goes wild", Hover(bound));
                // Polls in 0.2 s steps for up to 5 s and stops as soon as the bear is wild. With
                // the 3 s wild time this allows a margin, and the bound bear must still be tame at
                // the end.
                for (float t = 0f; t < 5f && bear.IsTamed(); t += 0.2f)
                {
                    Host.Run(0.2f);
                }
                Assert.False(bear.IsTamed());
                Assert.Contains(Host.TakeOutput(), l => l.Contains("goes wild again!"));
                Assert.True(bound.IsTamed());
            }
            finally
            {
                // Restored in finally so a failed assertion can't leave the 3 s wild time set for
                // later tests.
                RiftConfig.BearWildMinutes.Value = minutes;
                ZNetScene.instance.Destroy(bear.gameObject);
                ZNetScene.instance.Destroy(bound.gameObject);
            }
        }
    }
}
