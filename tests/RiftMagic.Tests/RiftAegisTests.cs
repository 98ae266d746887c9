/*
 * Checks the Rift Aegis from the wearer's side: worn, it adds the configured armour through the
 * player's status effects, and a killing blow leaves the player alive at full health while a ready
 * time is written into the player's custom data. A second killing blow before that ready time
 * kills. Each test equips the item at its own Spot, which the using declaration disposes of at the
 * end.
 */
using System;
using System.Globalization;
using RiftMagic.Config;
using RiftMagic.Example;
using RiftMagic.Items;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The Rift Aegis: armour while worn, and the killing blow it turns aside once per cooldown.</summary>
    public class RiftAegisTests
    {
        /// <summary>
        /// Sends one blunt hit through Player.Damage, then steps a frame so that whatever reacts to
        /// the hit has run before the caller checks health or death.
        /// </summary>
        private static void Blow(Player player, float blunt)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            player.Damage(hit);
            Host.Frame();
        }

        [Fact]
        public void WornItArmoursAndTurnsAsideAKillingBlow()
        {
            using Spot spot = new Spot(1700f);
            ItemDrop.ItemData aegis = spot.Equip("RM_RiftAegis");
            Assert.Equal("Rift Aegis", Localization.instance.Localize(aegis.m_shared.m_name));
            Player player = spot.Player;
            float armor = 0f;
            // ModifyArmorMods adds the effects' armour into the ref value, so starting from zero
            // the sum matches the aegis value only while no other effect adds armour.
            player.GetSEMan().ModifyArmorMods(ref armor);
            Assert.Equal(RiftConfig.AegisArmor.Value, armor);

            // The second test shows that this blow kills once the aegis is spent; here it must
            // leave health at its maximum.
            Blow(player, 10000f);
            Assert.False(player.IsDead());
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            // The ready time is stored as UTC DateTime ticks in invariant-culture text. It must
            // lie between 30 seconds short of a full cooldown from now and a full cooldown from
            // now.
            long ready = long.Parse(player.m_customData["RM_aegis_ready"], CultureInfo.InvariantCulture);
            Assert.InRange(new DateTime(ready, DateTimeKind.Utc) - DateTime.UtcNow, RiftAegis.Cooldown - TimeSpan.FromSeconds(30), RiftAegis.Cooldown);
        }

        [Fact]
        public void ASecondKillingBlowInsideTheCooldownKills()
        {
            using Spot spot = new Spot(1800f);
            spot.Equip("RM_RiftAegis");
            Blow(spot.Player, 10000f);
            Assert.False(spot.Player.IsDead());
            Blow(spot.Player, 10000f);
            Assert.True(spot.Player.IsDead());
        }
    }
}
