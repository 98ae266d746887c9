/*
 * A Spot gives each test a player of its own at (x, 0, x), made the local player until Dispose,
 * and it tracks what the test spawns so that Dispose can remove it and put back the local player
 * it found. The staff tests use it to check the staff's recipe, eitr costs that follow RiftConfig
 * live, the bolt that poisons the foe and gives the caster Regrowth, the cloud's pulses,
 * Regrowth's length and healing, and which creatures an area effect heals or poisons. Creatures
 * are spawned asleep so that nothing moves or fights during a check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RiftMagic.Config;
using RiftMagic.Effects;
using RiftMagic.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RiftMagic.Tests
{
    /// <summary>
    /// A spot of the shared world for one test: a player of its own (the local one while the test
    /// runs) and what the test spawns there, all gone afterwards.
    /// </summary>
    internal sealed class Spot : IDisposable
    {
        /// <summary>
        /// The local player in place before the Spot took over; Dispose puts it back.
        /// </summary>
        private readonly Player _local;
        /// <summary>
        /// Everything this Spot has spawned, including its own Player, for Dispose to remove.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        internal readonly Vector3 At;
        internal readonly Player Player;

        internal Spot(float x)
        {
            World.Start();
            _local = Player.m_localPlayer;
            // The spot is at (x, 0, x), on the diagonal, so each x gives a separate place.
            At = new Vector3(x, 0f, x);
            // Spawned at offset zero, the player stands at At and is tracked in _made like any
            // other object.
            Player = Spawn<Player>("Player", Vector3.zero);
            // Named, so that no companion left by another test takes it for its player.
            Player.SetPlayerID((long)x, "Spot" + x);
            // From here until Dispose, Player.m_localPlayer is this spot's player.
            Player.m_localPlayer = Player;
            Host.Frame();
        }

        internal T Spawn<T>(string prefab, Vector3 offset) where T : Component
        {
            // Every spawned object is recorded so Dispose can remove it.
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), At + offset, Quaternion.identity);
            _made.Add(go);
            return go.GetComponent<T>();
        }

        /// <summary>A creature that stays put (asleep), so it neither fights nor walks off.</summary>
        internal Character Sleeper(string prefab, Vector3 offset)
        {
            Character character = Spawn<Character>(prefab, offset);
            character.GetComponent<MonsterAI>().m_sleeping = true;
            return character;
        }

        internal ItemDrop.ItemData Equip(string item)
        {
            // The item goes to the Spot's own player, and equipping it must succeed.
            ItemDrop.ItemData data = Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
            Assert.True(Player.EquipItem(data));
            return data;
        }

        public void Dispose()
        {
            Player.m_localPlayer = _local;
            // Objects already destroyed compare equal to null and are skipped.
            foreach (GameObject go in _made.Where(g => g != null))
            {
                // Networked objects go through ZNetScene so that their ZDO is removed too;
                // anything else is destroyed directly.
                if (go.GetComponent<ZNetView>() != null)
                {
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    Object.Destroy(go);
                }
            }
            // One frame lets the destructions take effect before the next test.
            Host.Frame();
        }
    }

    /// <summary>The Staff of the Gnarled Root: its recipe and costs, the bolt's burst, the cloud, Regrowth.</summary>
    public class GnarledStaffTests
    {
        private static bool HasRegrowth(Character character)
        {
            return character.GetSEMan().HaveStatusEffect(EffectRegistry.RegrowthHash);
        }

        [Fact]
        public void StaffIsMadeAtTheMageTableAndItsCostsFollowTheConfig()
        {
            World.Start();
            // Single also requires exactly one recipe for the staff.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "RM_StaffGnarledRoot");
            Assert.Equal("piece_magetable", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            Assert.Equal(new[] { "GreydwarfEye", "YggdrasilWood", "TrophyTheElder", "Sap" }, recipe.m_resources.Select(r => r.m_resItem.name));

            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            float bolt = RiftConfig.GnarledBoltEitrCost.Value, cloud = RiftConfig.GnarledCloudEitrCost.Value;
            // The costs are changed and read back from the item's shared data, which shows that
            // config changes reach the item at once.
            RiftConfig.GnarledBoltEitrCost.Value = bolt + 3f;
            RiftConfig.GnarledCloudEitrCost.Value = cloud + 4f;
            Assert.Equal(bolt + 3f, shared.m_attack.m_attackEitr);
            Assert.Equal(cloud + 4f, shared.m_secondaryAttack.m_attackEitr);
            RiftConfig.GnarledBoltEitrCost.Value = bolt;
            RiftConfig.GnarledCloudEitrCost.Value = cloud;
        }

        [Fact]
        public void BoltBurstPoisonsTheFoeAndRegrowsTheCaster()
        {
            using Spot spot = new Spot(1100f);
            // The troll sleeps 2.5 m in front of the player, where the bolt will hit it.
            Character troll = spot.Sleeper("TrollFrost", new Vector3(0f, 0f, 2.5f));
            spot.Equip("RM_StaffGnarledRoot");
            float health = troll.GetHealth();
            spot.Player.m_eitr = 100f;
            // The second argument of StartAttack chooses the secondary attack, so false here is
            // the bolt.
            Assert.True(spot.Player.StartAttack(null, false));
            // The eitr is paid when the attack starts, before anything hits.
            Assert.Equal(100f - RiftConfig.GnarledBoltEitrCost.Value, spot.Player.m_eitr, 3);

            Host.Run(0.3f);
            // The troll loses exactly the configured poison, to three decimal places.
            Assert.Equal(health - RiftConfig.GnarledBoltPoison.Value, troll.GetHealth(), 3);
            Assert.True(HasRegrowth(spot.Player));
            // Regrowth goes only to the caster, never to the foe.
            Assert.False(HasRegrowth(troll));
        }

        [Fact]
        public void CloudPulsesPoisonAndRegrowthForItsDurationThenIsGone()
        {
            using Spot spot = new Spot(1200f);
            Character troll = spot.Sleeper("TrollFrost", new Vector3(0f, 0f, 2f));
            spot.Equip("RM_StaffGnarledRoot");
            float health = troll.GetHealth();
            spot.Player.m_eitr = 100f;
            // true selects the secondary attack, which makes the cloud.
            Assert.True(spot.Player.StartAttack(null, true));
            Host.Run(0.2f);
            Assert.Contains(ZNetScene.instance.m_instances.Values, v => v != null && v.GetPrefabName() == "RM_gnarled_cloud");
            Assert.True(HasRegrowth(spot.Player));

            Host.Run(RiftConfig.GnarledCloudDuration.Value);
            // The expected number of pulses rounds up: a duration of 10 s with a 3 s interval
            // gives 4.
            int pulses = Mathf.CeilToInt(RiftConfig.GnarledCloudDuration.Value / RiftConfig.GnarledCloudInterval.Value);
            Assert.Equal(health - pulses * RiftConfig.GnarledCloudPoison.Value, troll.GetHealth(), 3);
            // After its duration the cloud is gone from the scene.
            Assert.DoesNotContain(ZNetScene.instance.m_instances.Values, v => v != null && v.GetPrefabName() == "RM_gnarled_cloud");
        }

        [Fact]
        public void RegrowthHealsOverItsTimeThenEnds()
        {
            using Spot spot = new Spot(1300f);
            Player player = spot.Player;
            player.SetHealth(5f);
            // A heal of 16 sets both the amount restored and the effect's length.
            EffectRegistry.ApplyRegrowth(player, 16f);
            SE_Regrowth regrowth = (SE_Regrowth)player.GetSEMan().GetStatusEffect(EffectRegistry.RegrowthHash);
            // The length is RegrowthBaseTTL plus the square root of 16 × RegrowthTTLPerHeal, so a
            // per-heal value of 4 adds √64 = 8 s.
            Assert.Equal(RiftConfig.RegrowthBaseTTL.Value + Mathf.Sqrt(16f * RiftConfig.RegrowthTTLPerHeal.Value), regrowth.m_ttl, 3);
            Assert.Equal("Regrowth", Localization.instance.Localize(regrowth.m_name));
            Assert.Equal("Root-sap is closing your wounds. Heals over time.", Localization.instance.Localize(regrowth.m_tooltip));
            // Regrowth uses the Rested effect's icon.
            Assert.Same(ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()).m_icon, regrowth.m_icon);

            Host.Run(1.5f);
            // After 1.5 s only part of the 16 has been restored.
            Assert.InRange(player.GetHealth(), 6f, 15f);
            Host.Run(regrowth.m_ttl);
            // By the end the full 16 is restored: 5 + 16 = 21.
            Assert.True(player.GetHealth() >= 21f);
            Assert.False(HasRegrowth(player));
        }

        [Fact]
        public void AreaRegrowsPlayersAndTamesAndPoisonsEveryoneElse()
        {
            using Spot spot = new Spot(1400f);
            Character tame = spot.Sleeper("Wolf", new Vector3(1f, 0f, 0f));
            // Tamed but asleep, this wolf is a friend that stays in place.
            tame.SetTamed(true);
            Character wild = spot.Sleeper("Wolf", new Vector3(-1f, 0f, 0f));
            Character far = spot.Sleeper("Wolf", new Vector3(10f, 0f, 0f));

            // Centered on the spot with radius 3 and the Spot's player as the caster.
            EffectRegistry.ApplyToArea(spot.At, 3f, 7f, 9f, spot.Player);
            Assert.True(HasRegrowth(spot.Player));
            Assert.True(HasRegrowth(tame));
            // The tame is at full health, so no poison reached it.
            Assert.Equal(tame.GetMaxHealth(), tame.GetHealth());
            Assert.False(HasRegrowth(wild));
            // The wild wolf 1 m away loses exactly the 7 passed in.
            Assert.Equal(wild.GetMaxHealth() - 7f, wild.GetHealth(), 3);
            Assert.False(HasRegrowth(far));
            // The wolf 10 m away is outside the radius of 3 and is untouched.
            Assert.Equal(far.GetMaxHealth(), far.GetHealth());
        }
    }
}
