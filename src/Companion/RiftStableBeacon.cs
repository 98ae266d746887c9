using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RiftMagic.Items;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace RiftMagic.Companion
{
    internal static class RiftStableBeacon
    {
        internal const string Prefab = "RM_RiftStableBeacon";

        private const string NameToken = "$riftmagic_piece_beacon";
        private const string DescToken = "$riftmagic_piece_beacon_desc";

        private const string QueryRpc = "RM_BeaconQuery";
        private const string AnswerRpc = "RM_BeaconAnswer";

        private static readonly string[] CloneSources =
        {
            "dverger_demister", "dverger_demister_ruins", "dverger_demister_large", "piece_demister",
        };

        /// <summary>The arcane purple the stable is worn in — the Rift Magic crystals' colour.</summary>
        private static readonly Color Purple = new Color(0.62f, 0.20f, 1.00f);

        /// <summary>How often each client asks where the stable is. Cheap: it is one message.</summary>
        private const float QueryInterval = 30f;

        /// <summary>How near the player must be for the loaded pieces to say whether the stable still stands.</summary>
        private const float CheckRange = 64f;

        private static bool _registered;

        /// <summary>The last word from the server. The client never reads the world itself — vanilla
        /// sends it only the area around the player — so this cached answer is how its yard map and
        /// its one-per-player check stay true however far it travels.</summary>
        private static bool _have;
        private static Vector3 _at;
        private static float _nextQuery;

        /// <summary>
        /// When this returns false, at holds whatever position was last stored and should not be
        /// used.
        /// </summary>
        internal static bool TryGetHome(out Vector3 at)
        {
            at = _at;
            return _have;
        }

        /// <summary>Clones the demister, recolours it, and adds it to the Hammer → Misc page.</summary>
        internal static void Register()
        {
            // The flag is set before the source lookup, so a failed lookup is not retried on a
            // later call.
            if (_registered) return;
            _registered = true;

            // The first name in CloneSources that resolves to a prefab is used, in the listed
            // order.
            string source = CloneSources.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
            if (source == null)
            {
                Logger.LogError("No Dvergr demister to make the Rift Stable Beacon from.");
                return;
            }

            GameObject beacon = PrefabManager.Instance.CreateClonedPrefab(Prefab, source);
            // Read the clone rather than trusting the name: an icon parented to a particle or trail
            // effect renders off-anchor, offset diagonally, as though the item were being held.
            Logger.LogInfo("Rift Stable Beacon cloned from '" + source + "': " +
                string.Join(", ", beacon.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()) + ".");
            Recolour(beacon);

            Piece piece = beacon.GetComponent<Piece>() ?? beacon.AddComponent<Piece>();
            piece.m_name = NameToken;
            piece.m_description = DescToken;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            // These values apply only when the source had no WearNTear. Otherwise the source's own
            // settings stay.
            if (beacon.GetComponent<WearNTear>() == null)
            {
                WearNTear wnt = beacon.AddComponent<WearNTear>();
                wnt.m_health = 400f;
                wnt.m_noRoofWear = true;
                wnt.m_noSupportWear = true;
                wnt.m_supports = false;
                wnt.m_materialType = WearNTear.MaterialType.Stone;
            }

            // Rendered from the freshly recoloured clone, once the frame is out of the way — the
            // same rule as every other rendered icon in this mod.
            IconMaker.RenderIcon(beacon, sprite => piece.m_icon = sprite, true);

            PieceManager.Instance.AddPiece(new CustomPiece(beacon, false, new PieceConfig
            {
                Name = NameToken,
                Description = DescToken,
                PieceTable = "Hammer",
                Category = "Misc",
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "GreydwarfEye", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 2, Recover = true },
                },
            }));
        }

        /// <summary>
        /// The clone comes out an amber demister: its lights, its brazier's coal and emission, and
        /// the flames flared above it. All of it is recoloured; only the firewood pile keeps its own.
        /// </summary>
        private static void Recolour(GameObject beacon)
        {
            foreach (Light light in beacon.GetComponentsInChildren<Light>(true))
                light.color = Purple;

            foreach (ParticleSystem particle in beacon.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // Each particle starts at a random colour between Purple and Purple 40% of the way
                // to white. For example, (0.62, 0.20, 1.00) pairs with (0.772, 0.52, 1.00).
                main.startColor = new ParticleSystem.MinMaxGradient(Purple, Color.Lerp(Purple, Color.white, 0.4f));
            }

            foreach (Renderer renderer in beacon.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue; // drawn by the block above

                Material[] shared = renderer.sharedMaterials;
                // Each renderer gets its own copies of its materials, so the recolour never
                // reaches the shared materials the source demister and its other clones still draw
                // with. Empty slots stay null.
                Material[] own = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] == null) continue;
                    own[i] = new Material(shared[i]);
                    // Only slots that already glow are tinted. A slot whose emission is at most
                    // 0.05 keeps its colour, which is how the firewood pile escapes.
                    if (own[i].HasProperty("_EmissionColor") && own[i].GetColor("_EmissionColor").maxColorComponent > 0.05f)
                        own[i].SetColor("_EmissionColor", Purple * 1.5f);
                }
                renderer.sharedMaterials = own;
            }
        }

        // ----- one per player ---------------------------------------------------------------

        /// <summary>True while the answer still describes a stable this player owns.</summary>
        private static bool StillStanding(Player player)
        {
            if (Vector3.Distance(player.transform.position, _at) > CheckRange) return true; // too far to check; trust the answer

            long id = player.GetPlayerID();
            // A match needs the same creator and a spot within 1 m of the cached one. Any other
            // beacon of this player's nearby does not count.
            bool standing = Piece.s_allPieces.Any(p => p != null && Utils.GetPrefabName(p.gameObject) == Prefab
                && p.GetCreator() == id && Vector3.Distance(p.transform.position, _at) < 1f);
            // Clearing the cache lets this placement go ahead now rather than waiting for the next
            // answer.
            if (!standing) _have = false;
            return standing;
        }

        /// <summary>One to a player: a second is refused while the first still stands.</summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class OnePerPlayer
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Returning true lets the vanilla placement run. Returning false skips it, and
                // __result false reports the attempt as refused.
                if (piece == null || Utils.GetPrefabName(piece.gameObject) != Prefab || !_have) return true;
                if (!StillStanding(__instance)) return true;

                __instance.Message(MessageHud.MessageType.Center,
                    "$riftmagic_beacon_already (" + Mathf.RoundToInt(Vector3.Distance(__instance.transform.position, _at)) + " m)");
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class Placed
        {
            private static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                // The cache describes only the local player, so pieces placed by other players are
                // ignored.
                if (__instance != Player.m_localPlayer || piece == null || Utils.GetPrefabName(piece.gameObject) != Prefab) return;
                // Optimistic: the next query confirms it, and a stray client and the server agree either way.
                _have = true;
                _at = pos;
                __instance.Message(MessageHud.MessageType.Center, "$riftmagic_beacon_placed");
            }
        }

        /// <summary>Taking it down asks the server again shortly, rather than a minute later, so a
        /// player may set a new one soon after.</summary>
        [HarmonyPatch(typeof(WearNTear), "Remove")]
        private static class Removed
        {
            private static void Postfix(WearNTear __instance)
            {
                if (__instance != null && Utils.GetPrefabName(__instance.gameObject) == Prefab)
                    _nextQuery = Time.time + 2f;
            }
        }

        // ----- asking the server who our stable belongs to ----------------------------------

        internal static void RegisterRpcs()
        {
            // These are reset on every registration so that one world's answer never carries into
            // the next. A _nextQuery of zero makes the first Tick ask at once.
            _have = false;
            _nextQuery = 0f;
            ZRoutedRpc.instance.Register<long>(QueryRpc, RPC_Query);
            ZRoutedRpc.instance.Register<bool, Vector3>(AnswerRpc, RPC_Answer);
        }

        /// <summary>Client: ask again every so often. A player joining mid-game is told at once.</summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null || Time.time < _nextQuery) return;
            // The next time is set before sending, so there is at most one query per interval
            // whatever happens to it.
            _nextQuery = Time.time + QueryInterval;
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc, player.GetPlayerID());
        }

        /// <summary>Server: read off the newest of the asker's beacons, wherever it stands, and answer.</summary>
        private static void RPC_Query(long sender, long playerId)
        {
            // Only the server answers. Any other peer that receives the query does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            bool have = Find(playerId, out Vector3 at);
            // The answer goes back only to the asker. When nothing is found, at is Vector3.zero
            // and have is false.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, have, at);
        }

        private static void RPC_Answer(long sender, bool have, Vector3 at)
        {
            _have = have;
            _at = at;
        }

        private static bool Find(long playerId, out Vector3 at)
        {
            at = Vector3.zero;
            var beacons = new List<ZDO>();
            int sector = 0;
            // The iterative search moves sector along on each call and returns true only once
            // every sector has been read, so this empty loop gathers every beacon in one go.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, beacons, ref sector)) { }

            // Several can exist after one is removed on the server, when the removal never fully
            // lands. The newest answers for the most recent placement, which is the beacon in the world.
            var own = beacons.Where(z => z.GetLong(ZDOVars.s_creator, 0) == playerId)
                          .OrderByDescending(z => z.m_uid.ID)
                          .FirstOrDefault();
            if (own == null) return false;
            at = own.GetPosition();
            return true;
        }
    }
}
