/*
 * Makes the two bear prefabs tameable and adds a calm and anger layer over their wild behaviour.
 * When the scene wakes, Prepare gives each prefab a Tameable, its own food list and this
 * component. Each spawned bear then runs a one-second tick on the owning client only. That tick
 * keeps calm and anger deadlines in the bear's ZDO while he is wild, and a go-wild deadline once
 * he is tamed but not bound. Harmony patches on damage, feeding and taming time write the same ZDO
 * keys, and the patches on IsEnemy, UpdateAI and hover text read them back.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    ///     Taming bears. Bjorn eats berries, fish and blueberry pie; the Vile Bear eats only rotten pie.
    ///     A wild bear grows calm near a player holding his pie, and a player striking him makes him
    ///     angry. A tamed bear that is not bound as a companion goes wild again after a while.
    /// </summary>
    internal class BearTaming : MonoBehaviour
    {
        /// <summary>
        /// Prefab names; IsBear matches an instance's prefab name against exactly these two, and
        /// FindLure passes them to BearPieItem.PieFor.
        /// </summary>
        internal const string Bjorn = "Bjorn";
        internal const string VileBear = "Unbjorn";

        /// <summary>
        /// Bjorn's food list; Prepare appends RM_BlueberryPie, and any name PrefabManager cannot
        /// resolve is dropped rather than failing.
        /// </summary>
        private static readonly string[] BjornFoods = { "Blueberries", "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5",
            "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" };

        /// <summary>The pet, tame and soothe effects are borrowed from this creature.</summary>
        private const string EffectSource = "Wolf";

        /// <summary>
        /// Registered on every bear in Awake; GoWild invokes it for everybody, so each client
        /// decides for itself whether to show the message.
        /// </summary>
        private const string WildRpc = "RM_BearWild";

        /// <summary>
        /// ZDO keys shared by all peers. CalmUntil, AngryUntil and WildAt hold deadlines in the
        /// ticks returned by Now, with 0 meaning unset; PieFed records whether the last food eaten
        /// was a pie.
        /// </summary>
        private static readonly int CalmUntil = "RM_bear_calm".GetStableHashCode();
        private static readonly int AngryUntil = "RM_bear_angry".GetStableHashCode();
        private static readonly int PieFed = "RM_bear_pie".GetStableHashCode();
        private static readonly int WildAt = "RM_bear_wildat".GetStableHashCode();

        /// <summary>
        /// Awake gives the first tick a random delay within this interval, so bears spawned
        /// together do not all tick on the same frame.
        /// </summary>
        private const float TickInterval = 1f;

        /// <summary>
        ///     Refreshed each tick for as long as there is a lure in reach or he is fed on pie.
        /// </summary>
        private const float CalmHoldSeconds = 3f;
        /// <summary>
        /// After a player's hit, no lure or pie can calm him for this long.
        /// </summary>
        private const float AngerSeconds = 30f;
        /// <summary>
        /// The stop distance is measured from his centre, so his body radius is added; with the
        /// default radius of 1 he halts 4 m from the lure.
        /// </summary>
        private const float FollowStop = 3f;
        /// <summary>
        /// Beyond this distance MoveTo is asked to run, and inside it to walk.
        /// </summary>
        private const float FollowRunDistance = 10f;
        private const float WildMessageRange = 40f;

        /// <summary>
        /// Cached in Awake; if any of the four is missing the component disables itself and Update
        /// never runs.
        /// </summary>
        private Character _character;
        private Tameable _tameable;
        private MonsterAI _ai;
        private ZNetView _nview;
        private float _tickTimer;

        /// <summary>
        /// Used both for prefab names and, through the overload below, for live instances.
        /// </summary>
        internal static bool IsBear(string prefab) => prefab == Bjorn || prefab == VileBear;

        internal static bool IsBear(Component c) => c != null && IsBear(Utils.GetPrefabName(c.gameObject));

        /// <summary>
        /// The effect source may be missing, in which case both bears are made tameable without
        /// pet, tame or soothe effects.
        /// </summary>
        private static void Prepare(ZNetScene scene)
        {
            var effects = scene.GetPrefab(EffectSource)?.GetComponent<Tameable>();
            Prepare(scene, Bjorn, BjornFoods.Concat(new[] { "RM_BlueberryPie" }), effects);
            Prepare(scene, VileBear, new[] { "RM_RottenPie" }, effects);
        }

        /// <summary>
        /// An existing Tameable ends setup early, so running this on every ZNetScene.Awake never
        /// adds components twice.
        /// </summary>
        private static void Prepare(ZNetScene scene, string prefab, IEnumerable<string> foods, Tameable effects)
        {
            var bear = scene.GetPrefab(prefab);
            if (bear == null)
            {
                Jotunn.Logger.LogWarning($"No {prefab} prefab found; it cannot be tamed.");
                return;
            }

            if (bear.GetComponent<Tameable>() != null) return;

            var ai = bear.GetComponent<MonsterAI>();
            if (ai == null)
            {
                Jotunn.Logger.LogWarning($"{prefab} has no MonsterAI; it cannot be tamed.");
                return;
            }

            // His own list, never a shared one.
            ai.m_consumeItems = foods.Select(name => PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>())
                .Where(item => item != null)
                .ToList();
            // Set on the prefab here, and applied again to each instance in Awake.
            ai.m_consumeSearchRange = Config.RiftConfig.BearFoodSearchRange.Value;
            // The consume range is raised to at least 2.5 m, and a larger existing range is kept.
            ai.m_consumeRange = Mathf.Max(ai.m_consumeRange, 2.5f);

            var tameable = bear.AddComponent<Tameable>();
            tameable.m_commandable = true;
            // Converted from minutes to seconds, e.g. a setting of 20 gives 1200.
            tameable.m_tamingTime = Config.RiftConfig.BearTamingMinutes.Value * 60f;
            tameable.m_fedDuration = Config.RiftConfig.BearFedSeconds.Value;

            // Visual only.
            if (effects != null)
            {
                tameable.m_petEffect = SerpentTaming.VisualsOnly(effects.m_petEffect);
                tameable.m_tamedEffect = SerpentTaming.VisualsOnly(effects.m_tamedEffect);
                tameable.m_sootheEffect = SerpentTaming.VisualsOnly(effects.m_sootheEffect);
            }

            // Added only after Tameable and MonsterAI are in place, because Awake disables the
            // component when either is missing.
            bear.AddComponent<BearTaming>();
            Jotunn.Logger.LogInfo($"{prefab} can now be tamed, with {ai.m_consumeItems.Count} foods.");
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _tameable = GetComponent<Tameable>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            if (_character == null || _tameable == null || _ai == null || _nview == null)
            {
                enabled = false;
                return;
            }

            // Reapplies the config to each instance, so spawned bears pick up the current
            // settings.
            _tameable.m_tamingTime = Config.RiftConfig.BearTamingMinutes.Value * 60f;
            _tameable.m_fedDuration = Config.RiftConfig.BearFedSeconds.Value;
            _ai.m_consumeSearchRange = Config.RiftConfig.BearFoodSearchRange.Value;

            var body = GetComponent<CapsuleCollider>();
            // Without a CapsuleCollider the radius stays at its default of 1.
            if (body != null) _bodyRadius = body.radius;

            // The RPC can only be registered on a valid view; a bear whose view is invalid at
            // Awake never shows the go-wild message.
            if (_nview.IsValid())
                _nview.Register(WildRpc, RPC_Wild);

            _tickTimer = Random.Range(0f, TickInterval);
        }

        private void OnEnable()
        {
            // Live holds only enabled bears, so the static patches can skip every other character
            // with a set lookup.
            if (_character != null) Live.Add(_character);
        }

        private void OnDisable()
        {
            Live.Remove(_character);
        }

        /// <summary>
        /// Runs the brain at most once per TickInterval, and only on the ZDO owner.
        /// </summary>
        private void Update()
        {
            _tickTimer -= Time.deltaTime;
            if (_tickTimer > 0f) return;
            _tickTimer = TickInterval;

            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                // Non-owners clear the lure, so FollowThePie never steers a bear from a client
                // that does not run his AI.
                _lure = null;
                return;
            }

            if (_character.IsTamed())
            {
                TickTamed();
                return;
            }

            TickWild();
        }

        /// <summary>
        /// ZNet time in DateTime ticks of 100 ns, the same unit the deadlines are stored in.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;

        /// <summary>
        /// Converts seconds to ticks at 10,000,000 per second; After(30) is Now plus 300,000,000.
        /// </summary>
        private static long After(float seconds) => Now + (long)(seconds * 1e7f);

        /// <summary>
        /// While he is not angry, a lure in reach or a pie meal he is not yet hungry after keeps
        /// him calm. In that state the calm deadline is extended, his alert is cleared, and a
        /// target he no longer counts as an enemy is dropped.
        /// </summary>
        private void TickWild()
        {
            var zdo = _nview.GetZDO();
            var angry = zdo.GetLong(AngryUntil, 0L) > Now;
            // Anger wins over a lure: while angry he has no lure, so FollowThePie leaves him
            // alone.
            _lure = angry ? null : FindLure();
            // A pie meal counts only while the Tameable reports him not hungry, so the calm it
            // grants ends with his fed time.
            var fed = zdo.GetBool(PieFed, false) && !_tameable.IsHungry();
            // 15,000,000 ticks is 1.5 s, half of the 3 s hold. With one-second ticks, the calm
            // deadline is written on about every other tick rather than on every one.
            if (angry || (_lure == null && !fed)) return;

            // Refreshed once less than half the hold is left, in ticks.
            if (zdo.GetLong(CalmUntil, 0L) - Now < 15000000L)
                zdo.Set(CalmUntil, After(CalmHoldSeconds));

            if (_ai.IsAlerted()) _ai.SetAlerted(false);

            // Because CalmIsNoEnemy makes players and tamed creatures no enemies of a calm bear, a
            // target he was chasing among them is dropped here.
            var target = _ai.m_targetCreature;
            if (target != null && !BaseAI.IsEnemy(_character, target))
                _ai.m_targetCreature = null;
        }

        /// <summary>The nearest living player in range holding this bear's pie.</summary>
        private Player FindLure()
        {
            // FindLure compares hashes: the pie prefab for this bear against the right-hand item
            // hash in each player's ZDO, which also covers remote players.
            var pie = Items.BearPieItem.PieFor(Utils.GetPrefabName(gameObject)).GetStableHashCode();
            Player nearest = null;
            // The search starts at the configured lure range, so no player farther away is ever
            // chosen; each closer match then tightens the bound.
            var best = Config.RiftConfig.BearLureRange.Value;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                var nview = player.m_nview;
                if (nview == null || !nview.IsValid()) continue;
                if (nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0) != pie) continue;

                var distance = Vector3.Distance(player.transform.position, transform.position);
                if (distance > best) continue;
                nearest = player;
                best = distance;
            }

            return nearest;
        }

        /// <summary>
        /// A tamed bear is never calm, and a live anger deadline overrides a live calm deadline.
        /// </summary>
        private static bool IsCalm(Character bear)
        {
            var nview = bear.m_nview;
            if (nview == null || !nview.IsValid() || bear.IsTamed()) return false;
            var zdo = nview.GetZDO();
            var now = Now;
            return zdo.GetLong(CalmUntil, 0L) > now && !(zdo.GetLong(AngryUntil, 0L) > now);
        }

        /// <summary>
        /// Clears the go-wild deadline while he is bound. On the first unbound tick it only sets
        /// the deadline, and later ticks compare against it. With BearWildMinutes at 10, the
        /// deadline lies 6,000,000,000 ticks ahead.
        /// </summary>
        private void TickTamed()
        {
            var zdo = _nview.GetZDO();
            var wildAt = zdo.GetLong(WildAt, 0L);
            if (RiftCompanion.IsBoundZdo(_character))
            {
                if (wildAt != 0L) zdo.Set(WildAt, 0L);
                return;
            }

            if (wildAt == 0L)
            {
                zdo.Set(WildAt, After(Config.RiftConfig.BearWildMinutes.Value * 60f));
                return;
            }

            if (wildAt <= Now) GoWild();
        }

        /// <summary>
        /// Runs on every peer; only a local player within WildMessageRange of the bear sees the
        /// line.
        /// </summary>
        private void RPC_Wild(long sender)
        {
            var me = Player.m_localPlayer;
            if (me == null || Vector3.Distance(me.transform.position, transform.position) > WildMessageRange) return;
            me.Message(MessageHud.MessageType.Center, _tameable.GetHoverName() + " $riftmagic_bear_wild");
        }

        /// <summary>The bears in the world, kept so that IsEnemy need not look them up.</summary>
        private static readonly HashSet<Character> Live = new HashSet<Character>();

        /// <summary>
        ///     A calm bear is no enemy to players and tamed creatures.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        private static class CalmIsNoEnemy
        {
            /// <summary>
            /// The postfix can only turn a true result into false, and it checks the bear on either
            /// side of the pair.
            /// </summary>
            private static void Postfix(Character a, Character b, ref bool __result)
            {
                // Cheap exits come first, because IsEnemy is called very often.
                if (!__result || Live.Count == 0 || a == null || b == null) return;

                if (Live.Contains(a) && Peaceful(b) && IsCalm(a)) { __result = false; return; }
                if (Live.Contains(b) && Peaceful(a) && IsCalm(b)) { __result = false; }
            }

            private static bool Peaceful(Character other) => other.IsPlayer() || other.IsTamed();
        }

        /// <summary>
        ///     The player holding his pie. Held only on the owner's client, which runs his brain.
        /// </summary>
        private Player _lure;
        /// <summary>
        /// Set from the capsule in Awake and used to widen FollowThePie's stop distance.
        /// </summary>
        private float _bodyRadius = 1f;

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class FollowThePie
        {
            /// <summary>
            ///     He walks up to the lure, stops short of it, and faces it.
            /// </summary>
            private static void Postfix(MonsterAI __instance, float dt, bool __result)
            {
                // Acts only when the original UpdateAI returned true, and leaves the bear alone
                // while he sleeps or heads for food.
                if (!__result || Live.Count == 0) return;

                var bear = __instance.GetComponent<BearTaming>();
                if (bear == null || bear._lure == null || bear._character.IsTamed()) return;
                if (__instance.IsSleeping() || __instance.m_consumeTarget != null) return;

                var target = bear._lure.transform.position;
                var distance = Vector3.Distance(target, bear.transform.position);
                // For example, with a body radius of 1.2 he stops 4.2 m from the lure, and turns
                // to face the lure once inside that distance.
                var stopAt = FollowStop + bear._bodyRadius;

                if (distance > stopAt)
                    __instance.MoveTo(dt, target, stopAt, distance > FollowRunDistance);
                else
                {
                    __instance.StopMoving();
                    __instance.LookAt(target);
                }
            }
        }

        /// <summary>
        ///     A player striking a wild bear makes him angry and undoes his calm and his pie.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class HitMakesAngry
        {
            /// <summary>
            /// Only the owner writes the result, and only hits whose attacker is a Player count.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit)
            {
                if (!Live.Contains(__instance) || __instance.IsTamed() || hit == null) return;
                var nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                if (!(hit.GetAttacker() is Player)) return;

                var zdo = nview.GetZDO();
                // Anger starts 30 s from now and wipes the calm and the pie meal, so after the hit
                // neither a lure nor a past pie calms him until it runs out.
                zdo.Set(AngryUntil, After(AngerSeconds));
                zdo.Set(CalmUntil, 0L);              // no coming with a pie in the hand
                zdo.Set(PieFed, false);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
        private static class NoteThePie
        {
            /// <summary>
            /// Any food sets PieFed: a pie sets it true and any other food sets it false, so the
            /// faster taming lasts only until he eats something else.
            /// </summary>
            private static void Prefix(Tameable __instance, ItemDrop item)
            {
                if (!IsBear(__instance) || item == null) return;
                var nview = __instance.m_nview;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                nview.GetZDO().Set(PieFed, Items.BearPieItem.IsPie(item.m_itemData));
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
        private static class PieTamesFaster
        {
            /// <summary>
            /// Scales the amount taken off the remaining taming time while the last meal was a pie;
            /// a speed of 2 halves the time needed.
            /// </summary>
            private static void Prefix(Tameable __instance, ref float time)
            {
                if (!IsBear(__instance)) return;
                var nview = __instance.m_nview;
                if (nview == null || !nview.IsValid()) return;

                if (nview.GetZDO().GetBool(PieFed, false))
                    time *= Config.RiftConfig.BearPieTamingSpeed.Value;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class AddTameable
        {
            /// <summary>
            /// Runs Prepare on every scene wake; the Tameable check inside keeps repeated wakes
            /// harmless.
            /// </summary>
            private static void Postfix(ZNetScene __instance) => Prepare(__instance);
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // Adds a calm line to a wild bear that is calm, and a countdown to a tamed,
                // unbound bear that has a go-wild deadline.
                if (string.IsNullOrEmpty(__result) || !IsBear(__instance)) return;
                var bear = __instance.m_character;
                var nview = __instance.m_nview;
                if (bear == null || nview == null || !nview.IsValid()) return;

                if (!bear.IsTamed())
                {
                    if (IsCalm(bear))
                        __result += Localization.instance.Localize("\n<color=#9fc5ff>$riftmagic_bear_calm</color>");
                    return;
                }

                if (RiftCompanion.IsBoundZdo(bear)) return;

                var wildAt = nview.GetZDO().GetLong(WildAt, 0L);
                if (wildAt == 0L) return;

                // Converts the remaining ticks to seconds and clamps them at zero once the
                // deadline has passed.
                var left = System.Math.Max(0.0, new System.TimeSpan(wildAt - Now).TotalSeconds);
                // 125 seconds shows as 2m 05s, and 45 seconds as 45s.
                var when = left >= 60.0 ? $"{(int)(left / 60.0)}m {(int)(left % 60.0):00}s" : $"{(int)left}s";
                __result += Localization.instance.Localize("\n<color=orange>$riftmagic_bear_wildsoon " + when + "</color>");
            }
        }

        /// <summary>
        /// Clears the bear's own keys and resets the taming time to the full amount. It then drops
        /// his follow target before untaming him, and finally tells every peer.
        /// </summary>
        private void GoWild()
        {
            var zdo = _nview.GetZDO();

            zdo.Set(WildAt, 0L);
            zdo.Set(PieFed, false);
            zdo.Set(CalmUntil, 0L);

            // A wild bear tames from the start again, and stops answering to orders.
            zdo.Set(ZDOVars.s_tameTimeLeft, _tameable.m_tamingTime);
            // Clearing the stored follow name and the live follow target together stops him
            // answering to his old orders.
            zdo.Set(ZDOVars.s_follow, "");
            _ai.SetFollowTarget(null);

            _character.SetTamed(false);
            _nview.InvokeRPC(ZNetView.Everybody, WildRpc);
        }
    }
}
