using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RiftMagic.Config;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The rift stable — the server's directory of every creature carrying CompanionKeys.Bound
    /// under a given player's name: which ones are theirs, where they are, and how to reach each
    /// one. Two queries run through it, and one action: summoning the one that's asked for.
    ///
    /// Routed by name rather than ZDOID so a player can dismiss or summon while their companion
    /// is unloaded — the answer is the server's directory, not the caller's radar. Summon asks by
    /// id too, and then only moves the one that's meant.
    ///
    /// Also where a tamed creature of the same kind is sent home: keeping more than one is
    /// configured out (PetSingleFollower), so who is being kept — and where it's kept — is
    /// decided on the server, which owns every companion's owner and follow.
    /// </summary>
    internal static class CompanionStable
    {
        private const string BindCheckRpc = "RM_StableBindCheck";
        private const string BindAnswerRpc = "RM_StableBindAnswer";
        private const string OthersHomeRpc = "RM_StableOthersHome";
        private const string OthersHomeAnswerRpc = "RM_StableOthersHomeAnswer";
        private const string SummonRpc = "RM_StableSummon";
        private const string SummonAnswerRpc = "RM_StableSummonAnswer";
        private const string ListRpc = "RM_StableList";
        private const string ListAnswerRpc = "RM_StableListAnswer";
        private const string WhereRpc = "RM_StableWhere";
        private const string WhereAnswerRpc = "RM_StableWhereAnswer";

        /// <summary>Returned home to a player within this of wherever the others went.</summary>
        private const float AtHome = 8f;

        /// <summary>A summon that checks health refuses a companion below this fraction.</summary>
        private const float HealthyFraction = 0.5f;

        internal static void Register()
        {
            // With no routed RPC yet, nothing is registered, and this has to be called again
            // later.
            if (ZRoutedRpc.instance == null) return;

            try
            {
                // Each type list must match the argument order its InvokeRoutedRPC sends.
                ZRoutedRpc.instance.Register<ZDOID, string, string>(BindCheckRpc, RPC_BindCheck);
                ZRoutedRpc.instance.Register<ZDOID, bool, string>(BindAnswerRpc, RPC_BindAnswer);
                ZRoutedRpc.instance.Register<ZDOID, string, Vector3>(OthersHomeRpc, RPC_OthersHome);
                ZRoutedRpc.instance.Register<string>(OthersHomeAnswerRpc, RPC_OthersHomeAnswer);
                ZRoutedRpc.instance.Register<string, ZDOID, string, Vector3, Vector3, bool>(SummonRpc, RPC_Summon);
                ZRoutedRpc.instance.Register<int, string, string, float>(SummonAnswerRpc, RPC_SummonAnswer);
                ZRoutedRpc.instance.Register<string>(ListRpc, RPC_List);
                ZRoutedRpc.instance.Register<string>(ListAnswerRpc, RPC_ListAnswer);
                ZRoutedRpc.instance.Register<string>(WhereRpc, RPC_Where);
                ZRoutedRpc.instance.Register<string>(WhereAnswerRpc, RPC_WhereAnswer);
            }
            catch (ArgumentException)
            {
                // Already registered.
            }
        }

        /// <summary>
        /// ZDOMan is needed as well, since BoundTo reads its directory.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer()
                                                              && ZDOMan.instance != null;

        /* --- Ownership: "is anyone else keeping this kind of companion?" -------------------- */

        /// <summary>
        /// Another bound companion of the same kind under the same name, if any — rejects a
        /// second pairing under PetSingleFollower. Kind is the prefab, not the species name:
        /// two ghosts are still two ghosts.
        ///
        /// Server-side only: asking any answer from one client's directory would reject a
        /// legitimate second pairing the moment there was no other entry in THAT client's
        /// directory to find — and clients are never authoritative about who is bound anyway.
        /// </summary>
        internal static void RequestBind(Player player, ZDOID creature, string prefab)
        {
            // Any peer that gets this but isn't the server drops it at the IsServer check.
            ZRoutedRpc.instance.InvokeRoutedRPC(BindCheckRpc, creature, player.GetPlayerName(), prefab);
        }

        private static void RPC_BindCheck(long sender, ZDOID creature, string playerName, string prefab)
        {
            if (!IsServer) return;
            // Compared with ZDO prefab ids, so the string must be the prefab's own name.
            int kind = prefab.GetStableHashCode();

            // The creature being bound is left out, so binding it again isn't refused because of
            // itself.
            ZDO existing = BoundTo(playerName).FirstOrDefault(z => z.GetPrefab() == kind && z.m_uid != creature);
            // Allowed only when no other exists; the name is then empty.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BindAnswerRpc,
                creature, existing == null, existing != null ? existing.GetString(ZDOVars.s_tamedName) : "");
        }

        private static void RPC_BindAnswer(long sender, ZDOID creature, bool allowed, string existingName)
        {
            // The answer is dropped where the creature isn't loaded or isn't a RiftCompanion.
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(creature) : null;
            RiftCompanion pet = instance != null ? instance.GetComponent<RiftCompanion>() : null;
            if (pet != null) pet.OnBindAnswer(allowed, existingName);
        }

        /* --- The other companions go home ---------------------------------------------------- */

        /// <summary>
        /// Tell every other rift companion of this owner's kind to wait by its pillar. Only
        /// meaningful with PetSingleFollower on — with several at heel it's the whole point.
        /// </summary>
        internal static void RequestOthersHome(Player player, ZDOID keep)
        {
            // SendOthersHome checks the setting again on the server, which also covers the summon
            // path.
            if (!RiftConfig.PetSingleFollower.Value || ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(OthersHomeRpc,
                keep, player.GetPlayerName(), RiftCompanion.HomeOf(player));
        }

        private static void RPC_OthersHome(long sender, ZDOID keep, string playerName, Vector3 home)
        {
            if (!IsServer) return;
            SendOthersHome(sender, playerName, keep, home);
        }

        private static void SendOthersHome(long sender, string playerName, ZDOID keep, Vector3 home)
        {
            if (!RiftConfig.PetSingleFollower.Value) return;

            var sent = new List<string>();

            // A snapshot, so the directory isn't being enumerated while RPCs go out and ZDOs are
            // moved.
            foreach (ZDO z in BoundTo(playerName).ToList())
            {
                if (z.m_uid == keep) continue;

                // Riding and leashed creatures are where their owner asked them to be.
                if (z.GetLong(ZDOVars.s_user) != 0) continue;

                // Already there: nothing to do, and nothing worth saying.
                if (string.IsNullOrEmpty(z.GetString(ZDOVars.s_follow))
                    && Vector3.Distance(z.GetPosition(), home) < AtHome) continue;

                string name = z.GetString(ZDOVars.s_tamedName);
                // "?" stands in for an unnamed companion in the message.
                sent.Add(string.IsNullOrEmpty(name) ? "?" : name);

                // Sent to everybody, for whichever peer has the creature loaded. When none does,
                // the directory entry is moved just below.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, z.m_uid, RiftCompanion.StableRpc, home);
                // Owner 0 leaves the ZDO unowned once it is placed at home.
                if (!IsSimulated(z)) MoveUnloaded(z, home, 0L, true, null);
            }

            // Nothing is sent back when no companion had to move.
            if (sent.Count > 0)
            {
                Jotunn.Logger.LogInfo($"Sent {playerName}'s other rift companions home: {string.Join(", ", sent.ToArray())}.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, OthersHomeAnswerRpc, string.Join(", ", sent.ToArray()));
            }
        }

        private static void RPC_OthersHomeAnswer(long sender, string names)
        {
            // Shown only where there is a local player.
            Player me = Player.m_localPlayer;
            if (me != null)
                me.Message(MessageHud.MessageType.Center, "$riftmagic_pet_senthome " + names);
        }

        /* --- Summon: find that creature, wake it, draw it in --------------------------------- */

        internal enum SummonResult
        {
            /// <summary>
            /// Sent as its int value, so the order of these members is the wire format on both
            /// ends.
            /// </summary>
            Summoned,
            NoneOfThatKind,
            Recovering,
            Hurt
        }

        internal static void RequestSummon(Player player, string prefab, ZDOID id, Vector3 target, bool checkHealth)
        {
            if (ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(SummonRpc,
                prefab ?? "", id, player.GetPlayerName(), target, RiftCompanion.HomeOf(player), checkHealth);
        }

        private static void RPC_Summon(long sender, string prefab, ZDOID id, string playerName, Vector3 target,
            Vector3 home, bool checkHealth)
        {
            if (!IsServer) return;

            // Listed once because it is used several times, and each BoundTo pass scans every ZDO.
            List<ZDO> kept = BoundTo(playerName).ToList();
            // An id that isn't among this player's bound companions falls back to the kind below.
            ZDO zdo = id.IsNone() ? null : kept.FirstOrDefault(z => z.m_uid == id);
            if (zdo == null)
            {
                // False sorts before true, and OrderBy keeps directory order among equals.
                zdo = string.IsNullOrEmpty(prefab)
                    // No kind asked for: any companion, the rested ones first.
                    ? kept.OrderBy(z => z.GetBool(CompanionKeys.Resting)).FirstOrDefault()
                    : kept.FirstOrDefault(z => z.GetPrefab() == prefab.GetStableHashCode());
            }

            if (zdo == null)
            {
                // Echoes the kind asked for, which may be empty.
                Answer(sender, SummonResult.NoneOfThatKind, "", prefab, 0f);
                return;
            }

            string name = zdo.GetString(ZDOVars.s_tamedName);
            // Falls back to the asked kind, possibly empty, when the scene doesn't know the
            // prefab.
            string kind = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(zdo.GetPrefab()) != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name
                : prefab;
            // Reported in every answer, whether or not health is checked.
            float health = HealthFraction(zdo);

            // Without the check, a resting or hurt companion is still summoned.
            if (checkHealth)
            {
                // Resting is tested first, so a resting companion below half reports Recovering,
                // not Hurt.
                if (zdo.GetBool(CompanionKeys.Resting))
                {
                    Answer(sender, SummonResult.Recovering, name, kind, health);
                    return;
                }

                // 40 of 100 is 0.4 and refused; exactly 50 of 100 passes.
                if (health < HealthyFraction)
                {
                    Answer(sender, SummonResult.Hurt, name, kind, health);
                    return;
                }
            }

            // Hand it to whoever is simulating it (so they flip it themselves), or move it here.
            if (IsSimulated(zdo))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), zdo.m_uid, RiftCompanion.SummonRpc, target, playerName);
            }
            else
            {
                // The summoner becomes the owner, and follow is set to the player's name.
                MoveUnloaded(zdo, target, sender, false, playerName);
            }

            // The summoned one is kept, and nothing moves unless PetSingleFollower is on.
            SendOthersHome(sender, playerName, zdo.m_uid, home);

            Jotunn.Logger.LogInfo($"Summoned {playerName}'s rift companion '{name}' ({kind}).");
            // Reported as summoned once the request is handed on; the owner's own move isn't
            // waited for.
            Answer(sender, SummonResult.Summoned, name, kind, health);
        }

        private static void Answer(long target, SummonResult result, string name, string kind, float health)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, SummonAnswerRpc, (int) result, name ?? "", kind ?? "", health);
        }

        private static void RPC_SummonAnswer(long sender, int result, string name, string kind, float health)
        {
            SummonAnswered?.Invoke((SummonResult) result, name, kind, health);
        }

        internal static event Action<SummonResult, string, string, float> SummonAnswered;

        private static float HealthFraction(ZDO zdo)
        {
            float max = zdo.GetFloat(ZDOVars.s_maxHealth);
            float health = zdo.GetFloat(ZDOVars.s_health, max);
            // Missing health counts as full, and a maximum of zero or less reads as 1. Example: 30
            // of 120 gives 0.25; above the maximum clamps to 1.
            return max > 0f ? Mathf.Clamp01(health / max) : 1f;
        }

        /* --- LIST: what creatures does this player have? ------------------------------------- */

        /// <summary>One bound creature as the server sees it — prefab for pickers, id for actions.</summary>
        internal struct Listed
        {
            /// <summary>
            /// Position is filled only by the Where answer; List leaves it zero.
            /// </summary>
            internal ZDOID Id;
            internal string Prefab;
            internal string Name;
            internal Vector3 Position;
        }

        /// <summary>Ask the server: what bound creatures does <paramref name="player"/> have?</summary>
        internal static void RequestList(Player player)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ListRpc, player.GetPlayerName());
        }

        private static void RPC_List(long sender, string playerName)
        {
            if (!IsServer) return;

            var found = new List<string>();
            foreach (ZDO zdo in BoundTo(playerName))
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                // Creatures whose prefab the scene doesn't know are left out of the answer.
                if (prefab == null) continue;
                // The separators are stripped so a name can't split an entry or a field.
                string name = zdo.GetString(ZDOVars.s_tamedName).Replace("|", "").Replace(";", "");
                // Fields: prefab, name, user id, id.
                found.Add(prefab.name + "|" + name + "|" + zdo.m_uid.UserID.ToString() + "|" + zdo.m_uid.ID.ToString());
            }

            // Ordinal sort by the whole string, so effectively by prefab name first.
            found.Sort(StringComparer.Ordinal);
            // No companions give an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListAnswerRpc, string.Join(";", found.ToArray()));
        }

        private static void RPC_ListAnswer(long sender, string list)
        {
            var result = new List<Listed>();
            // Empty entries are dropped, so an empty answer gives an empty list.
            foreach (string entry in list.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split('|');
                // A short or unparsable id still lists the entry, with ZDOID.None.
                ZDOID id = f.Length > 3 && long.TryParse(f[2], out long user) && uint.TryParse(f[3], out uint idValue)
                    ? new ZDOID(user, idValue)
                    : ZDOID.None;
                result.Add(new Listed
                {
                    Id = id,
                    Prefab = f[0],
                    Name = f.Length > 1 ? f[1] : ""
                });
            }

            ListAnswered?.Invoke(result);
        }

        internal static event Action<List<Listed>> ListAnswered;

        /* --- WHERE: what creatures does this player have, and where are they? ---------------- */

        /// <summary>Ask the server: what bound creatures does <paramref name="player"/> have, and where?</summary>
        internal static void RequestWhere(Player player)
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(WhereRpc, player.GetPlayerName());
        }

        private static void RPC_Where(long sender, string playerName)
        {
            if (!IsServer) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            var found = new List<string>();
            foreach (ZDO zdo in BoundTo(playerName))
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (prefab == null) continue;
                string name = zdo.GetString(ZDOVars.s_tamedName).Replace("|", "").Replace(";", "");
                Vector3 p = zdo.GetPosition();
                // Seven fields. Position is one decimal in the invariant culture, so 12.345
                // becomes "12.3" with a dot in every locale.
                found.Add(String.Join("|",
                    prefab.name, name,
                    zdo.m_uid.UserID.ToString(inv), zdo.m_uid.ID.ToString(inv),
                    p.x.ToString("0.0", inv), p.y.ToString("0.0", inv), p.z.ToString("0.0", inv)));
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, WhereAnswerRpc, string.Join(";", found.ToArray()));
        }

        private static void RPC_WhereAnswer(long sender, string list)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var result = new List<Listed>();
            foreach (string entry in list.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] f = entry.Split('|');
                // Unlike List, an entry that is short or fails to parse is dropped whole.
                if (f.Length >= 7
                    && long.TryParse(f[2], NumberStyles.Any, inv, out long user)
                    && uint.TryParse(f[3], NumberStyles.Any, inv, out uint idValue)
                    && float.TryParse(f[4], NumberStyles.Any, inv, out float x)
                    && float.TryParse(f[5], NumberStyles.Any, inv, out float y)
                    && float.TryParse(f[6], NumberStyles.Any, inv, out float z))
                {
                    result.Add(new Listed
                    {
                        Id = new ZDOID(user, idValue),
                        Prefab = f[0],
                        Name = f[1],
                        Position = new Vector3(x, y, z)
                    });
                }
            }

            WhereAnswered?.Invoke(result);
        }

        internal static event Action<List<Listed>> WhereAnswered;

        /* --- Where a creature actually is ---------------------------------------------------- */

        /// <summary>Does a live game instance of this exist somewhere (the owner's client counts)?</summary>
        internal static bool IsSimulated(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            // Owner 0 means nobody is simulating it.
            if (owner == 0) return false;

            // Owning it here counts only when an instance is actually loaded here.
            if (owner == ZDOMan.GetSessionID())
                return ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null;

            // An owner still connected is taken to be simulating it; a departed one isn't.
            return ZNet.instance.GetPeer(owner) != null;
        }

        /// <summary>
        /// Move a ZDO that nobody is simulating: take its ownership here, move the transform on
        /// both the ZDO and any instance, then hand it to the new owner.
        /// </summary>
        internal static void MoveUnloaded(ZDO zdo, Vector3 to, long newOwner, bool stayThere, string followName)
        {
            Vector3 from = zdo.GetPosition();
            if (SerpentWater.IsSerpent(zdo)) to = SerpentWater.Redirect(from, to);

            // Owned here while fields and position are written, and handed to newOwner only at the
            // end.
            zdo.SetOwner(ZDOMan.GetSessionID());

            // Staying makes the target its home and patrol point and clears follow.
            if (stayThere)
            {
                zdo.Set(ZDOVars.s_follow, "");
                zdo.Set(ZDOVars.s_patrol, true);
                zdo.Set(ZDOVars.s_patrolPoint, to);
                zdo.Set(CompanionKeys.Home, to);
                zdo.Set(CompanionKeys.HasHome, true);
            }
            else if (!string.IsNullOrEmpty(followName))
            {
                zdo.Set(ZDOVars.s_follow, followName);
                zdo.Set(ZDOVars.s_patrol, false);
                zdo.Set(CompanionKeys.Resting, false);
                zdo.Set(CompanionKeys.FollowSince, ZNet.instance.GetTime().Ticks);
            }

            zdo.SetPosition(to);

            ZNetView nview = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            GameObject go = nview != null ? nview.gameObject : null;
            if (go != null)
            {
                // The instance and body are moved too, and velocity is cleared, so a loaded copy
                // isn't left at the old spot.
                go.transform.position = to;
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = to;
                    body.linearVelocity = Vector3.zero;
                }

                MonsterAI ai = go.GetComponent<MonsterAI>();
                // The AI is only redirected when it is staying.
                if (ai != null && stayThere)
                {
                    ai.SetFollowTarget(null);
                    ai.SetPatrolPoint();
                }
            }

            zdo.SetOwner(newOwner);

            // A companion landing somewhere new draws a pillar where it arrives.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Visuals.RiftFx.Broadcast(from, to, RiftCompanion.PillarRadius(prefab));
        }

        /// <summary>
        /// What tameable companions does this player have bound? Searched in the server's
        /// directory of every ZDO, so a creature nobody has loaded is still findable.
        /// </summary>
        private static IEnumerable<ZDO> BoundTo(string playerName)
        {
            // Scans the whole directory on every call.
            HashSet<int> kinds = CompanionSpecies.PrefabHashes();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (!kinds.Contains(zdo.GetPrefab())) continue;
                if (!zdo.GetBool(CompanionKeys.Bound)) continue;
                // Exact, case-sensitive name match; the name is the only key.
                if (zdo.GetString(CompanionKeys.BondedTo) != playerName) continue;
                yield return zdo;
            }
        }
    }
}
