using RiftMagic.Config;
using RiftMagic.Spells;
using UnityEngine;

namespace RiftMagic.Companion
{
    internal static class CompanionFollow
    {
        private const string RecallRequestRpc = "RM_PetRecallRequest";
        private const string RecallResultRpc = "RM_PetRecallResult";
        /// <summary>How often the follower's distance from its player is checked, seconds.</summary>
        private const float CheckInterval = 2f;
        /// <summary>How long to wait after a recall that cannot happen, so a pet cut off by terrain is not asked for every few seconds.</summary>
        private const float RetryInterval = 6f;
        /// <summary>How long before other pets are told to go home again, seconds.</summary>
        private const float HomeCooldown = 8f;
        /// <summary>How far behind its player a land pet is set down, metres.</summary>
        private const float LandBehind = 3f;

        private static ZDOID _follower = ZDOID.None;
        private static long _followerSince;
        private static bool _followerSerpent;
        private static float _checkTimer;
        /// <summary>
        /// Starting at -100 lets the first request go out right away while Time.time is still near
        /// 0.
        /// </summary>
        private static float _lastRequest = -100f;
        private static float _lastHomeRequest = -100f;

        private enum Result
        {
            NotFollowing = 0,
            Recalled = 1,
        }

        internal static void Register()
        {
            if (ZRoutedRpc.instance is null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZDOID, string, UnityEngine.Vector3>(RecallRequestRpc, RPC_RecallRequest);
                ZRoutedRpc.instance.Register<ZDOID, int, string>(RecallResultRpc, RPC_RecallResult);
            }
            catch (System.ArgumentException)
            {
                // Re-registered after a restart; the old delegates are still in place.
            }
            // A fresh registration forgets any follower from before.
            _follower = ZDOID.None;
            _followerSince = 0L;
        }

        /// <summary>
        /// Keeps track of which of the local player's pets follows them; the one bound last wins.
        /// </summary>
        internal static void Check(RiftCompanion pet, ZDO zdo)
        {
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            // s_follow holds the name of the player followed. A pet following anyone else stops
            // being this client's follower.
            if (zdo.GetString(ZDOVars.s_follow) != local.GetPlayerName())
            {
                if (zdo.m_uid == _follower)
                {
                    _follower = ZDOID.None;
                }
                return;
            }
            long bound = zdo.GetLong(CompanionKeys.FollowSince);
            // The later bind wins. On an equal FollowSince, the current follower stays unless this
            // is that same pet.
            if (_follower.IsNone() || zdo.m_uid == _follower || bound > _followerSince)
            {
                _follower = zdo.m_uid;
                _followerSince = bound;
                // Cached here, so Tick knows how to pick a landing spot even when the pet's record
                // is not loaded.
                _followerSerpent = SerpentWater.IsSerpent(zdo);
                return;
            }
            // Another pet of this player follows too, bound before the current follower.
            // With a single follower allowed, the others are sent home.
            if (RiftConfig.PetSingleFollower.Value
                && UnityEngine.Time.time - _lastHomeRequest >= HomeCooldown)
            {
                _lastHomeRequest = UnityEngine.Time.time;
                CompanionStable.RequestOthersHome(local, _follower);
            }
        }

        /// <summary>
        /// Once in a while, on the player's own side: when the follower is farther off than
        /// the recall distance, the server is asked to bring it to the player.
        /// </summary>
        internal static void Tick(float dt)
        {
            // Reset to zero rather than reduced by the interval, so leftover time is dropped.
            _checkTimer += dt;
            if (_checkTimer < CheckInterval)
            {
                return;
            }
            _checkTimer = 0f;
            Player local = Player.m_localPlayer;
            float distance = RiftConfig.PetRecallDistance.Value;
            // A recall distance of zero or less turns recalls off.
            if (local == null || distance <= 0f || _follower.IsNone() || ZDOMan.instance == null)
            {
                return;
            }
            if (local.IsDead() || local.IsTeleporting() || local.InInterior())
            {
                return;
            }
            ZDO followerZdo = ZDOMan.instance.GetZDO(_follower);
            // When the follower's record is not loaded here, its distance cannot be checked. The
            // request is then sent anyway, and the server decides.
            if (followerZdo is not null)
            {
                if (!followerZdo.GetBool(CompanionKeys.Bound)
                    || followerZdo.GetString(ZDOVars.s_follow) != local.GetPlayerName())
                {
                    _follower = ZDOID.None;
                    return;
                }
                if (Vector3.Distance(followerZdo.GetPosition(), local.transform.position) <= distance)
                {
                    return;
                }
            }
            // The wait runs from the last request actually sent; skipped attempts do not restart
            // it.
            if (UnityEngine.Time.time - _lastRequest < RetryInterval)
            {
                return;
            }
            // Where the pet lands depends on how it travels: water followers come to the
            // surface near the player, land followers to dry ground. Without a spot the pet
            // can reach, no request is sent.
            Vector3 landing;
            if (_followerSerpent ? !SerpentWater.NearPlayer(local, out landing) : !LandingPoint(local, out landing))
            {
                return;
            }
            _lastRequest = UnityEngine.Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(RecallRequestRpc, _follower,
                local.GetPlayerName(), landing);
        }

