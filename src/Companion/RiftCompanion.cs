/*
 * Turns an eligible tamed creature into a bonded companion once a saddle bind marks its ZDO as
 * bound. It then dresses the body with size, eyes, saddle fit and command ability, and it drives
 * the riding, breath, peck, mount-attack and trample helpers every frame on every client. State
 * that all clients must agree on lives in the ZDO: bond, owner, saddle, stance, home, food, XP and
 * rest. The RPC handlers registered in Awake write that state, most of them only on the ZDO owner.
 * The owner also runs a one-second tick for health, healing, rest and travel XP. Gestures from
 * Use, feeding, rescue, rift teleports, threat search and the hover text are the other entry
 * points.
 */
using RiftMagic.Config;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>How a companion fights, kept in its ZDO as an int whose default 0 is Aggressive.</summary>
    internal enum CompanionStance
    {
        Aggressive = 0,
        Defensive = 1
    }

    /// <summary>
    /// One instance lives on each eligible creature. Awake wires the helpers and RPCs, and Start
    /// restores the saddle RPCs. Update runs on every client, but only the ZDO owner reaches
    /// OwnerTick.
    /// </summary>
    internal class RiftCompanion : MonoBehaviour
    {
        /// <summary>
        /// These are internal so other code can invoke them by name. The handlers registered in
        /// Awake take a target position, and summon also takes the player's name.
        /// </summary>
        internal const string RecallRpc = "RM_PetRecall";
        internal const string StableRpc = "RM_PetStable";
        internal const string SummonRpc = "RM_PetSummon";

        /// <summary>
        /// ApplySaddle waits this many seconds for the server's answer. A repeat ApplySaddle inside
        /// the window does not ask again, and once it passes UpdateBindWait binds anyway.
        /// </summary>
        private const float BindAnswerTimeout = 4f;
        /// <summary>
        /// OwnerTick gets this fixed step once a second, and the regen timer adds it up. Ten ticks
        /// reach RegenInterval, so food regen lands every 10 seconds.
        /// </summary>
        private const float TickInterval = 1f;
        private const float RegenInterval = 10f;
        /// <summary>
        /// A Use held 0.7 s toggles stance. A press counts as released once no Use signal has
        /// arrived for 0.3 s.
        /// </summary>
        private const float HoldSeconds = 0.7f;
        private const float ReleaseWindow = 0.3f;
        private const float HomeRefreshInterval = 5f;
        /// <summary>
        /// Rescue leaves 5% of max health, with a floor of 1. For example, a max of 400 leaves 20.
        /// </summary>
        private const float RescueHealthFraction = 0.05f;
        /// <summary>
        /// IsThreat defends a player inside this range. TogetherRange bounds travel XP and the
        /// rescue message. A step of 40 m or more in one tick earns no XP.
        /// </summary>
        private const float DefendPlayerRange = 25f;
        private const float TogetherRange = 60f;
        private const float MaxStepPerTick = 40f;

        /// <summary>
        /// This is the stable hash of the status effect's name. EnsureEffect and Undress use it to
        /// look the effect up and to remove it.
        /// </summary>
        private static readonly int EffectHash = SE_RiftCompanion.EffectName.GetStableHashCode();

        /// <summary>
        /// These are keyed by species prefab name so each prefab is logged once. Add returns true
        /// only the first time.
        /// </summary>
        private static readonly HashSet<string> LoggedScaleSync = new HashSet<string>();
        private static readonly HashSet<string> LoggedFits = new HashSet<string>();

        /// <summary>
        /// EnsureEffect creates this lazily, and then every companion's SEMan is handed the same
        /// instance.
        /// </summary>
        private static SE_RiftCompanion _effectPrototype;

        private Character _character;
        private Tameable _tameable;
        private MonsterAI _ai;
        private ZNetView _nview;
        private CompanionSpecies _species;
        /// <summary>
        /// True when the prefab came with its own saddle. When false, Awake builds a rift saddle,
        /// and that saddle's use range follows body size.
        /// </summary>
        private bool _hasOwnSaddle;
        /// <summary>
        /// The prefab's own commandable flag. Dress forces it on, and Undress puts this value back.
        /// </summary>
        private bool _prefabCommandable;
        /// <summary>
        /// Null when the creature has its own saddle or the factory built none; FitSaddle and the
        /// refit checks in Update skip when null.
        /// </summary>
        private Transform _riftSaddle;
        /// <summary>
        /// The species FitVersion used for the last fit; Update refits when the species reports a
        /// different one.
        /// </summary>
        private int _fitVersion;
        /// <summary>
        /// Set by the level-set callback and by SetStarsForTesting, and cleared by FitSaddle or by
        /// the no-saddle branch in Update.
        /// </summary>
        private bool _refit;
        /// <summary>
        /// Read from ZSyncTransform in Dress. When true, only the owner writes the scale; otherwise
        /// every client writes it.
        /// </summary>
        private bool _scaleSynced;
        /// <summary>
        /// The fallback radius when no CapsuleCollider exists. It feeds the eyes.
        /// </summary>
        private float _bodyRadius = 0.4f;
        /// <summary>
        /// A value of -1 means no fit has happened yet. FitSaddle records the scales it fitted at,
        /// and Update compares them each frame.
        /// </summary>
        private float _fittedVisualScale = -1f;
        private float _fittedRootScale = -1f;
        /// <summary>
        /// The handle from DressOwnSaddle, handed back to UndressOwnSaddle and then dropped.
        /// </summary>
        private SaddleFactory.OwnSaddleLook _ownSaddleLook;
        private CompanionTrample _trample;
        private bool _prefabAfraidOfFire;
        private bool _prefabAvoidFire;

        /// <summary>
        /// Counts down to the once-a-second refresh in Update. That refresh runs on every client,
        /// not only the owner.
        /// </summary>
        private float _cacheTimer;
        /// <summary>
        /// Cached by RefreshFoodCache and DecorateHover; RidingStamina and FoodRegenMultiplier read
        /// it.
        /// </summary>
        private float _foodStamina;

        /// <summary>Ratios of the rider's own gear, sent by the rider's client.</summary>
        private float _riderRun = 1f, _riderSwim = 1f, _riderRegen = 1f;
        /// <summary>
        /// Starts 100 s in the past so the rider ratios count as stale, and read as 1, until an
        /// RPC_Rider arrives.
        /// </summary>
        private float _riderModsTime = -100f;
        /// <summary>
        /// Four send intervals fit in one lifetime, so losing a single update does not drop the
        /// rider's ratios back to 1.
        /// </summary>
        private const float RiderModsLifetime = 2f;
        private const float RiderModsInterval = 0.5f;
        private float _nextRiderSend;
        /// <summary>
        /// Whether the bound look is applied. Update compares it with IsBound and calls Dress or
        /// Undress only on a change.
        /// </summary>
        private bool _dressed;
        /// <summary>
        /// The prefab's natural scale, captured in Dress. ApplySize multiplies it, and Undress
        /// writes it back.
        /// </summary>
        private Vector3 _baseScale;
        private LevelEffects _levelEffects;
        /// <summary>
        /// At this size the rift saddle keeps its base use range. It is also the smallest pillar
        /// radius.
        /// </summary>
        private const float ReferenceSize = 1.5f;
        private GameObject _eyes;
        /// <summary>
        /// Stays -1 until the first ApplySize records the saddle's unscaled range. Later scaling
        /// always starts from that recorded value.
        /// </summary>
        private float _baseUseRange = -1f;

        private float _tickTimer;
        private float _regenTimer;
        private float _homeTimer;

        /// <summary>
        /// Cleared after a teleport or while this client is not the owner, so the next tick counts
        /// no step.
        /// </summary>
        private bool _hasLastPos;
        private Vector3 _lastPos;

        /// <summary>
        /// Pending-bind state: who asked, with which saddle item, and when. A non-null _bindPlayer
        /// means an answer is awaited.
        /// </summary>
        private Player _bindPlayer;
        private ItemDrop.ItemData _bindSaddle;
        private float _bindAsked = -100f;

        /// <summary>
        /// Gesture state. A tap opens a pending press, hold signals keep it alive, and
        /// UpdateGesture resolves it after release.
        /// </summary>
        private bool _pressPending;
        private bool _holdFired;
        private float _pressStart;
        private float _lastUseSignal;
        private Player _pressUser;

        /// <summary>What the pet stats section of the hover text reports.</summary>
        internal float AttackMultiplier { get; private set; } = 1f;
        /// <summary>
        /// Below 1 means less damage is taken. The hover shows (1 minus this) as a defense
        /// percentage.
        /// </summary>
        internal float DamageTakenMultiplier { get; private set; } = 1f;

        /// <summary>
        /// Null when the creature ends up with no saddle at all, so every caller checks for it.
        /// </summary>
        internal CompanionRiding Riding { get; private set; }
        internal CompanionBreath Breath { get; private set; }
        internal CompanionPeck Peck { get; private set; }
        internal MountAttack MountAttack { get; private set; }

        /// <summary>
        /// Rejects nulls, summons, growing young, creatures without MonsterAI or ZNetView, and
        /// players.
        /// </summary>
        internal static bool IsEligible(Tameable tameable)
        {
            if (tameable == null || IsSummon(tameable)) return false;
            // A growing animal isn't a companion yet; it becomes one when it grows up.
            if (tameable.GetComponent<Growup>() != null) return false;
            if (tameable.GetComponent<MonsterAI>() == null || tameable.GetComponent<ZNetView>() == null) return false;
            var character = tameable.GetComponent<Character>();
            return character != null && !character.IsPlayer();
        }

        /// <summary>
        /// Any one of the three summon markers is enough to count as a summon.
        /// </summary>
        private static bool IsSummon(Tameable tameable)
        {
            return tameable.m_unsummonDistance > 0f
                || tameable.m_unsummonOnOwnerLogoutSeconds > 0f
                || tameable.m_levelUpOwnerSkill != Skills.SkillType.None;
        }

        /// <summary>
        /// Safe to call repeatedly: a creature that already has the component gets no second one.
        /// </summary>
        internal static void TryAttach(Tameable tameable)
        {
            if (IsEligible(tameable) && tameable.GetComponent<RiftCompanion>() == null)
            {
                tameable.gameObject.AddComponent<RiftCompanion>();
            }
        }

        /// <summary>
        /// The static form for callers that hold only a Character. It returns false for a null
        /// character, a missing view or an invalid view.
        /// </summary>
        internal static bool IsBoundZdo(Character character)
        {
            return character != null && character.m_nview != null && character.m_nview.IsValid()
                && character.m_nview.GetZDO().GetBool(CompanionKeys.Bound, false);
        }

        private void Awake()
        {
            // Without Character, Tameable or ZNetView the component disables itself. Start and
            // Update then never do their work.
            _character = GetComponent<Character>();
            _tameable = GetComponent<Tameable>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            if (_character == null || _tameable == null || _nview == null)
            {
                enabled = false;
                return;
            }

            _species = CompanionSpecies.For(gameObject);
            _prefabCommandable = _tameable.m_commandable;
            _hasOwnSaddle = _tameable.m_saddle != null;
            var capsule = GetComponent<CapsuleCollider>();
            if (capsule != null) _bodyRadius = capsule.radius;
            _levelEffects = GetComponentInChildren<LevelEffects>(true);

            // The saddle must exist before Riding is built below, because Riding takes m_saddle.
            if (!_hasOwnSaddle) BuildSaddle();

            if (_tameable.m_saddle != null)
            {
                Riding = new CompanionRiding(_character, _nview, _species, _tameable.m_saddle);
            }

            Breath = new CompanionBreath(this, _character, _nview, _ai, _tameable, _species);
            Peck = new CompanionPeck(this, _character, _nview, _ai, _tameable, _species);
            // MountAttack receives this same Breath instance.
            MountAttack = new MountAttack(this, _character, _nview, _species, Breath);

            _trample = CompanionTrample.For(this, _character, _species);

            // Captured clean: the stat code moves these while Breath holds them,
            // and an undress must restore what the prefab always said.
            if (_ai != null)
            {
                _prefabAfraidOfFire = _ai.m_afraidOfFire;
                _prefabAvoidFire = _ai.m_avoidFire;
            }

            // A level change only flags the refit; the next Update resizes the body and fits the
            // saddle again.
            _character.m_onLevelSet += _ => _refit = true;

            if (_nview.IsValid())
            {
                _nview.Register<string, long, string, int>("RM_PetBind", RPC_Bind);
                _nview.Register<Vector3>("RM_PetHome", RPC_Home);
                _nview.Register<string>("RM_PetFeed", RPC_Feed);
                _nview.Register<int>("RM_PetStance", RPC_Stance);
                _nview.Register<float, float, float>("RM_PetRider", RPC_Rider);
                _nview.Register<float>(CompanionBond.XpRpc, RPC_Xp);
                _nview.Register<Vector3>(RecallRpc, RPC_Recall);
                _nview.Register<Vector3>(StableRpc, RPC_Stable);
                _nview.Register<Vector3, string>(SummonRpc, RPC_Summon);

                // The lambda reads the MountAttack property at call time rather than binding a
                // method at registration.
                _nview.Register<Vector3, bool>(MountAttack.AttackRpc, (s, l, sp) => MountAttack.RPC_Attack(s, l, sp));
                _nview.Register<string, Vector3, Quaternion, float>(MountAttack.FxRpc, MountAttack.RPC_Fx);
                _nview.Register(CompanionPeck.PeckRpc, s => Peck.RPC_Peck(s));
                // Creatures without a saddle have no Riding, so jumps sent to them are dropped.
                _nview.Register<float>(CompanionRiding.JumpRpc, (s, f) => { if (Riding != null) Riding.RPC_Jump(s, f); });
            }
        }

        private void Start()
        {
            // Runs only when the creature has a saddle, either its own or a built one.
            if (!enabled || _tameable.m_saddle == null || !_nview.IsValid()) return;
            var functions = _nview.m_functions;
            // Register hashes names the same way, so this lookup skips any handler already in the
            // view's table.
            if (!functions.ContainsKey("AddSaddle".GetStableHashCode()))
                _nview.Register("AddSaddle", _tameable.RPC_AddSaddle);
            if (!functions.ContainsKey("SetSaddle".GetStableHashCode()))
                _nview.Register<bool>("SetSaddle", _tameable.RPC_SetSaddle);
            // Pushes the current HaveSaddle answer through SetSaddle once at start.
            _tameable.SetSaddle(_tameable.HaveSaddle());
        }

        /// <summary>
        /// Asks SaddleFactory for a rift saddle sized for this species. Nothing changes when it
        /// returns null.
        /// </summary>
        private void BuildSaddle()
        {
            var sadle = SaddleFactory.Build(transform, _species);
            if (sadle == null) return;
            _tameable.m_saddle = sadle; // before Start runs
            _riftSaddle = sadle.transform;
            // Records the species fit version so Update does not refit straight away.
            _fitVersion = _species.FitVersion;
        }

        /// <summary>
        /// Records the visual and root scales it fitted at, so Update can notice later growth. The
        /// log flag is true only on the first fit for each prefab.
        /// </summary>
        private void FitSaddle()
        {
            if (_riftSaddle == null) return;
            _fitVersion = _species.FitVersion;
            _refit = false;
            _fittedVisualScale = VisualScale();
            _fittedRootScale = transform.localScale.x;
            SaddleFactory.Fit(transform, _riftSaddle, _species, LoggedFits.Add(_species.Prefab));
        }

        private float VisualScale()
        {
            // Reads the x scale of the LevelEffects transform, which is 1 when there is none.
            return _levelEffects != null ? _levelEffects.transform.localScale.x : 1f;
        }

        // ------------------------------------------------------- owner bookkeeping

        private void Update()
        {
            // Per-frame order: the bind timeout first, then appearance, then helpers while bound.
            // Owner-only work comes last, after the non-owner early return.
            if (!_nview.IsValid()) return;

            // Runs before the bound check because a bind is awaited while the creature is still
            // unbound.
            UpdateBindWait();

            bool bound = IsBound;
            // Every client dresses or undresses itself as soon as it sees the bound flag change.
            if (bound != _dressed)
            {
                if (bound) Dress(); else Undress();
            }

            if (!bound) return;

            UpdateGesture();
            UpdateHomeRefresh(Time.deltaTime);
            if (Riding != null) Riding.Update();
            Breath.Update(Time.deltaTime);
            Peck.Update(Time.deltaTime);
            MountAttack.Update();
            if (_trample != null) _trample.Update();

            // Re-applied every frame while breath is enabled. Undress restores the prefab values
            // captured in Awake.
            if (_ai != null && Breath.Enabled)
            {
                _ai.m_afraidOfFire = false;
                _ai.m_avoidFire = false;
            }

            // Refit after a level, a species fit change, or a change in body scale.
            if (_refit || _fitVersion != _species.FitVersion
                || (_riftSaddle != null && !Mathf.Approximately(VisualScale(), _fittedVisualScale))
                || (_riftSaddle != null && !Mathf.Approximately(transform.localScale.x, _fittedRootScale)))
            {
                // ApplySize runs first because the fit reads the new body scale.
                ApplySize();
                // With no rift saddle there is nothing to fit, but the flags still clear so the
                // branch does not repeat every frame.
                if (_riftSaddle != null) FitSaddle(); else { _fitVersion = _species.FitVersion; _refit = false; }
            }

            // Every client refreshes once a second so the hover, riding stamina and follow checks
            // read current food values.
            _cacheTimer -= Time.deltaTime;
            if (_cacheTimer <= 0f)
            {
                _cacheTimer = 1f;
                RefreshFoodCache();
                CompanionFollow.Check(this, _nview.GetZDO());
            }

            if (!_nview.IsOwner())
            {
                // Dropping the last position means that when this client becomes owner, its first
                // tick counts no step.
                _hasLastPos = false;
                return;
            }

            // Accumulated frame time triggers OwnerTick once per full second. OwnerTick always
            // receives exactly TickInterval.
            _tickTimer += Time.deltaTime;
            if (_tickTimer < TickInterval) return;
            _tickTimer = 0f;

            OwnerTick(TickInterval);
        }

        /// <summary>Whether a rift saddle binds this creature to a player.</summary>
        internal bool IsBound
        {
            // Reads the bound flag straight from the ZDO, so every client agrees. It is false when
            // the view is missing or invalid.
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(CompanionKeys.Bound, false); }
        }

        internal bool IsOwnedBy(Player player)
        {
            // A stored id of 0 means no id. With an id present, a player with the same name but
            // another id is refused.
            if (player == null || !_nview.IsValid()) return false;
            var zdo = _nview.GetZDO();
            long id = zdo.GetLong(CompanionKeys.BondedToId, 0L);
            if (id != 0L)
            {
                return player.GetPlayerID() == id;
            }
            // A pet bound before ids were stored is matched by name.
            return zdo.GetString(CompanionKeys.BondedTo, "") == player.GetPlayerName();
        }

        internal string OwnerName
        {
            // Empty when the view is invalid or no bond has been written.
            get { return _nview.IsValid() ? _nview.GetZDO().GetString(CompanionKeys.BondedTo, "") : ""; }
        }

        /// <summary>
        /// Uses one message for an unknown owner and another that names the owner.
        /// </summary>
        internal void RefuseStranger(Player player)
        {
            if (player == null) return;
            string owner = OwnerName;
            player.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(owner)
                ? DisplayName + " $riftmagic_pet_notyours_anyone"
                : DisplayName + " $riftmagic_pet_notyours " + owner + ".");
        }

        /// <summary>Hand on the head: the pet effect and message, at most once a second.</summary>
        internal bool PetBy(Player player)
        {
            // Shares the tameable's own m_lastPetTime, so anything else that pets it counts toward
            // the same cool-down.
            if (Time.time - _tameable.m_lastPetTime <= 1f)
            {
                return false;
            }
            _tameable.m_lastPetTime = Time.time;
            _tameable.m_petEffect.Create(transform.position, transform.rotation);
            player.Message(MessageHud.MessageType.Center, DisplayName + " " + _tameable.m_tameText);
            return true;
        }

        internal bool HasName
        {
            get { return _nview.IsValid() && _nview.GetZDO().GetString(ZDOVars.s_tamedName, "").Length > 0; }
        }

        internal CompanionStance Stance
        {
            // The stored int is cast as is. A missing key or an invalid view reads as Aggressive.
            get { return _nview.IsValid() ? (CompanionStance)_nview.GetZDO().GetInt(CompanionKeys.Stance, 0) : CompanionStance.Aggressive; }
        }

        internal bool IsResting
        {
            get { return _nview.IsValid() && _nview.GetZDO().GetBool(CompanionKeys.Resting, false); }
        }

        internal string DisplayName
        {
            get { return _tameable.GetHoverName(); }
        }

        /// <summary>The species' title, or an empty string.</summary>
        internal string Title
        {
            get { return _species == null ? "" : _species.TitleText; }
        }

        internal string Flavor
        {
            get
            {
                if (_species == null) return "";
                // An unstarred creature shows FlavorNoStars when its species defines one;
                // otherwise it shows FlavorText.
                return Stars == 0 && _species.FlavorNoStars.Length > 0 ? _species.FlavorNoStars : _species.FlavorText;
            }
        }

        /// <summary>The vanilla star count, one less than the level it is written at.</summary>
        internal int Stars
        {
            // Level 1 gives 0 stars and level 3 gives 2. A level at or below 1 also gives 0.
            get { return Mathf.Max(0, _character.GetLevel() - 1); }
        }

        /// <summary>May the bonded player ride it? Some species need a number of stars first.</summary>
        internal bool CanBeRidden
        {
            // True when no species data exists. For example, with RideMinStars 2 a level-2
            // creature (1 star) cannot be ridden yet.
            get { return _species == null || Stars >= _species.RideMinStars; }
        }

        // ------------------------------------------------------------------ saddling

        /// <summary>A saddle item in hand: checks it, then asks the server whether it may bind.</summary>
        internal bool ApplySaddle(Player player, ItemDrop.ItemData item)
        {
            // Always returns true, so the use is consumed even when refused. A seal skips the tame
            // and name checks because RPC_Bind tames it.
            bool isSeal = SealMount.IsSeal(_species.Prefab);
            if (!_tameable.IsTamed() && !isSeal)
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_pet_needtame");
                return true;
            }
            if (RiftConfig.PetRequireName.Value && !HasName && !isSeal)
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_pet_needname");
                return true;
            }
            if (IsBound)
            {
                player.Message(MessageHud.MessageType.Center, DisplayName + " $riftmagic_pet_already");
                return true;
            }
            // A vanilla saddle already on means the slot is taken, so binding is refused.
            if (_tameable.HaveSaddle())
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_pet_removesaddle");
                return true;
            }
            if (_tameable.m_saddle == null)
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_pet_cannot");
                return true;
            }
            var entry = SaddleCatalog.Of(item);
            if (!SaddleCatalog.Fits(entry, _species.Prefab))
            {
                player.Message(MessageHud.MessageType.Center, "$riftmagic_saddle_wrongspecies " + entry.Token + ".");
                return true;
            }
            // The newest item is remembered even while waiting, so CompleteBind prefers the saddle
            // that was last offered.
            _bindSaddle = item;
            if (_bindPlayer != null && Time.time - _bindAsked < BindAnswerTimeout)
            {
                return true; // already asked; waiting
            }
            _bindPlayer = player;
            _bindAsked = Time.time;
            // The server's reply comes back through OnBindAnswer. If none arrives, UpdateBindWait
            // answers after the timeout.
            CompanionStable.RequestBind(player, _nview.GetZDO().m_uid, Utils.GetPrefabName(gameObject));
            return true;
        }

        /// <summary>What IS on this one: its saddle prefab and its tier.</summary>
        internal string SaddlePrefab
        {
            get
            {
                // Both an invalid view and an unset key read as the default rift saddle.
                if (!_nview.IsValid()) return "RM_RiftSaddle";
                string v = _nview.GetZDO().GetString(CompanionKeys.Saddle, "");
                return string.IsNullOrEmpty(v) ? "RM_RiftSaddle" : v;
            }
        }

        internal int SaddleQuality
        {
            // Always at least 1, even if a lower value was stored.
            get { return _nview.IsValid() ? Mathf.Max(1, _nview.GetZDO().GetInt(CompanionKeys.SaddleQuality, 1)) : 1; }
        }

        internal string SaddleName
        {
            get
            {
                // An unknown prefab falls back to the universal entry. For example, quality 3
                // gives 2 levels and shows the token with "+2".
                var entry = SaddleCatalog.ByName(SaddlePrefab) ?? SaddleCatalog.Universal;
                int levels = SaddleLevels;
                return levels > 0 ? entry.Token + " +" + levels : entry.Token;
            }
        }

        /// <summary>Levels above the base saddle quality, 0 to 3.</summary>
        internal int SaddleLevels
        {
            // Quality 1 gives 0 and quality 4 gives 3. Anything higher still gives 3.
            get { return Mathf.Clamp(SaddleQuality - 1, 0, 3); }
        }

        /// <summary>Riding's own magnitudes: base stamina, base regen, base drain.</summary>
        internal float SaddleRidingBonus
        {
            // For example, with 2 levels and PetQualityRiding at 0.1 this is 1.2. A negative
            // config value counts as 0.
            get { return 1f + SaddleLevels * Mathf.Max(0f, RiftConfig.PetQualityRiding.Value); }
        }

        // ------------------------------------------------------------------ binding

        internal void OnBindAnswer(bool allowed, string existingName)
        {
            // Clears the pending request first. Only the local player who asked goes on, because
            // CompleteBind uses that player's inventory.
            var player = _bindPlayer;
            _bindPlayer = null;
            if (player == null || player != Player.m_localPlayer) return;

            if (!allowed)
            {
                // The refusal names the player's existing companion if known, and otherwise uses
                // "a" or "an" with this species' title.
                string held = string.IsNullOrEmpty(existingName)
                    ? Article(Title) + " " + Title
                    : existingName + " the " + Title;
                player.Message(MessageHud.MessageType.Center, "$riftmagic_pet_haveone " + held + ".");
                return;
            }
            CompleteBind(player);
        }

        private void UpdateBindWait()
        {
            // A server without the mod never answers, which would otherwise
            // leave the tamer waiting until the world closed.
            if (_bindPlayer != null && Time.time - _bindAsked >= BindAnswerTimeout)
            {
                // The bind is completed as if the server had allowed it.
                Jotunn.Logger.LogWarning("The server did not answer a rift bond check (is Rift Magic installed there?); binding without it.");
                OnBindAnswer(true, "");
            }
        }

        private void CompleteBind(Player player)
        {
            // Stops if the creature was bound or saddled while the answer was pending.
            if (IsBound || _tameable.HaveSaddle()) return;
            var inventory = player.GetInventory();
            // Uses the remembered item if the inventory still holds it. Otherwise it uses the
            // first carried saddle that fits this species, and does nothing if there is none.
            var item = _bindSaddle != null && inventory.ContainsItem(_bindSaddle)
                ? _bindSaddle
                : inventory.GetAllItems().FirstOrDefault(i =>
                      SaddleCatalog.Fits(SaddleCatalog.Of(i), _species.Prefab));
            _bindSaddle = null;
            if (item == null) return;
            var entry = SaddleCatalog.Of(item);
            inventory.RemoveOneItem(item);
            // The home point is sent before the bind, so the owner has it as the creature becomes
            // bound.
            PushHome(player);
            // The saddle prefab and quality come from the consumed item. An item with no catalog
            // entry is recorded as the default rift saddle.
            _nview.InvokeRPC("RM_PetBind", player.GetPlayerName(), player.GetPlayerID(),
                entry != null ? entry.Prefab : "RM_RiftSaddle", item.m_quality);

            string text;
            if (_species.BindMessage.Length > 0)
            {
                // A species bind message replaces the default text, with {name} swapped for the
                // display name.
                text = _species.BindMessage.Replace("{name}", DisplayName);
            }
            else
            {
                text = DisplayName + " $riftmagic_pet_bound";
                if (!string.IsNullOrEmpty(Title))
                {
                    text += " " + Article(Title) + " " + Title + ".";
                }
                if (!string.IsNullOrEmpty(Flavor))
                {
                    text += "\n<i>" + Flavor + "</i>";
                }
            }

            if (player == Player.m_localPlayer)
            {
                // The local player gets a message that lingers for 6 seconds; any other player
                // gets a center message.
                LingeringMessage.Show(text, 6f);
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        private void RPC_Bind(long sender, string playerName, long playerId, string saddlePrefab, int quality)
        {
            // Only the owner writes the ZDO. A second bind against a bound ZDO is ignored, so the
            // first one wins.
            if (!_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            if (zdo.GetBool(CompanionKeys.Bound, false)) return;

            // A seal may be bound while still wild; binding tames it.
            if (!_character.IsTamed() && _ai != null && SealMount.IsSeal(_species.Prefab))
            {
                _ai.MakeTame();
            }

            zdo.Set(CompanionKeys.Bound, true);
            zdo.Set(CompanionKeys.BondedTo, playerName);
            zdo.Set(CompanionKeys.BondedToId, playerId);
            zdo.Set(CompanionKeys.Saddle, saddlePrefab);
            // Quality is clamped to 1 through 4, which maps to SaddleLevels 0 through 3.
            zdo.Set(CompanionKeys.SaddleQuality, Mathf.Clamp(quality, 1, 4), false);
            // Also sets the vanilla saddle flag and tells every client to show the saddle.
            zdo.Set(ZDOVars.s_haveSaddleHash, true);
            _nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        }

        internal void OnSaddleRemoved()
        {
            // Only the owner clears the flag. Other clients undress when Update sees the flag turn
            // false.
            if (_nview.IsValid() && _nview.IsOwner())
            {
                _nview.GetZDO().Set(CompanionKeys.Bound, false);
            }
        }

        // ------------------------------------------------------------------ appearance

        private void Dress()
        {
            _dressed = true;
            // Captured before ApplySize so the natural scale, not an already grown one, becomes
            // the base.
            _baseScale = NaturalScale();
            // Whether the game carries this body's scale: decides who writes the
            // size (owner only when it does, both when it does not).
            var sync = GetComponent<ZSyncTransform>();
            _scaleSynced = sync != null && sync.m_syncScale;
            if (LoggedScaleSync.Add(_species.Prefab))
            {
                Jotunn.Logger.LogInfo(string.Format(
                    "Rift companion {0}: natural scale {1:0.###}, scale synced by the game: {2}.",
                    _species.Prefab, _baseScale.x, _scaleSynced));
            }
            ApplySize();
            _eyes = CompanionEyes.Attach(transform, _species, _bodyRadius);
            // While bound, any creature takes commands. Undress restores the prefab's own setting.
            _tameable.m_commandable = true;
            FitSaddle();
            if (_hasOwnSaddle)
            {
                _ownSaddleLook = SaddleFactory.DressOwnSaddle(transform, _tameable.m_saddle, _species.Prefab);
            }
            RefreshFoodCache();
            // The owner ticks at once so the effect, health buff and multipliers apply without
            // waiting a second. A dt of 0 does not advance regen.
            if (_nview.IsOwner()) OwnerTick(0f);
        }

        private void ApplySize()
        {
            // The factor comes from the species and folds in the vanilla star growth.
            float scale = _species.RootScale(_character.GetLevel(), VanillaStarScale(), _hasOwnSaddle);
            if (!_scaleSynced || _nview.IsOwner())
            {
                // When the game syncs scale, only the owner writes it and the sync carries it to
                // the others; when it does not, each client writes its own.
                transform.localScale = _baseScale * scale;
            }

            // Use range follows size only for the rift saddle built here; a
            // creature's own saddle keeps its range. Applied to the instance's
            // own copy; the shared asset stays untouched.
            var sadle = _tameable.m_saddle;
            if (_hasOwnSaddle || sadle == null) return;
            if (_baseUseRange < 0f) _baseUseRange = sadle.m_maxUseRange;
            // For example, a base range of 2 at scale 3 becomes 2 × max(1, 3/1.5) = 4. At scale 1
            // or below 1.5 it stays 2.
            sadle.m_maxUseRange = _baseUseRange * Mathf.Max(1f, scale / ReferenceSize);
        }

        /// <summary>For each vanilla star, the factor that star grows the body by.</summary>
        private float VanillaStarScale()
        {
            // Returns 1 for level 1 or below, or when fewer level setups exist than stars.
            int level = _character.GetLevel();
            if (_levelEffects == null || level <= 1 || _levelEffects.m_levelSetups.Count < level - 1)
            {
                return 1f;
            }
            // Vanilla's star scale is nested inside the breed's own scale, so
            // the breed's factor is divided out here.
            float breed = 1f;
            if (CompanionRig.StarScaler(transform, CompanionRig.Prefab(transform),
                    out Transform star, out Transform anchor))
            {
                breed = Mathf.Max(0.01f, anchor.localScale.x);
            }
            // Star n uses setup n-1, so level 2 reads index 0. For example, a setup scale of 1.2
            // with an anchor at 0.8 gives 1.5, never below 0.01.
            return Mathf.Max(0.01f, _levelEffects.m_levelSetups[level - 2].m_scale / breed);
        }

        private Vector3 NaturalScale()
        {
            // Takes the registered prefab's local scale, or Vector3.one when there is no scene or
            // no prefab with this name.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
            return prefab != null ? prefab.transform.localScale : Vector3.one;
        }

        private void Undress()
        {
            _dressed = false;
            // The same ownership rule as ApplySize decides who writes the scale back.
            if (!_scaleSynced || _nview.IsOwner())
            {
                transform.localScale = _baseScale;
            }
            if (_eyes != null)
            {
                Destroy(_eyes);
            }
            _tameable.m_commandable = _prefabCommandable;
            if (_ai != null)
            {
                _ai.m_afraidOfFire = _prefabAfraidOfFire;
                _ai.m_avoidFire = _prefabAvoidFire;
            }
            SaddleFactory.UndressOwnSaddle(_ownSaddleLook);
            _ownSaddleLook = null;
            if (_trample != null) _trample.Restore();
            if (Riding != null) Riding.Release();

            // Everything below changes shared state, so only the owner does it.
            if (!_nview.IsOwner()) return;
            _character.GetSEMan().RemoveStatusEffect(EffectHash, true);
            // Drops the food and saddle health buff back to the unbuffed base.
            _character.SetMaxHealth(BaseMaxHealth(_character));
            _nview.GetZDO().Set(CompanionKeys.Resting, false);
            // A prefab that is not normally commandable also stops following and clears the follow
            // name.
            if (!_prefabCommandable)
            {
                if (_ai != null) _ai.SetFollowTarget(null);
                _nview.GetZDO().Set(ZDOVars.s_follow, "");
            }
        }

        // ------------------------------------------------------------------ owner tick

        private void OwnerTick(float dt)
        {
            // Owner-only work, in order: saddle migration, effect, food expiry, multipliers, max
            // health, regen, rest, then travel XP.
            var zdo = _nview.GetZDO();

            // Migration: pets bound before the saddle moved to the ZDO still
            // carry it on the component, and nothing else ever writes the flag.
            if (!zdo.GetBool(ZDOVars.s_haveSaddleHash, false) && _tameable.m_saddle != null)
            {
                zdo.Set(ZDOVars.s_haveSaddleHash, true);
                _nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
            }

            EnsureEffect();
            long now = CompanionFood.Now;
            var food = CompanionFood.Load(zdo);
            // Saves only when expired meals were actually removed.
            if (food.PruneExpired(now)) food.Save(zdo);
            ComputeMultipliers(food, now);
            float maxHealth = BuffedMaxHealth(_character, food, now);
            // Differences of 0.5 or less are left alone, so max health is not rewritten every
            // tick.
            if (Mathf.Abs(maxHealth - _character.GetMaxHealth()) > 0.5f)
            {
                _character.SetMaxHealth(maxHealth);
            }

            // Calls with dt 0 from Dress and RPC_Feed do not advance this timer.
            _regenTimer += dt;
            if (_regenTimer >= RegenInterval)
            {
                _regenTimer = 0f;
                float regen = food.Regen();
                // The food regen is applied only when positive and when health is below max.
                if (regen > 0f && _character.GetHealth() < _character.GetMaxHealth())
                {
                    _character.Heal(regen, true);
                }
            }

            RestTick(zdo, now);
            TravelTick();
        }

        private void EnsureEffect()
        {
            var sem = _character.GetSEMan();
            // Adds the effect only when it is missing, so the once-a-second call is cheap.
            if (sem == null || sem.HaveStatusEffect(EffectHash)) return;
            if (_effectPrototype == null)
            {
                _effectPrototype = ScriptableObject.CreateInstance<SE_RiftCompanion>();
                _effectPrototype.name = SE_RiftCompanion.EffectName;
            }
            sem.AddStatusEffect(_effectPrototype);
        }

        private void ComputeMultipliers(CompanionFood food, long now)
        {
            // For example, PetAttack 1, 2 tiers at 0.1 and 20 eitr at 0.01 give (1 + 0.2) × (1 +
            // 0.2) = 1.44.
            float eitr = food.Eitr(now);
            int tier = SaddleLevels;
            AttackMultiplier = (RiftConfig.PetAttack.Value + tier * Mathf.Max(0f, RiftConfig.PetQualityAttack.Value))
                * (1f + eitr * RiftConfig.PetFoodEitrToAttack.Value);
            // Eitr guard is capped at half and saddle protection is clamped to 0 through 1. With 1
            // × (1 − 0.2) × (1 − 0.2) = 0.64, the hover shows +36% defense.
            float guard = Mathf.Min(0.5f, eitr * RiftConfig.PetFoodEitrToDefense.Value);
            float protection = Mathf.Clamp01(tier * Mathf.Max(0f, RiftConfig.PetQualityDefense.Value));
            DamageTakenMultiplier = RiftConfig.PetDamageTaken.Value * (1f - guard) * (1f - protection);
        }

        private void RefreshFoodCache()
        {
            // Runs on every client from Update. Only the owner saves food; this just reads it.
            if (!_nview.IsValid()) return;
            long now = CompanionFood.Now;
            var food = CompanionFood.Load(_nview.GetZDO());
            ComputeMultipliers(food, now);
            _foodStamina = food.Stamina(now);

            // Shown to whoever reads the hover text, so kept current: the
            // hover lives on this same component and reads these values.
            FoodEitr = food.Eitr(now);
            // Counts the maximum eitr only from meals with remaining time and known item data.
            FoodEitrMax = food.Slots.Where(s => s.Shared != null && CompanionFood.Remaining(s, now) > 0f)
                .Sum(s => s.Shared.m_foodEitr);
        }

        /// <summary>Eitr from its food: what it has now, and its maximum.</summary>
        internal float FoodEitr { get; private set; }
        internal float FoodEitrMax { get; private set; }

        /// <summary>
        /// For example, saddle base 100, 2 stars at 0.1, 1 level at 0.2 and 30 food stamina at 0.5
        /// give 100 × 1.4 + 15 = 155.
        /// </summary>
        internal float RidingStamina(float saddleBase)
        {
            int stars = Mathf.Max(0, _character.GetLevel() - 1);
            return saddleBase * (1f + stars * Mathf.Max(0f, RiftConfig.PetStaminaPerStar.Value)
                                    + SaddleLevels * Mathf.Max(0f, RiftConfig.PetQualityStamina.Value))
                   + _foodStamina * Mathf.Max(0f, RiftConfig.PetFoodStaminaToRiding.Value);
        }

        private bool RiderModsFresh
        {
            // Fresh when an RPC_Rider arrived less than 2 seconds ago.
            get { return Time.time - _riderModsTime < RiderModsLifetime; }
        }

        internal float RiderRunDrain
        {
            // A stale value reads as 1, meaning no change from the rider's gear; the two getters
            // below do the same.
            get { return RiderModsFresh ? _riderRun : 1f; }
        }

        internal float RiderSwimDrain
        {
            get { return RiderModsFresh ? _riderSwim : 1f; }
        }

        internal float RiderRegen
        {
            get { return RiderModsFresh ? _riderRegen : 1f; }
        }

        internal float FoodRegenMultiplier
        {
            // For example, 20 food stamina at 0.05 gives a multiplier of 2. A negative config
            // value counts as 0.
            get { return 1f + _foodStamina * Mathf.Max(0f, RiftConfig.PetFoodStaminaToRegen.Value); }
        }

        /// <summary>
        /// The rider's gear, asked by the same modifier chain the game asks:
        /// run, swim and regen. The rider's own client is the only one that
        /// holds their SEMan, so this travels.
        /// </summary>
        internal void SendRiderModifiers(Player rider)
        {
            // Throttled to one send every 0.5 s. The throttle time is set before the SEMan check.
            if (rider == null || !_nview.IsValid() || Time.time < _nextRiderSend) return;
            _nextRiderSend = Time.time + RiderModsInterval;

            var sem = rider.GetSEMan();
            if (sem == null) return;

            // Each ratio starts at 1 and comes back scaled by the rider's effects. Negative
            // results are sent as 0.
            float run = 1f;
            sem.ModifyRunStaminaDrain(1f, ref run, rider.transform.forward, true);
            float swim = 1f;
            sem.ModifySwimStaminaUsage(1f, ref swim, true);
            float regen = 1f;
            sem.ModifyStaminaRegen(ref regen);

            _nview.InvokeRPC("RM_PetRider", Mathf.Max(0f, run), Mathf.Max(0f, swim), Mathf.Max(0f, regen));
        }

        private void RPC_Rider(long sender, float run, float swim, float regen)
        {
            // Only the owner keeps the rider's ratios, with a timestamp that makes them fresh for
            // 2 seconds.
            if (!_nview.IsOwner()) return;
            _riderRun = run;
            _riderSwim = swim;
            _riderRegen = regen;
            _riderModsTime = Time.time;
        }

        internal static float BaseMaxHealth(Character character)
        {
            // For example, base health 200 at level 3 gives 600.
            return character.GetMaxHealthBase() * character.GetLevel();
        }

        internal static float BuffedMaxHealth(Character character, CompanionFood food, long now)
        {
            // A character without this component counts as saddle tier 0.
            var self = character != null ? character.GetComponent<RiftCompanion>() : null;
            int tier = self != null ? self.SaddleLevels : 0;
            // For example, 600 × (PetHealth 1 + 2 tiers × 0.25) + 50 food health = 950. The health
            // config value is floored at 0.1.
            float multiplier = Mathf.Max(0.1f, RiftConfig.PetHealth.Value)
                + tier * Mathf.Max(0f, RiftConfig.PetQualityHealth.Value);
            return BaseMaxHealth(character) * multiplier + food.Health(now);
        }

        // ------------------------------------------------------------------ resting

        private void RestTick(ZDO zdo, long now)
        {
            // The rested flag is written only when it changes.
            bool rested = IsRestedNow(zdo, now);
            bool wasRested = zdo.GetBool(CompanionKeys.Rested, false);
            if (rested != wasRested)
            {
                zdo.Set(CompanionKeys.Rested, rested);
            }

            bool resting = zdo.GetBool(CompanionKeys.Resting, false);
            long last = zdo.GetLong(CompanionKeys.RestTick, now);
            // The timestamp advances every tick, even when no healing happens, so a rest heals
            // only for the time since the last tick.
            zdo.Set(CompanionKeys.RestTick, now);
            if (!resting && !rested) return;

            // For example, a max of 500 at 0.02 per minute, tripled when rested, heals 500 × 0.06
            // / 60 = 0.5 per second. The heal is capped at the missing health.
            float seconds = (float)((now - last) / (double)TimeSpan.TicksPerSecond);
            if (seconds <= 0f) return;

            float maxHealth = _character.GetMaxHealth();
            float missing = maxHealth - _character.GetHealth();
            if (missing <= 0f) return;

            float fraction = Mathf.Max(0f, RiftConfig.PetRestHealPerMinute.Value);
            if (rested)
            {
                fraction *= Mathf.Max(1f, RiftConfig.PetRestedHealMultiplier.Value);
            }
            float heal = maxHealth * fraction / 60f * seconds;
            _character.Heal(Mathf.Min(heal, missing), false);
        }

        private bool IsRestedNow(ZDO zdo, long now)
        {
            // Being ridden or following someone counts as not idle.
            bool ridden = (_tameable != null && _tameable.HaveRider())
                || (_ai != null && _ai.GetFollowTarget() != null);

            // The idle clock restarts while ridden and is set on the first call. An unridden
            // companion keeps its first idle time.
            if (ridden || zdo.GetLong(CompanionKeys.IdleSince, 0L) == 0L)
            {
                zdo.Set(CompanionKeys.IdleSince, now);
            }
            if (ridden) return false;

            // A serpent needs no home: it is rested after the configured minutes of idle time.
            if (SerpentWater.IsSerpent(gameObject))
            {
                return (now - zdo.GetLong(CompanionKeys.IdleSince, now)) / (double)TimeSpan.TicksPerMinute
                    >= Mathf.Max(0f, RiftConfig.SerpentRestedAfterMinutes.Value);
            }
            if (!zdo.GetBool(CompanionKeys.HasHome, false)) return false;
            var home = zdo.GetVec3(CompanionKeys.Home, transform.position);
            // Other companions are rested only near a stored home, measured flat on XZ, with a
            // range of at least 1 m.
            return Utils.DistanceXZ(home, transform.position) <= Mathf.Max(1f, RiftConfig.PetRestedHomeRange.Value);
        }

        // ------------------------------------------------------------------ bonding

        private void TravelTick()
        {
            // Height is dropped so climbing and falling earn nothing.
            var pos = transform.position;
            pos.y = 0f;
            if (_hasLastPos)
            {
                float step = Vector3.Distance(pos, _lastPos);
                // A step of 40 m or more, such as a jump after a teleport, earns nothing. Steps
                // made away from a player earn nothing either.
                if (step < MaxStepPerTick && IsWithPlayer())
                {
                    AddXp(step * RiftConfig.BondXpPerMeter.Value);
                }
            }
            _lastPos = pos;
            _hasLastPos = true;
        }

        private bool IsWithPlayer()
        {
            // Being ridden counts as together; otherwise it must follow a player within 60 m.
            if (_tameable.HaveRider()) return true;
            if (_ai == null) return false;
            var target = _ai.GetFollowTarget();
            return target != null && target.GetComponent<Player>() != null
                && Vector3.Distance(target.transform.position, transform.position) < TogetherRange;
        }

        private void AddXp(float amount)
        {
            // Only a bound companion gains XP. At the level cap the amount is discarded.
            if (amount <= 0f || !IsBound) return;
            var zdo = _nview.GetZDO();
            int level = _character.GetLevel();
            int cap = CompanionBond.MaxLevel;
            if (level >= cap) return;
            float xp = zdo.GetFloat(CompanionKeys.Xp, 0f) + amount;
            // Overflow carries across levels. For example, if Threshold(2) is 100, then 80 + 50 XP
            // at level 2 reaches level 3 with 30 left.
            while (level < cap && xp >= CompanionBond.Threshold(level))
            {
                xp -= CompanionBond.Threshold(level);
                level += 1;
                LevelUp(level);
            }
            // At the cap the stored XP resets to 0.
            zdo.Set(CompanionKeys.Xp, level >= cap ? 0f : xp);
        }

        private void LevelUp(int level)
        {
            // Vanilla's own entry point for a creature's level.
            _character.SetLevel(level);
            // Every level-up restores full health, using the max that the new level allows.
            _character.SetHealth(_character.GetMaxHealth());
            CompanionBond.BroadcastLevelUp(_character.GetZDOID(), level);
            Jotunn.Logger.LogInfo($"Rift companion '{DisplayName}' reached level {level} ({level - 1} stars).");
        }

        /// <summary>Console verb: give it stars directly (and so its new body).</summary>
        internal void SetStarsForTesting(int level)
        {
            // Clears XP so progress starts fresh at the forced level.
            _character.SetLevel(level);
            _character.SetHealth(_character.GetMaxHealth());
            _nview.GetZDO().Set(CompanionKeys.Xp, 0f);
            // A level below 2 carries no vanilla set, so the body has to be
            // restored here, whatever dressing left it at.
            if (level <= 1 && _levelEffects != null
                && CompanionRig.StarScaler(transform, CompanionRig.Prefab(transform),
                        out Transform star, out Transform anchor))
            {
                star.localScale = anchor.localScale;
            }
            _refit = true;
        }

        private void RPC_Xp(long sender, float amount)
        {
            // Only the owner applies XP sent by others.
            if (_nview.IsOwner()) AddXp(amount);
        }

        // ------------------------------------------------------------------ rescue

        /// <summary>True when it was let go; the caller destroys it.</summary>
        internal bool TryRescue()
        {
            // Only the owner may rescue; any other client gets false and leaves the creature
            // alone.
            if (!_nview.IsValid() || !_nview.IsOwner()) return false;
            var zdo = _nview.GetZDO();
            var position = transform.position;

            // The creature goes to its stored home, or stays where it is when it has none.
            Vector3 safe = zdo.GetBool(CompanionKeys.HasHome, false)
                ? zdo.GetVec3(CompanionKeys.Home, position)
                : position;

            _character.GetSEMan().RemoveAllStatusEffects(true);
            _character.SetHealth(Mathf.Max(1f, _character.GetMaxHealth() * RescueHealthFraction));
            if (_ai != null)
            {
                _ai.m_targetCreature = null;
                _ai.SetAlerted(false);
                _ai.SetFollowTarget(null);
            }
            zdo.Set(ZDOVars.s_follow, "");
            // Marked resting with a fresh RestTick, so rest healing counts from the rescue and not
            // from an older tick.
            zdo.Set(CompanionKeys.Resting, true);
            zdo.Set(CompanionKeys.RestTick, CompanionFood.Now);
            RiftTeleport(position, safe);

            // Runs after the teleport, so the patrol point is the new position.
            if (_ai != null) _ai.SetPatrolPoint();
            // Only a local player within 60 m of where it was rescued from sees the message.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, position) < TogetherRange)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    DisplayName + " $riftmagic_pet_rescued");
            }
            Jotunn.Logger.LogInfo($"Rift companion '{DisplayName}' rescued from {position} to {safe}.");
            return true;
        }

        /// <summary>
        /// Moves the transform, the rigidbody and the ZDO in one, so neither
        /// Move nor the sync puts the body back. A serpent is redirected
        /// toward water first.
        /// </summary>
        private void RiftTeleport(Vector3 from, Vector3 to, bool fx = true)
        {
            // The serpent redirect runs before the effect, so the pillar ends where the body
            // lands.
            if (SerpentWater.IsSerpent(gameObject))
            {
                to = SerpentWater.Redirect(from, to);
            }
            if (fx)
            {
                RiftMagic.Visuals.RiftFx.Broadcast(from, to, PillarRadius(gameObject));
            }

            // Transform, rigidbody and ZDO are all set. Velocity is zeroed so momentum does not
            // carry the body off.
            transform.position = to;
            if (_character.m_body != null)
            {
                _character.m_body.position = to;
                _character.m_body.linearVelocity = Vector3.zero;
            }
            _nview.GetZDO().SetPosition(to);
            // The jump counts as no travelled step for XP.
            _hasLastPos = false;
        }

        /// <summary>A pillar as broad as the creature standing in it: its body
        /// and its body's grown size. An object outside a live scene uses the
        /// configured size.</summary>
        internal static float PillarRadius(GameObject creature)
        {
            // For example, radius 0.5 at scale 2 gives 2.2, and radius 0.4 at scale 1 gives 0.88,
            // which is raised to 1.5.
            var body = creature != null ? creature.GetComponent<CapsuleCollider>() : null;
            float bodyRadius = body != null ? body.radius : 0.4f;
            float grown = creature != null && creature.scene.IsValid()
                ? creature.transform.lossyScale.x : RiftConfig.PetSize.Value;
            return Mathf.Max(ReferenceSize, bodyRadius * grown * 2.2f);
        }

        // ------------------------------------------------------------------ teleport receiving

        private void RPC_Recall(long sender, Vector3 target)
        {
            // Only the owner acts, and only for a bound companion.
            if (!_nview.IsOwner() || !IsBound) return;
            RiftTeleport(transform.position, target);
            if (_ai != null) _ai.StopMoving();
            Jotunn.Logger.LogInfo($"Rift companion '{DisplayName}' pulled through the rift to its player.");
        }

        private void RPC_Summon(long sender, Vector3 target, string playerName)
        {
            if (!_nview.IsOwner() || !IsBound) return;
            var zdo = _nview.GetZDO();
            // Ends any rest, sets the follow name and restarts the follow clock before the
            // teleport.
            zdo.Set(CompanionKeys.Resting, false);
            zdo.Set(ZDOVars.s_follow, playerName);
            zdo.Set(CompanionKeys.FollowSince, ZNet.instance.GetTime().Ticks);
            RiftTeleport(transform.position, target);
            if (_ai == null) return;
            _ai.StopMoving();
            _ai.ResetPatrolPoint();
            // The follow target is set only if a player with that name is currently loaded.
            var player = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == playerName);
            if (player != null) _ai.SetFollowTarget(player.gameObject);
        }

        private void RPC_Stable(long sender, Vector3 home)
        {
            // A companion that is ridden or unbound stays put.
            if (!_nview.IsValid() || !IsBound || _tameable.HaveRider()) return;
            bool owned = _nview.IsOwner();
            if (!owned)
            {
                // A non-owner claims ownership so it can write the home. The effect is broadcast
                // only when this client already owned it.
                _nview.ClaimOwnership();
            }
            var zdo = _nview.GetZDO();
            if (_ai != null) _ai.SetFollowTarget(null);
            zdo.Set(ZDOVars.s_follow, "");
            zdo.Set(CompanionKeys.Home, home);
            zdo.Set(CompanionKeys.HasHome, true);
            RiftTeleport(transform.position, home, owned);
            if (_ai != null) _ai.SetPatrolPoint();
        }

        // ------------------------------------------------------------------ gestures

        internal bool OnUse(Player player, bool hold)
        {
            // A tap records the press, its user and whether Block was held, and returns true. A
            // hold keeps the press alive and toggles stance once after 0.7 s. Hold calls return
            // false.
            if (!hold)
            {
                // Tap is deferred: holding Block+Use reaches here as a tap too.
                _pressPending = true;
                _holdFired = false;
                _pressStart = _lastUseSignal = Time.time;
                _pressUser = player;
                _pressBlock = BlockHeld;
                return true;
            }
            _lastUseSignal = Time.time;
            if (_pressPending && !_holdFired && Time.time - _pressStart >= HoldSeconds)
            {
                _holdFired = true;
                _pressPending = false;
                ToggleStance(player);
            }
            return false;
        }

        /// <summary>
        /// Block state captured at tap time; UpdateGesture uses it to choose between riding and
        /// commanding.
        /// </summary>
        private bool _pressBlock;

        private void UpdateGesture()
        {
            // Resolves 0.3 s after the last Use signal. For example, a tap at t=0 with no hold
            // signals rides at about t=0.3, while a hold that toggled stance has already cleared
            // the press.
            if (!_pressPending || Time.time - _lastUseSignal <= ReleaseWindow) return;
            _pressPending = false;
            if (_pressUser == null) return;

            if (!_pressBlock)
            {
                Ride(_pressUser);
                return;
            }

            // Block held means a command. When it starts following, the
            // player's other companions are sent home.
            _tameable.m_petEffect.Create(transform.position, transform.rotation);
            PushHome(_pressUser);
            // Read before Command, so the check sees the follow state from before the command.
            bool wasFollowingNobody = string.IsNullOrEmpty(_nview.GetZDO().GetString(ZDOVars.s_follow, ""));
            _tameable.Command(_pressUser);
            // Only a command that starts a follow asks for the player's other companions to go
            // home, passing this one's uid.
            if (wasFollowingNobody) CompanionStable.RequestOthersHome(_pressUser, _nview.GetZDO().m_uid);
        }

        /// <summary>Mounts through the saddle's own Interact.</summary>
        private void Ride(Player player)
        {
            // Does nothing when there is no saddle or it is inactive.
            var sadle = _tameable.m_saddle;
            if (sadle == null || !sadle.gameObject.activeInHierarchy) return;
            sadle.Interact(player, false, false);
        }

        /// <summary>Takes the saddle off through the same Interact the vanilla controls use.</summary>
        internal bool Unsaddle(Player player)
        {
            var sadle = _tameable.m_saddle;
            // Returns false when no active saddle exists.
            return sadle != null && sadle.gameObject.activeInHierarchy
                ? sadle.Interact(player, false, true) : false;
        }

        /// <summary>The guard key, any natural binding.</summary>
        internal static bool BlockHeld
        {
            // Either the keyboard or the joystick binding counts.
            get { return ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock"); }
        }

        private void ToggleStance(Player player)
        {
            // Flips from the current ZDO value. The owner writes the change, and this client shows
            // the new stance at once.
            var next = Stance == CompanionStance.Aggressive ? CompanionStance.Defensive : CompanionStance.Aggressive;
            _nview.InvokeRPC("RM_PetStance", (int)next);
            player.Message(MessageHud.MessageType.Center,
                DisplayName + " $riftmagic_pet_stance_now " + StanceName(next));
        }

        /// <summary>A command to follow ends a rest; one from idle restarts the follow clock.</summary>
        internal void OnCommanded(bool wasFollowingNobody)
        {
            if (!_nview.IsValid() || !_nview.IsOwner() || _ai == null) return;
            if (_ai.GetFollowTarget() == null) return; // that was a recall
            var zdo = _nview.GetZDO();
            zdo.Set(CompanionKeys.Resting, false);
            if (wasFollowingNobody)
            {
                zdo.Set(CompanionKeys.FollowSince, ZNet.instance.GetTime().Ticks);
            }
        }

        // ------------------------------------------------------------------ threats

        internal bool IsThreat(Character enemy)
        {
            // An enemy is a threat if it targets this companion, this companion's follow target,
            // or a player within 25 m.
            if (enemy == null || enemy.IsDead()) return false;
            var ai = enemy.GetBaseAI();
            var target = ai != null ? ai.GetTargetCreature() : null;
            if (target == null) return false;
            if (target == _character) return true;
            if (_ai != null && _ai.GetFollowTarget() == target.gameObject) return true;
            // Or any player close by.
            return target.IsPlayer()
                && Vector3.Distance(target.transform.position, transform.position) < DefendPlayerRange;
        }

        internal Character FindThreat()
        {
            // Falls back to a 30 m view range without an AI. Because the comparison is strict, the
            // first found of two equal distances is kept.
            float range = _ai != null ? _ai.m_viewRange : 30f;
            Character best = null;
            float bestDist = range;
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == _character || candidate.IsDead()) continue;
                // Only enemies of this creature are considered.
                if (!BaseAI.IsEnemy(_character, candidate)) continue;
                float dist = Vector3.Distance(candidate.transform.position, transform.position);
                if (dist >= bestDist || !IsThreat(candidate)) continue;
                best = candidate;
                bestDist = dist;
            }
            return best;
        }

        // ------------------------------------------------------------------ food

        internal bool Feed(Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false for anything that isn't food, so the item is left for other handling.
            // A stranger is refused but the use still counts as handled.
            if (!CompanionFood.IsFood(item) || item.m_dropPrefab == null) return false;
            var who = user as Player;
            if (who != null && !IsOwnedBy(who)) { RefuseStranger(who); return true; }
            string prefab = Utils.GetPrefabName(item.m_dropPrefab);

            // Refusals are decided here, against the state everybody agrees on.
            var food = CompanionFood.Load(_nview.GetZDO());
            // Checks against a loaded copy that is never saved. Only NotYet and Full refuse here;
            // the owner decides again in RPC_Feed.
            switch (food.Eat(prefab, item.m_shared, CompanionFood.Now))
            {
                case CompanionFood.EatResult.NotYet:
                    user.Message(MessageHud.MessageType.Center,
                        DisplayName + " $riftmagic_pet_notyet " + item.m_shared.m_name);
                    return true;
                case CompanionFood.EatResult.Full:
                    user.Message(MessageHud.MessageType.Center, DisplayName + " $riftmagic_pet_full");
                    return true;
            }

            // The item leaves the feeder's inventory before the RPC reaches the owner.
            user.GetInventory().RemoveOneItem(item);
            _nview.InvokeRPC("RM_PetFeed", prefab);
            _tameable.m_petEffect.Create(transform.position, transform.rotation);
            user.Message(MessageHud.MessageType.Center, DisplayName + " $riftmagic_pet_ate " + item.m_shared.m_name);
            return true;
        }

        private void RPC_Feed(long sender, string prefab)
        {
            // The owner re-runs Eat on its own ZDO copy and saves only on Ate or Refreshed, so a
            // refused meal changes nothing.
            if (!_nview.IsOwner()) return;
            var shared = CompanionFood.ResolveShared(prefab);
            if (shared == null) return;

            var zdo = _nview.GetZDO();
            var food = CompanionFood.Load(zdo);
            var result = food.Eat(prefab, shared, CompanionFood.Now);
            if (result != CompanionFood.EatResult.Ate
                && result != CompanionFood.EatResult.Refreshed) return;

            food.Save(zdo);
            AddXp(CompanionBond.MealXp(shared));
            // Applies the new food at once with a tick of dt 0.
            OwnerTick(0f);
        }

        // ------------------------------------------------------------------ home

        internal static Vector3 HomeOf(Player player)
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Any player but the local one, or no profile, uses that player's current position.
            if (profile == null || player != Player.m_localPlayer) return player.transform.position;
            // For the local player, a stable beacon wins over the profile's home point.
            return RiftStableBeacon.TryGetHome(out Vector3 stationPos) ? stationPos : profile.GetHomePoint();
        }

        internal void PushHome(Player player)
        {
            // Only the local player's client sends a home.
            if (player == null || player != Player.m_localPlayer || !_nview.IsValid()) return;
            _nview.InvokeRPC("RM_PetHome", HomeOf(player));
        }

        private void UpdateHomeRefresh(float dt)
        {
            _homeTimer += dt;
            // Runs every 5 s on a client whose local player is the one this companion follows.
            if (_homeTimer < HomeRefreshInterval) return;
            _homeTimer = 0f;

            var player = Player.m_localPlayer;
            if (player == null) return;
            if (_nview.GetZDO().GetString(ZDOVars.s_follow, "") != player.GetPlayerName()) return;
            Vector3 home = HomeOf(player);
            Vector3 current = _nview.GetZDO().GetVec3(CompanionKeys.Home, Vector3.zero);
            // Sends only when no home is stored or the home moved more than 1 m.
            if (!_nview.GetZDO().GetBool(CompanionKeys.HasHome, false) || (home - current).sqrMagnitude > 1f)
            {
                _nview.InvokeRPC("RM_PetHome", home);
            }
        }

        private void RPC_Home(long sender, Vector3 home)
        {
            // Only the owner stores the home; the has-home flag enables rest and rescue at that
            // spot.
            if (!_nview.IsOwner()) return;
            _nview.GetZDO().Set(CompanionKeys.Home, home);
            _nview.GetZDO().Set(CompanionKeys.HasHome, true);
        }

        private void RPC_Stance(long sender, int stance)
        {
            if (!_nview.IsOwner()) return;
            // Stored as the raw int received.
            _nview.GetZDO().Set(CompanionKeys.Stance, stance, false);

            if (stance == (int)CompanionStance.Defensive && _ai != null)
            {
                // A defensive pet drops the target it was after.
                _ai.m_targetCreature = null;
            }
        }

        // ------------------------------------------------------------------ hover

        internal string DecorateHover(string vanilla)
        {
            // Recomputes the multipliers and stats on each call. A null local player counts as not
            // the owner.
            var l = Localization.instance;
            bool mine = IsOwnedBy(Player.m_localPlayer);
            string text = vanilla;

            // The owner gets the key prompts listed below instead of vanilla's.
            if (mine)
            {
                // The owner loses vanilla's bracketed key-prompt lines.
                text = string.Join("\n", text.Split('\n').Where(line => !line.StartsWith("[")).ToArray());
            }
            else
            {
                // A stranger cannot rename another player's pet.
                string rename = l.Localize("$hud_rename");
                text = string.Join("\n", text.Split('\n').Where(line => !line.Contains(rename)).ToArray());
            }
            string species = l.Localize(_character.m_name);
            // When the vanilla text starts with the localized species name, that prefix is swapped
            // for the pet's display name.
            if (text.StartsWith(species))
            {
                text = DisplayName + text.Substring(species.Length);
            }

            // The description goes right under the name.
            if (!string.IsNullOrEmpty(Flavor))
            {
                int line = text.IndexOf('\n');
                string block = "\n<i><color=#b8a6d6>" + Flavor + "</color></i>";
                // The flavor text goes after the first line, or at the end if there is only one
                // line.
                text = line < 0 ? text + block : text.Insert(line, block);
            }

            var zdo = _nview.GetZDO();
            long now = CompanionFood.Now;
            var food = CompanionFood.Load(zdo);
            ComputeMultipliers(food, now);

            var sb = new StringBuilder();
            if (!mine)
            {
                sb.Append("\n<color=#b8a6d6>$riftmagic_pet_boundto ")
                  .Append(string.IsNullOrEmpty(OwnerName) ? "?" : OwnerName)
                  .Append("</color>   $riftmagic_pet_stance: ")
                  .Append(StanceName(Stance));
            }
            // Health rounds up, so 0.2 shows as 1.
            sb.Append("\n$riftmagic_pet_health ").Append(Mathf.CeilToInt(_character.GetHealth()))
              .Append(" / ").Append(Mathf.CeilToInt(_character.GetMaxHealth()));
            if (IsResting)
            {
                sb.Append("   <color=#c9a6ff>$riftmagic_pet_resting</color>");
            }
            if (_nview.IsValid() && _nview.GetZDO().GetBool(CompanionKeys.Rested, false))
            {
                sb.Append("   <color=#9fe0a0>$riftmagic_pet_rested</color>");
            }
            sb.Append("\n$riftmagic_pet_attack <color=#ff9a6b>+")
              .Append(Mathf.RoundToInt((AttackMultiplier - 1f) * 100f))
              .Append("%</color>   $riftmagic_pet_defense <color=#8fd3ff>+")
              .Append(Mathf.RoundToInt((1f - DamageTakenMultiplier) * 100f))
              .Append("%</color>");
            if (_tameable.m_saddle != null)
            {
                // Refreshes the cached food stamina before the saddle reports its max stamina.
                _foodStamina = food.Stamina(now);
                sb.Append("   $riftmagic_pet_riding <color=#9be38f>")
                  .Append(Mathf.RoundToInt(_tameable.m_saddle.GetMaxStamina())).Append("</color>");
                float regen = FoodRegenMultiplier;
                // Food regen is shown only when it exceeds 1.05×.
                if (regen > 1.05f)
                {
                    sb.Append(" <color=#9be38f>(")
                      .Append(regen.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                      .Append("x $riftmagic_pet_regen)</color>");
                }
            }
            AppendBond(sb, zdo);
            if (food.Slots.Count == 0)
            {
                sb.Append("\n<color=#999999>$riftmagic_pet_unfed</color>");
            }
            else
            {
                sb.Append("\n$riftmagic_pet_fed: ");
                sb.Append(string.Join(", ", food.Slots.Select(
                    s => s.Shared.m_name + " " + FormatTime(CompanionFood.Remaining(s, now))).ToArray()));
            }
            if (mine)
            {
                if (_tameable.m_saddle != null)
                {
                    sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ")
                      .Append(CanBeRidden ? "$riftmagic_pet_ride"
                                          : "<color=#9a9a9a>$riftmagic_pet_ride_notyet</color>");
                }
                sb.Append("\n[<color=yellow><b>$KEY_Block + $KEY_Use</b></color>] $riftmagic_pet_command")
                  .Append("\n[<color=yellow><b>$riftmagic_pet_hold $KEY_Use</b></color>] $riftmagic_pet_stance: ")
                  .Append(StanceName(Stance));
                if (_tameable.m_saddle != null)
                {
                    sb.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $riftmagic_pet_unsaddle");
                }
                sb.Append("\n[<color=yellow><b>$KEY_Block + $KEY_AltPlace + $KEY_Use</b></color>] $hud_rename");
            }

            // The vanilla text is not localized again; only the appended stats are.
            return text + l.Localize(sb.ToString());
        }

        private void AppendBond(StringBuilder sb, ZDO zdo)
        {
            // For example, with MaxLevel 6 a level-3 pet shows 2 / 5. With 50 XP against a
            // threshold of 200 it shows 25%. A level above the cap shows its own star count as the
            // total.
            int level = _character.GetLevel();
            int stars = Mathf.Max(0, level - 1);
            int cap = CompanionBond.MaxLevel;
            int of = Mathf.Max(cap - 1, stars);
            sb.Append("\n$riftmagic_pet_bond: <color=#c9a6ff>").Append(stars).Append(" / ").Append(of)
              .Append(" $riftmagic_pet_stars</color>");
            if (level >= cap)
            {
                sb.Append("  $riftmagic_pet_max");
                return;
            }
            float extra = zdo.GetFloat(CompanionKeys.Xp, 0f);
            float denom = CompanionBond.Threshold(level);
            float percent = Mathf.Clamp01(extra / denom);
            sb.Append("  ").Append(Mathf.FloorToInt(percent * 100f)).Append("% $riftmagic_pet_tonext");
        }

        private static string StanceName(CompanionStance stance)
        {
            // Any stance other than Defensive shows as Aggressive.
            return stance == CompanionStance.Defensive
                ? "<color=#8fd3ff>$riftmagic_pet_defensive</color>"
                : "<color=#ff9a6b>$riftmagic_pet_aggressive</color>";
        }

        private static string Article(string word)
        {
            // A leading vowel gives "an". An empty word or a consonant gives "a".
            return word.Length > 0 && "AEIOUaeiou".IndexOf(word[0]) >= 0 ? "an" : "a";
        }

        private static string FormatTime(float seconds)
        {
            // Rounds up: 59.2 s shows "60s" and 61 s shows "2m".
            return seconds < 60f
                ? Mathf.CeilToInt(seconds) + "s"
                : Mathf.CeilToInt(seconds / 60f) + "m";
        }
    }
}
