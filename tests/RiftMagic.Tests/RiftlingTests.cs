/*
 * Checks the Riftling creature and the Rift Core against the values in RiftConfig: what is
 * registered at start-up, how the creature behaves when woken near the player, what falls when it
 * is killed, and how the core is crafted and used. The registration and recipe tests start the
 * world. The fight and kill tests each work inside a Spot, which gives them a player and a place
 * to put a sleeping Riftling. They then step frames through Host and measure positions and
 * timings.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RiftMagic.Tests
{
    /// <summary>The Riftling (registration, fight, drops) and the Rift Core.</summary>
    public class RiftlingTests
    {
        /// <summary>
        /// Distance on the ground plane, with height ignored: (3, 10, 4) against (0, 0, 0) gives 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;
        }

        [Fact]
        public void RiftlingIsRegisteredWithItsSpawnHealthBoltDropsAndRpcs()
        {
            World.Start();
            // Single fails on zero or on duplicate creatures with this prefab name, so a double
            // registration is caught here too.
            CustomCreature creature = CreatureManager.Instance.Creatures.Single(c => c.Prefab.name == "RM_Riftling");
            SpawnConfig spawn = Assert.Single(creature.Spawns);
            Assert.Equal(Heightmap.Biome.AshLands, spawn.Biome);
            Assert.Equal(RiftConfig.RiftlingSpawnChance.Value, spawn.SpawnChance);
            Assert.Equal(RiftConfig.RiftlingSpawnInterval.Value, spawn.SpawnInterval);
            Assert.Equal(RiftConfig.RiftlingMaxSpawned.Value, spawn.MaxSpawned);

            GameObject prefab = ZNetScene.instance.GetPrefab("RM_Riftling");
            Humanoid riftling = prefab.GetComponent<Humanoid>();
            Assert.Equal(RiftConfig.RiftlingHealth.Value, riftling.m_health);
            // The one default item is the bolt weapon, and its shared data carries both damage
            // types and the AI attack interval.
            ItemDrop.ItemData.SharedData bolt = riftling.m_defaultItems.Single().GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(RiftConfig.RiftlingBoltBlunt.Value, bolt.m_damages.m_blunt);
            Assert.Equal(RiftConfig.RiftlingBoltLightning.Value, bolt.m_damages.m_lightning);
            Assert.Equal(RiftConfig.RiftlingBoltInterval.Value, bolt.m_aiAttackInterval);
            // Assert.Equal on sequences compares in order, so reordering the CharacterDrop entries
            // breaks this.
            Assert.Equal(new[] { "RM_RiftCore", "SurtlingCore", "Eitr", "RM_TrophyRiftling" },
                prefab.GetComponent<CharacterDrop>().m_drops.Select(d => d.m_prefab.name));
            foreach (string rpc in new[] { "RM_RiftlingPoof", "RM_RiftlingBlinkPlayer" })
            {
                // Routed RPCs are keyed by the stable hash of their name, so the lookup hashes the
                // same way.
                Assert.True(ZRoutedRpc.instance.m_functions.ContainsKey(rpc.GetStableHashCode()), rpc);
            }
        }

        [Fact]
        public void InAFightItBlinksAndThrowsBoltsAndItsBoltBlinksThePlayer()
        {
            using Spot spot = new Spot(1500f);
            Player player = spot.Player;
            Humanoid riftling = (Humanoid)spot.Sleeper("RM_Riftling", new Vector3(0f, 0f, 6f));
            Host.Frame();

            // Its bolt, straight at the player.
            Vector3 before = player.transform.position;
            GameObject boltPrefab = riftling.GetCurrentWeapon().m_shared.m_attack.m_attackProjectile;
            // The bolt is spawned 1.5 m in front of the player's centre and flies back at 15 m/s,
            // so it reaches him in about 0.1 s, well inside the 0.3 s run.
            Projectile bolt = Object.Instantiate(boltPrefab, player.GetCenterPoint() + Vector3.forward * 1.5f, Quaternion.identity).GetComponent<Projectile>();
            bolt.Setup(riftling, Vector3.forward * -15f, 0f, new HitData(), null, null);
            Host.Run(0.3f);
            Assert.InRange(Flat(before, player.transform.position), RiftConfig.RiftlingBlinkPlayerMin.Value, RiftConfig.RiftlingBlinkPlayerMax.Value);

            // The fight: the player outlasts it.
            player.m_baseHP = 1e6f;
            player.SetMaxHealth(1e6f);
            player.SetHealth(1e6f);
            riftling.GetComponent<MonsterAI>().m_sleeping = false;
            List<float> blinks = new List<float>(), bolts = new List<float>();
            Vector3 last = riftling.transform.position;
            Attack previous = null;
            for (float t = 0f; t < 20f; t += Host.FrameSeconds)
            {
                Host.Frame();
                // A blink: farther in one frame than it runs (it may land close to where it stood).
                if (Flat(last, riftling.transform.position) > 0.5f)
                {
                    blinks.Add(Time.time);
                    // After each blink it stands 5 to 9 m from the player, with 0.01 m of slack.
                    Assert.InRange(Flat(player.transform.position, riftling.transform.position), 4.99f, 9.01f);
                }
                last = riftling.transform.position;
                // A new Attack object on the creature marks a new bolt thrown.
                if (riftling.m_previousAttack != previous)
                {
                    bolts.Add(Time.time);
                    previous = riftling.m_previousAttack;
                }
            }

            float blink = RiftConfig.RiftlingBlinkInterval.Value, every = RiftConfig.RiftlingBoltInterval.Value;
            Assert.True(blinks.Count >= 2, "blinks: " + blinks.Count);
            // Each gap between blinks must be within 30% of the interval, plus 0.1 s for frame
            // steps. With an interval of 5 s that is 3.4 to 6.6 s.
            Assert.All(blinks.Zip(blinks.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, blink * 0.7f - 0.1f, blink * 1.3f + 0.1f));
            // A bolt every interval; a longer gap only while it closes in on a player blinked out of reach.
            List<float> gaps = bolts.Zip(bolts.Skip(1), (a, b) => b - a).ToList();
            Assert.True(bolts.Count >= 5, "bolts: " + bolts.Count);
            // No bolt may come early. At least one gap must be close to the interval, which proves
            // it throws on schedule when nothing delays it.
            Assert.All(gaps, gap => Assert.True(gap >= every - 0.05f, "gap " + gap));
            Assert.Contains(gaps, gap => gap <= every + 0.2f);
        }

        [Fact]
        public void KilledItDropsWhatItsCharacterDropHolds()
        {
            using Spot spot = new Spot(1600f);
            // It stands 20 m away, so its drops land around spot.At + (0, 1, 20) and are not mixed
            // with the player's surroundings.
            Character riftling = spot.Sleeper("RM_Riftling", new Vector3(0f, 0f, 20f));
            Host.Frame();
            HitData hit = new HitData();
            hit.m_damage.m_damage = 1e6f;
            riftling.Damage(hit);
            Host.Frame();
            // The comparison with null uses Unity's check, which is true for a destroyed object.
            Assert.True(riftling == null || riftling.IsDead());

            // Distinct is needed because one dropped item can have several colliders inside the
            // sphere.
            List<ItemDrop> drops = Physics.OverlapSphere(spot.At + new Vector3(0f, 1f, 20f), 3f)
                .Select(c => c.GetComponentInParent<ItemDrop>()).Where(d => d != null).Distinct().ToList();
            Assert.Single(drops, d => d.name.StartsWith("RM_RiftCore"));
            Assert.InRange(drops.Count(d => d.name.StartsWith("SurtlingCore")), 2, 3);
            foreach (ItemDrop drop in drops)
            {
                // The drops are destroyed through ZNetScene so they do not linger into later
                // tests.
                ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        [Fact]
        public void RiftCoreIsForgedFromTenSurtlingCoresAndOtherRecipesFindIt()
        {
            World.Start();
            // The null check skips recipes with no result item before the name is read.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "RM_RiftCore");
            Assert.Equal("blackforge", recipe.m_craftingStation.name);
            Piece.Requirement cores = Assert.Single(recipe.m_resources);
            Assert.Equal("SurtlingCore", cores.m_resItem.name);
            Assert.Equal(10, cores.m_amount);
            Assert.Equal("Rift Core", Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name));

            ItemDrop core = ObjectDB.instance.GetItemPrefab("RM_RiftCore").GetComponent<ItemDrop>();
            Recipe staff = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "RM_StaffRiftwalker");
            // The staff's recipe must hold the very same ItemDrop as the registered core, not just
            // one with the same name.
            Assert.Contains(staff.m_resources, r => r.m_resItem == core);
        }
    }
}