        /// <summary>
        /// A land pet's recall destination: the ground just behind its player, else the
        /// player's own spot. None on a ship, while swimming, or below sea level.
        /// </summary>
        internal static bool LandingPoint(Player player, out Vector3 point)
        {
            point = player.transform.position;
            if (player.IsAttachedToShip() || player.GetStandingOnShip() != null || player.IsSwimming())
            {
                return false;
            }
            // 30 is used as sea level when there is no zone system.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 behind = player.transform.position - player.transform.forward * LandBehind;
            behind = RiftGround.Settle(behind + Vector3.up * 1.5f, 8f);
            // Ground down to 0.2 below sea level still counts as dry, so a beach at the waterline
            // is accepted.
            if (behind.y > sea - 0.2f)
            {
                point = behind;
                return true;
            }
            // Behind the player is under water, so the player's own spot is tried, settled within
            // 4 instead of 8.
            point = RiftGround.Settle(player.transform.position, 4f);
            return point.y > sea - 0.2f;
        }

        /// <summary>
        /// On the server: validate the request against the pet's own record and the name of
        /// the peer that sent it before anything is moved, since any client could name any id.
        /// </summary>
        private static void RPC_RecallRequest(long sender, ZDOID id, string playerName, Vector3 target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The caller's real name must match both the name in the request and the pet's follow
            // record, so a client can only recall a pet that follows itself.
            if (zdo is null || !zdo.GetBool(CompanionKeys.Bound)
                || zdo.GetString(ZDOVars.s_follow) != playerName
                || SenderName(sender) != playerName)
            {
                // A refusal is sent back, so the client drops its follower record.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RecallResultRpc, id,
                    (int)Result.NotFollowing, "");
                return;
            }
            string name = zdo.GetString(ZDOVars.s_tamedName);
            // When the pet is simulated, its owner is told to move it. Otherwise the server moves
            // the record itself.
            if (CompanionStable.IsSimulated(zdo))
            {
                // Its owner simulates the pet; the move is theirs to make.
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), id,
                    RiftCompanion.RecallRpc, target);
            }
            else
            {
                Jotunn.Logger.LogInfo($"Rift companion '{name}' pulled from {zdo.GetPosition()} to {playerName} at {target}.");
                CompanionStable.MoveUnloaded(zdo, target, sender, false, playerName);
            }
            // Recalled is reported in both branches, before the owner has made the move.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RecallResultRpc, id,
                (int)Result.Recalled, name);
        }

        /// <summary>The player name of the peer behind a routed call; the host's own player when it sent it.</summary>
        private static string SenderName(long sender)
        {
            // Calls the host makes itself carry its own uid, which has no peer entry.
            if (sender == ZNet.GetUID())
            {
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // An unknown peer yields null.
            return peer?.m_playerName;
        }

        /// <summary>On the recalling client. A pet that is no longer bound just loses its following record.</summary>
        private static void RPC_RecallResult(long sender, ZDOID id, int result, string name)
        {
            if (result == (int)Result.NotFollowing)
            {
                // Only clears the record when it is still the same pet, so a late reply about an
                // earlier follower leaves a newer one in place.
                if (id == _follower)
                {
                    _follower = ZDOID.None;
                }
                return;
            }
            Player local = Player.m_localPlayer;
            if (local != null && !string.IsNullOrEmpty(name))
            {
                // The pet's name followed by a localization token for the recall message.
                local.Message(MessageHud.MessageType.Center, name + " $riftmagic_pet_recalled");
            }
        }
    }
}
