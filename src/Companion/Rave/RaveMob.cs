using RiftMagic.Visuals;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiftMagic.Companion.Rave
{
    /// <summary>
    /// Puts one creature to work at a rave. Movement is through SetMoveDir and
    /// BaseAI.MoveTo, the emotes are the ones the player can do, and the show ends
    /// with a bow or a walk-off and a puff.
    /// </summary>
    internal class RaveMob : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the mob's BaseAI and removed again in OnDestroy.
        /// </summary>
        internal static readonly Dictionary<BaseAI, RaveMob> All = new Dictionary<BaseAI, RaveMob>();

        /// <summary>Every creature dancing at a rave.</summary>
        internal static readonly HashSet<Character> Dancers = new HashSet<Character>();

        /// <summary>
        /// How much faster than natural each rave emote plays; rift_ravespeed changes it.
        /// </summary>
        internal static readonly Dictionary<string, float> EmoteSpeeds = new Dictionary<string, float>
        {
            ["dance"] = 2.1f,
            ["vibe"] = 1.6f, ["headbang"] = 2.0f, ["cheer"] = 2.5f,
            ["laugh"] = 1.8f, ["flex"] = 1.8f,
        };

        private static readonly string[] OtherEmotes = { "headbang", "cheer", "laugh", "flex" };
        private static readonly string[] Bows = { "bow", "kneel", "despair", "point", "toast", "thumbsup", "blowkiss", "wave" };

        internal class SpeedCommand : Jotunn.Entities.ConsoleCommand
        {
            public override string Name => "rift_ravespeed";
            public override string Help => "[emote|all] [multiple] - how much faster than natural the rave's emotes run (dance, vibe, headbang, cheer, laugh, flex)";
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                // With fewer than two arguments it only prints the current speeds.
                if (args.Length >= 2)
                {
                    // Invariant culture makes "1.5" parse the same in every locale. Zero and
                    // negatives are refused.
                    if (!float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float speed) || speed <= 0)
                    {
                        Print("'" + args[1] + "' is not a positive number."); return;
                    }
                    string name = args[0].ToLowerInvariant();
                    if (name == "all")
                    {
                        // The keys are copied first, because writing to a dictionary while
                        // enumerating its Keys throws.
                        foreach (string key in EmoteSpeeds.Keys.ToList()) EmoteSpeeds[key] = speed;
                    }
                    else if (EmoteSpeeds.ContainsKey(name)) EmoteSpeeds[name] = speed;
                    else { Print("'" + args[0] + "' is not one of: all, " + string.Join(", ", EmoteSpeeds.Keys.ToArray()) + "."); return; }
                    SpeedVersion++;
                }
                Print("Rave emote speeds: " + string.Join(", ", EmoteSpeeds
                    .Select(kv => kv.Key + " " + kv.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).ToArray()));
            }

            private static void Print(string text)
            {
                if (Console.instance != null) Console.instance.Print(text);
                Jotunn.Logger.LogInfo("[command] " + text);
            }
        }

        /// <summary>
        /// A null or unlisted emote runs at natural speed.
        /// </summary>
        internal static float SpeedOf(string emote) =>
            emote != null && EmoteSpeeds.TryGetValue(emote, out float speed) ? speed : 1f;

        private static RuntimeAnimatorController _playerController;
        private ZNetView _nview;
        private Character _character;
        private BaseAI _ai;
        private Animator _animator;
        private Transform _visual;
        private Vector3 _visualRest;
        private RaveRole _role;
        private int _slot;
        private Vector3 _centre;
        private double _start;
        private double _end;
        private string _move;
        private int _stateHash;

        internal static int SpeedVersion;
        private int _speedVersion;
        private string _currentEmote;

        /// <summary>Whether this Greydwarf has been dropped into its clip at a point of its own yet.</summary>
        private bool _droppedIntoClip;
        private int _seed;
        private float _startedAt;

        // The repeated dance is the crowd's shape. These stop it reading as one on repeat.
        private float _emoteDelay;
        private float _emotePhase;

        /// <summary>Share of beat blocks a Greydwarf spends wandering.</summary>
        private const float WanderShare = 0.4f;

        /// <summary>Beats in a wander block.</summary>
        private const float WanderBeats = 8f;
        private bool _desync;

        /// <summary>The clip that was playing when the emote changed; the jump waits for another.</summary>
        private int _desyncFrom;
        private string _heldEmote;
        private const int EmoteBeats = 8;
        private Light[] _lanterns;
        private bool _unarmed;

        // Glowstick scale for the troll's big hands.
        private const float GiantSticks = 3.5f;

        internal const float OutroSeconds = 10f;

        /// <summary>Seconds between bows in the outro.</summary>
        private const float BowRepeat = 2.5f;
        private float _nextBow;

        /// <summary>Set once the player's animator controller has been borrowed for an emote.</summary>
        private bool _playerRig;
        private bool _outro;
        private bool _exploded;
        private float _outroStart;
        private Quaternion _visualRotation;
        private double _explodeAt;

        /// <summary>
        /// Per mob, so a whole show doesn't finish in one flash: a delay before the first
        /// bow, and how long before the end it explodes (0.3 to 4 seconds).
        /// </summary>
        private float _bowDelay;
        private float _explodeEarly;
        private string _finalBow;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<BaseAI>();
            _animator = _character != null && _character.m_animator != null ? _character.m_animator : GetComponentInChildren<Animator>();
            _visual = transform.Find("Visual");
            if (_visual != null) _visualRest = _visual.localPosition;
        }

        private void Start()
        {
            // Without a valid net view or character the component turns itself off, and Update
            // never runs.
            if (_nview == null || !_nview.IsValid() || _character == null)
            {
                enabled = false;
                return;
            }

            ZDO zdo = _nview.GetZDO();
            _role = (RaveRole)zdo.GetInt(RaveCrowd.RoleKey, 0);
            _slot = zdo.GetInt(RaveCrowd.SlotKey, 0);
            _centre = zdo.GetVec3(RaveCrowd.CentreKey, transform.position);
            _start = RaveCrowd.Seconds(zdo, RaveCrowd.StartKey);
            _end = RaveCrowd.Seconds(zdo, RaveCrowd.EndKey);

            if (_ai != null) All[_ai] = this;
            Dancers.Add(_character);

            // Every random stream below is seeded from the ZDO's id. Each is XORed with its own
            // constant so the streams differ.
            _seed = zdo.m_uid.GetHashCode();
            _startedAt = Time.time;
            System.Random random = new System.Random(_seed);
            // Greydwarf pace runs between 0.85 and 1.15 of the fitted speed.
            _paceJitter = 0.85f + 0.3f * (float)new System.Random(_seed ^ 7454).NextDouble();

            System.Random variety = new System.Random(_seed ^ 32343);
            // The first emote switch waits 0 to 6 beats.
            _emoteDelay = (float)variety.NextDouble() * 6f;
            // Next(0, 9) gives 0 to 8, so blocks last 6 to 14 beats.
            _emoteBeats = 6f + variety.Next(0, 9);
            _emotePhase = (float)variety.NextDouble() * _emoteBeats;
            // Unlike the other seeded draws, this one is kept and consumed, so each desync lands
            // at a different point.
            _rng = new System.Random(_seed ^ 11051);
            PlanEnd(new System.Random(zdo.m_uid.GetHashCode() ^ 24301));

            if (_visual != null) _visualRotation = _visual.localRotation;

            if (_role != RaveRole.BabySeal) Glowsticks(random, _role == RaveRole.Gammeltroll ? GiantSticks : 1f);

            switch (_role)
            {
                case RaveRole.Elaking:
                    _move = FindMove("jump", "leap");
                    Lanterns();
                    break;

                case RaveRole.Gammeltroll:
                    _currentEmote = "vibe";
                    // _atLeast is set before Emote so that KeepTime's first pass uses the vibe's
                    // speed.
                    _atLeast = SpeedOf("vibe");
                    Emote("vibe");
                    RainbowEyes();
                    break;

                case RaveRole.ElakingDance:
                    Lanterns();
                    _currentEmote = "dance";
                    _atLeast = SpeedOf("dance");
                    Emote("dance");
                    break;

                case RaveRole.Witch:
                    _move = FindMove("dodge", "spin", "twirl");
                    break;
            }
        }

        private void OnDestroy()
        {
            if (_ai != null) All.Remove(_ai);
            Dancers.Remove(_character);

            // The copies of meshes and materials made for this mob go with it.
            if (_eyeMeshes != null) foreach (Mesh mesh in _eyeMeshes) Destroy(mesh);
            // Glowsticks are found by name, and only their meshes are freed here.
            foreach (MeshFilter stick in GetComponentsInChildren<MeshFilter>(true))
                if (stick.name.StartsWith("RM_glowstick")) Destroy(stick.sharedMesh);
            if (_babyRenderers == null) return;
            foreach (Renderer r in _babyRenderers)
                if (r != null) foreach (Material m in r.sharedMaterials) Destroy(m);
        }

        private Transform Body => _animator != null ? _animator.transform : transform;

        private void PlanEnd(System.Random random)
        {
            // The puff comes 0.3 to 4 seconds before the end.
            _explodeEarly = 0.3f + (float)random.NextDouble() * 3.7f;
            _bowDelay = (float)random.NextDouble() * 2f;
            _finalBow = Bows[random.Next(Bows.Length)];
        }

        /// <summary>How far past its own spot a leaver walks, well outside the 15m arena.</summary>
        private const float LeaveDistance = 40f;

        /// <summary>
        /// The wind-down: Greydwarves and seals walk off, the rest bow until each
        /// explodes in a puff shortly before the end.
        /// </summary>
        private void Outro(double end)
        {
            double now = RaveBeat.Now;
            UpdateEyes(RaveBeat.Beats(_start));
            if (!_outro)
            {
                _outro = true;
                _outroStart = Time.time;
                _move = null;
                // Speed returns to 1 so the bows play at their natural pace, not the dance's.
                if (_animator != null) _animator.speed = 1f;
                if (_visual != null) _visual.localPosition = _visualRest;
                _nextBow = Time.time + _bowDelay;
            }
            if (!Leaves && _role != RaveRole.Witch && Time.time >= _nextBow && !_exploded)
            {
                _nextBow = Time.time + BowRepeat;
                // After the first trigger bow, _move holds its parameter, so later rounds fire it
                // straight. A held bow is not set again while it is already up.
                if (_move != null && _animator != null) _animator.SetTrigger(_move);
                else if (!(_heldEmote != null && _heldEmote.EndsWith(_finalBow))) Emote(_finalBow);
            }

            // Without the player's rig there is no bow animation, so the body tips
            // forward on its own, smoothly, after its bow delay.
            if (!_playerRig && !Leaves && _visual != null)
            {
                // The tilt ramps over 0.6 s once the bow delay has passed.
                float bow = Mathf.Clamp01((Time.time - _outroStart - _bowDelay) / 0.6f);
                // This is smoothstep, 3b² - 2b³. At b = 0.5 it gives 0.5, and it eases in and out
                // at 0 and 1.
                float smooth = bow * bow * (3f - 2f * bow);
                _visual.localRotation = _visualRotation * Quaternion.Euler(35f * smooth, 0f, 0f);
            }

            if (!_exploded && now >= end - _explodeEarly)
            {
                _exploded = true;
                EffectList puff = RaveBeat.PuffOf(_character, "vfx_corpse_destruction_small");
                RaveBeat.Burst(puff, _character.GetCenterPoint(), _nview.IsOwner());
                // Only the body is hidden here. The owner's Drive destroys the object on the next
                // pass.
                if (_visual != null) _visual.gameObject.SetActive(false);
                // The eyes hang from the root, not from Visual, so they have to be hidden
                // separately.
                if (_eyeGlows != null) foreach (Transform eye in _eyeGlows) if (eye != null) eye.gameObject.SetActive(false);
                _explodeAt = now;
            }
        }

        /// <summary>A glowstick in each hand, each its own colour; scale grows them for bigger bodies.</summary>
        private void Glowsticks(System.Random random, float scale)
        {
            Transform right = RaveBeat.Hand(Body, true);
            Transform left = RaveBeat.Hand(Body, false);
            if (right == null && left == null)
            {
                Jotunn.Logger.LogWarning(Utils.GetPrefabName(gameObject) + " has no hand bones for a glowstick.");
                return;
            }
            if (right != null) RaveBeat.Glowstick(right, RaveBeat.Hue((float)random.NextDouble()), true, scale);
            if (left != null) RaveBeat.Glowstick(left, RaveBeat.Hue((float)random.NextDouble()), false, scale);
        }

        /// <summary>
        /// Plays one of the player's emotes, borrowing the player's animator controller
        /// for it. Held emotes are bools, the rest triggers.
        /// </summary>
        private void Emote(string emote)
        {
            if (_animator == null) return;

            // The player controller is looked up once and shared by all mobs. If the scene isn't
            // ready it stays null and is tried again on the next emote.
            if (_playerController == null)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
                Animator playerAnimator = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
                _playerController = playerAnimator != null ? playerAnimator.runtimeAnimatorController : null;
            }

            if (_playerController == null)
            {
                Jotunn.Logger.LogWarning("No player animator to borrow; the Jotuns only stand and nod.");
                return;
            }

            // Assigning a controller resets the animator, so it is only done when it differs.
            if (_animator.runtimeAnimatorController != _playerController) _animator.runtimeAnimatorController = _playerController;
            _playerRig = true;

            // Releasing the previous held emote has to go out whether or not this one
            // is known: the bow trigger does nothing while a held animation is up.
            if (_heldEmote != null) _animator.SetBool(_heldEmote, false);
            _heldEmote = null;

            string parameter = "emote_" + emote;
            AnimatorControllerParameter found = _animator.parameters.FirstOrDefault(p => p.name == parameter);
            if (found == null)
            {
                Jotunn.Logger.LogWarning("The player animator has no '" + parameter + "'.");
                return;
            }

            if (found.type == AnimatorControllerParameterType.Bool)
            {
                _animator.SetBool(parameter, true);
                _heldEmote = parameter;
                return;
            }

            _animator.SetTrigger(parameter);
            // Trigger emotes are kept in _move, so Update fires them again every stride beats.
            // Held (bool) emotes stay up on their own.
            _move = parameter;
        }

        /// <summary>Roles that walk off at the end rather than bow.</summary>
        private bool Leaves => _role == RaveRole.Greydwarf || _role == RaveRole.BabySeal;

        private Vector3 _awayTarget;
        private bool _hasAway;

        /// <summary>Walks straight away from the party.</summary>
        private void Leave(float dt)
        {
            if (!_hasAway)
            {
                _hasAway = true;
                Vector3 away = transform.position - _centre; away.y = 0;
                // A mob at the centre has no away direction, so it walks forward instead. The
                // target is fixed on the first call.
                if (away.sqrMagnitude < 0.01f) away = transform.forward;
                _awayTarget = transform.position + away.normalized * LeaveDistance;
            }
            if (_ai != null) _ai.MoveTo(dt, _awayTarget, 0.5f, _role == RaveRole.Greydwarf);
        }

        private const float StareSeconds = 90f;

        // One little rainbow plane per eye, billboarded to the camera, tracking the head bone.
        private Transform _head;
        private Transform[] _eyeGlows;
        private Vector3[] _eyeLocal;
        private Mesh[] _eyeMeshes;

        private void RainbowEyes()
        {
            _head = CompanionRig.FindHead(Body);
            if (_head == null) { Jotunn.Logger.LogWarning(Utils.GetPrefabName(gameObject) + " has no head bone for rainbow eyes."); return; }

            Vector3 left, right;
            if (CompanionEyes.FindEyeBones(Body, _head, out Transform lb, out Transform rb))
            {
                left = lb.position; right = rb.position;
            }
            else
            {
                // No eye bones: estimate them from the head and the body's height.
                CapsuleCollider cap = GetComponent<CapsuleCollider>();
                // Without a capsule a 4 m height is assumed. Then the eyes sit 0.24 m forward and
                // 0.14 m to each side, 0.28 m apart, so the quads are max(0.15, 0.224) = 0.224 m.
                float height = cap != null ? cap.height * transform.lossyScale.y : 4f;
                Vector3 middle = _head.position + transform.forward * (0.06f * height) + transform.up * (0.01f * height);
                left = middle - transform.right * (0.035f * height);
                right = middle + transform.right * (0.035f * height);
            }

            // Enough gaze glow to tell that it's looking at you.
            Material eyeMat = GlowMaterials.Additive("Rave eyes", EyeGlow.Texture());
            float size = Mathf.Max(0.15f, Vector3.Distance(left, right) * 0.8f);

            // The eyes sit under the root, so their spots are kept in head space and put back each
            // frame.
            _eyeLocal = new[] { _head.InverseTransformPoint(left), _head.InverseTransformPoint(right) };
            _eyeGlows = new Transform[2];
            _eyeMeshes = new Mesh[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Quad);
                eye.name = "RM_rave_eye";
                Destroy(eye.GetComponent<Collider>());
                eye.transform.SetParent(transform, true);
                // The eye's parent scale is divided out so its world size stays at size. The
                // 0.0001 floor guards a zero scale.
                eye.transform.localScale = Vector3.one * (size / Mathf.Max(0.0001f, transform.lossyScale.x));

                MeshRenderer r = eye.GetComponent<MeshRenderer>();
                r.sharedMaterial = eyeMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                eye.AddComponent<Billboard>();

                MeshFilter mf = eye.GetComponent<MeshFilter>();
                // The mesh is copied so the per-eye vertex colours don't tint the shared quad.
                // OnDestroy frees the copy.
                _eyeMeshes[i] = mf.mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
                _eyeGlows[i] = eye.transform;
            }
        }

        /// <summary>Tracks the head every frame - the dance bobs it around all night.</summary>
        private void UpdateEyes(float beats)
        {
            if (_eyeGlows == null || _head == null) return;
            // Each eye goes through one hue cycle every 4 beats, offset by slot.
            Color hue = RaveBeat.Hue(beats * 0.25f + _slot * 0.33f);
            for (int i = 0; i < 2; i++)
            {
                if (_eyeGlows[i] == null) continue;
                _eyeGlows[i].position = _head.TransformPoint(_eyeLocal[i]);
                var vertexColors = new Color[_eyeMeshes[i].vertexCount];
                for (int v = 0; v < vertexColors.Length; v++) vertexColors[v] = hue;
                _eyeMeshes[i].colors = vertexColors;
            }
        }

        // ---- Per-frame drive ----

        private int _lastMoveBeat = -1;
        private float _atLeast = 1f;
        private float _paceJitter = 1f;
        private int _emoteBlock = int.MinValue;
        private float _emoteBeats = EmoteBeats;
        private System.Random _rng = new System.Random();
        private float _speed = 1f;

        private void Update()
        {
            if (_role == RaveRole.None) return;

            // Seals end on their party's clock. _partyEnd stays 0 until a party is seen, and end >
            // 0 then keeps the outro from starting.
            double end = _role == RaveRole.BabySeal ? _partyEnd : _end;

            // Once the wind-down begins the beat stops driving anything; the outro takes over.
            if (end > 0 && RaveBeat.Now >= end - OutroSeconds)
            {
                Outro(end);
                return;
            }

            if (_role == RaveRole.BabySeal) { UpdateBaby(); return; }

            float beats = RaveBeat.Beats(_start);
            int beat = Mathf.FloorToInt(beats);
            float phase = beats - beat;

            // ---- The repeated dance ----
            //
            // These roles don't sit on one emote for the whole song: every few beats a block
            // ends and a new emote may be picked, the dance most often.
            if (SwitchesEmotes && beats >= _emoteDelay)
            {
                // Adding _emotePhase shifts each mob's block boundaries, so they don't all switch
                // together.
                int block = Mathf.FloorToInt((beats + _emotePhase) / _emoteBeats);
                if (block != _emoteBlock)
                {
                    _emoteBlock = block;
                    string next = PickEmote(block);
                    if (next != _currentEmote)
                    {
                        // This clears the previous emote's trigger so it stops repeating. Emote
                        // sets _move again only if the new one is a trigger.
                        _move = null;
                        _currentEmote = next;
                        _atLeast = SpeedOf(next);
                        Emote(next);
                        // Remembering the old state lets KeepTime wait for the new clip before it
                        // desyncs. Without it, the random jump would land in the clip being left.
                        _desyncFrom = _stateHash;
                        _stateHash = 0; // so the new animation's length is read as its natural one
                        _desync = next != "dance"; // off the shared beat, like Greydwarves
                    }
                }
            }

            // A rift_ravespeed change bumps SpeedVersion, and each mob picks it up once here.
            if (_currentEmote != null && _speedVersion != SpeedVersion)
            {
                _speedVersion = SpeedVersion;
                // Clearing the hash makes KeepTime work the speed out again.
                _atLeast = SpeedOf(_currentEmote);
                _stateHash = 0;
            }

            // Fit the animation's pace to the music.
            KeepTime();

            int stride = _role == RaveRole.Elaking ? 8 : 4;
            // Elakings fire every 8 beats, the rest every 4, and _slot staggers them.
            // _lastMoveBeat stops a trigger firing on several frames of the same beat, and beat >=
            // 0 keeps them still before the start.
            if (_move != null && _animator != null && beat >= 0 && beat != _lastMoveBeat && (beat + _slot) % stride == 0)
            {
                _lastMoveBeat = beat;
                _animator.SetTrigger(_move);
            }

            UpdateEyes(beats);

            if (_role == RaveRole.Greydwarf && _visual != null)
            {
                // A little hop on each beat.
                _visual.localPosition = _visualRest + Vector3.up * (0.35f * Mathf.Sin(phase * Mathf.PI));
            }

            if (_role == RaveRole.Witch) Rainbow(beats, _slot * 0.21f);

            if (_lanterns != null)
            {
                Color hue = RaveBeat.Hue(beats * 0.25f + _slot * 0.2f);
                // Lanterns are bright for the first half of each beat and dim for the second.
                float flash = phase < 0.5f ? 3f : 0.4f;
                foreach (Light lantern in _lanterns)
                {
                    if (lantern == null) continue;
                    lantern.color = hue;
                    lantern.intensity = flash;
                }
            }
        }

        /// <summary>The running show this mob's rave is centred on, if any.</summary>
        private RaveShow Party()
        {
            foreach (RaveShow show in RaveShow.Live)
            {
                if (show == null || !show.Running) continue;
                // A running show within 15 m of this mob's centre counts as its party.
                if (Vector3.Distance(show.transform.position, _centre) < 15f) return show;
            }
            return null;
        }

        // ---- Baby seal ----

        private Renderer[] _babyRenderers;
        private double _partyEnd;

        /// <summary>
        /// The seal has no legs to dance with, so its body spins and bobs to the beat.
        /// </summary>
        private bool _sawParty;

        private void UpdateBaby()
        {
            RaveShow party = Party();
            if (party == null || _visual == null) return;

            _sawParty = true;
            // Adding OutroSeconds makes the outro, which starts OutroSeconds before end, begin
            // when the party itself ends. A party ending at 300 s gives 310, with the outro from
            // 300.
            _partyEnd = party.EndTime + OutroSeconds; // keep moving the whole of the wind-down

            // Seals follow the party's own clock.
            float beats = RaveBeat.Beats(party.Start);
            float beat = beats + _slot * 0.37f;

            // A fast spin: a single slow revolution reads as the mesh being out of
            // place rather than a dance.
            float spin = beat * RaveBeat.Seconds * SealRave.SpinDegreesPerSecond;
            _visual.localRotation = Quaternion.Euler(0f, spin, 0f);

            // Bobs up and down, floating above the ground.
            float bounce = Mathf.Sin((beats / 2f + _slot * 0.37f) * Mathf.PI);
            // The seal floats 0.2 to 2.0 m above its rest height, one bob every 4 beats.
            _visual.localPosition = _visualRest + Vector3.up * (1.1f + 0.9f * bounce);

            Rainbow(beats, _slot * 0.37f);
        }

        /// <summary>A rainbow wash over every renderer of the body.</summary>
        private void Rainbow(float beats, float offset)
        {
            if (_visual == null) return;
            if (_babyRenderers == null)
            {
                // Particles, lines and the mod's own RM_ objects (eyes, glowsticks, lantern) are
                // left out of the wash.
                _babyRenderers = _visual.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !r.name.StartsWith("RM_")).ToArray();
                // Instance the materials, so this doesn't recolour the shared assets.
                foreach (Renderer r in _babyRenderers) r.materials = r.materials;
            }

            for (int i = 0; i < _babyRenderers.Length; i++)
            {
                if (_babyRenderers[i] == null) continue;
                Color color = Color.HSVToRGB(Mathf.Repeat(beats * RaveBeat.Seconds * SealRave.RainbowHz + offset + i * 0.13f, 1f), SealRave.RainbowSaturation, 1f);
                // After the instancing above, sharedMaterials are this renderer's own copies, so
                // setting them touches no other mob.
                foreach (Material m in _babyRenderers[i].sharedMaterials)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", color * SealRave.RainbowGlow);
                    }
                }
            }
        }

        // ---- Authority ----

        private void DriveBaby()
        {
            bool party = Party() != null;

            // Gone once exploded, or a second after its party ended.
            if (_exploded || (_sawParty && RaveBeat.Now > _partyEnd + 1))
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            // One that never found its party puffs away after a while.
            if (!_sawParty && !party && RaveBeat.Now > _start + StareSeconds)
            {
                Vector3 at = _character.GetCenterPoint();
                EffectList puff = RaveBeat.PuffOf(_character, "vfx_corpse_destruction_small");
                RaveBeat.Burst(puff, at, true);
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            if (_outro) { Leave(Time.deltaTime); return; }

            // Keeps to a spot a little off the centre, facing it.
            Vector3 back = _centre - transform.position; back.y = 0;
            // This is a point BabyTo from the centre, on the seal's side. If the seal is right at
            // the centre, normalized gives zero and the target is the centre. The 0.4 m dead zone
            // stops jitter.
            Vector3 target = _centre - back.normalized * RaveCrowd.BabyTo - transform.position; target.y = 0;
            if (target.magnitude > 0.4f)
            {
                _character.SetMoveDir(target.normalized);
                _character.SetRun(false);
                _character.SetLookDir(target.normalized);
            }
            else
            {
                _character.SetMoveDir(Vector3.zero);
                // A near-zero direction is skipped rather than used as a look direction.
                if (back.sqrMagnitude > 0.01f) _character.SetLookDir(back.normalized);
            }
        }

        /// <summary>
        /// Sets the animator's playback speed so each clip fits the music, worked out
        /// once for every state it enters.
        /// </summary>
        private void KeepTime()
        {
            if (_animator == null || _animator.runtimeAnimatorController == null) return;
            var state = _animator.GetCurrentAnimatorStateInfo(0);

            // A population that dances perfectly in lockstep goes in and out of frame
            // together - so the Greydwarves are each dropped into the clip somewhere of
            // their own the first time they play. After that the schedule owns the pose.
            if (_role == RaveRole.Greydwarf && !_droppedIntoClip && state.length > 0.1f && Time.time > _startedAt + 0.5f)
            {
                _droppedIntoClip = true;
                // C# % keeps the sign of the dividend, so a negative seed gives a value in (-1, 0]
                // and Repeat wraps it into [0, 1). For example, seed -5 gives -3.09 % 1 = -0.09,
                // which wraps to 0.91.
                _animator.Play(state.fullPathHash, 0, Mathf.Repeat((float)(_seed * 0.618 % 1), 1f));
            }

            // A restarted emote starts at the same place of its clip for everyone, so
            // once the new clip is actually playing, drop it somewhere random in.
            if (_desync && state.fullPathHash != _desyncFrom && state.length > 0.1f && !_animator.IsInTransition(0))
            {
                _desync = false;
                _animator.Play(state.fullPathHash, 0, (float)_rng.NextDouble());
            }

            // The speed is worked out only when a new state starts playing. Clearing _stateHash
            // elsewhere forces a fresh pass.
            if (state.fullPathHash != _stateHash)
            {
                _stateHash = state.fullPathHash;
                float speed = RaveBeat.SpeedFor(NaturalLength(state), _atLeast);
                _speed = _role == RaveRole.Greydwarf ? speed * _paceJitter : speed;
            }
            _animator.speed = _speed;
        }

        private float NaturalLength(AnimatorStateInfo state)
        {
            AnimatorClipInfo[] clips = _animator.GetCurrentAnimatorClipInfo(0);
            // This prefers the clip's own length over the state's speed multiplier. The 0.01 floor
            // keeps a zero-speed state from dividing by zero. With no clip longer than 0.05 s, it
            // falls back to the state's length.
            if (clips.Length > 0 && clips[0].clip != null && clips[0].clip.length > 0.05f)
                return clips[0].clip.length / Mathf.Max(0.01f, Mathf.Abs(state.speed));
            return state.length;
        }

        internal void Drive(float dt)
        {
            // Only the owner moves and destroys the mob.
            if (_role == RaveRole.None || !_nview.IsOwner()) return;

            if (_exploded || RaveBeat.Now > _end)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }

            if (_outro)
            {
                if (Leaves) Leave(dt);
                else _character.SetMoveDir(Vector3.zero); // holds for its final bow
                return;
            }

            // Once, and owner-side: the owner is the one with the body's equipment to take off.
            if (!_unarmed)
            {
                _unarmed = true;
                // Elaking roles keep their equipment. _unarmed is set first, so this runs once
                // even for a body that isn't Humanoid.
                if (_character is Humanoid body && _role != RaveRole.Elaking && _role != RaveRole.ElakingDance)
                {
                    if (body.m_rightItem != null) body.UnequipItem(body.m_rightItem, false);
                    if (body.m_leftItem != null) body.UnequipItem(body.m_leftItem, false);
                }
            }

            if (_role == RaveRole.BabySeal) { DriveBaby(); return; }

            float elapsed = (float)(RaveBeat.Now - _start);

            // Each does its own movement - walking, flying, or standing facing the middle.
            switch (_role)
            {
                case RaveRole.Elaking:
                {
                    // A circle each around the centre, with the radius swaying.
                    float angle = _slot * Mathf.PI * 2f / RaveCrowd.Elakings + elapsed * 0.9f;
                    // The same per-mob fraction sets a base radius of 4.5 to 11.5 m, and the sine
                    // adds up to 1.5 m either way.
                    float radius = Mathf.Lerp(4.5f, 11.5f, Mathf.Repeat((float)(_seed * 0.618 % 1), 1f)) + 1.5f * Mathf.Sin(elapsed * 1.3f + _slot);
                    Head(_centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius, true);
                    return;
                }

                case RaveRole.Witch:
                {
                    // She keeps flying, circling in one of three bands of height.
                    if (!_character.IsFlying()) _character.TakeOff(); // idempotent, and re-takes-off after landing
                    float angle = _slot * Mathf.PI * 2f / RaveCrowd.Witches + elapsed * 0.5f;
                    // The three bands are 8, 11 and 14 m out at heights 9, 11.5 and 14 m, each
                    // swaying by 2 m.
                    float band = 8f + _slot % 3 * 3f, height = 9f + _slot % 3 * 2.5f + Mathf.Sin(elapsed * 0.8f + _slot) * 2f;
                    Head(_centre + new Vector3(Mathf.Cos(angle) * band, height, Mathf.Sin(angle) * band), true);
                    return;
                }

                case RaveRole.Greydwarf:
                {
                    // Some blocks of beats it wanders off to a spot of its own.
                    float beats = RaveBeat.Beats(_start);
                    if (Wandering(beats))
                    {
                        Vector3 spot = WanderSpot(beats);
                        // Within 1 m of the spot it falls through and stands facing the middle.
                        if ((spot - transform.position).sqrMagnitude > 1f) { Head(spot, false); return; }
                    }
                    break;
                }
            }

            // Everyone else stands facing the middle.
            _character.SetMoveDir(Vector3.zero);
            Vector3 toward = _centre - transform.position; toward.y = 0;
            if (toward.sqrMagnitude > 0.01f) _character.SetLookDir(toward.normalized);
        }

        /// <summary>Moves toward a point, facing the way it goes; flyers keep the height change.</summary>
        private void Head(Vector3 target, bool run)
        {
            Vector3 to = target - transform.position;
            // Ground walkers ignore the height difference.
            if (!_character.IsFlying()) to.y = 0;
            // Closer than 0.5 m (0.25 is 0.5 squared) it stops, rather than turning on the spot.
            if (to.sqrMagnitude < 0.25f)
            {
                _character.SetMoveDir(Vector3.zero);
                return;
            }

            Vector3 direction = to.normalized;
            _character.SetMoveDir(direction);
            _character.SetRun(run);
            Vector3 flat = new Vector3(direction.x, 0, direction.z);
            if (flat.sqrMagnitude > 0.01f) _character.SetLookDir(flat.normalized);
        }

        // ---- Wandering ----

        private bool Wandering(float beats)
        {
            // Only Greydwarves wander, in about four blocks of ten.
            if (_role != RaveRole.Greydwarf || beats < 0f) return false;
            int block = Mathf.FloorToInt((beats + _emotePhase) / WanderBeats);
            // Multiplication binds before ^, so this is _seed ^ (block * 104729). The same block
            // gives the same answer every frame.
            System.Random random = new System.Random(_seed ^ block * 104729);
            return random.NextDouble() < WanderShare;
        }

        /// <summary>Somewhere inside the arena, picked once per block of beats and not per frame.</summary>
        private Vector3 WanderSpot(float beats)
        {
            int block = Mathf.FloorToInt((beats + _emotePhase) / WanderBeats);
            System.Random r = new System.Random(_seed ^ block * 7907 ^ 0x3A7);
            float angle = (float)r.NextDouble() * Mathf.PI * 2f;
            // The spot is 3 to 17 m from the centre and is fixed for the whole block.
            float distance = 3f + (float)r.NextDouble() * 14f;
            return _centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
        }

        /// <summary>The roles that switch between emotes through the song.</summary>
        private bool SwitchesEmotes => (_role >= RaveRole.Elaking && _role <= RaveRole.ElakingDance)
            || (_role >= RaveRole.BabyElaking && _role <= RaveRole.GreydwarfShaman);

        /// <summary>
        /// The dance most of the time, decided two blocks at a time; otherwise vibe or
        /// one of the other emotes.
        /// </summary>
        private string PickEmote(int block)
        {
            // C# integer division truncates toward zero, so negative blocks take (block - 1) / 2
            // to round down instead. That keeps every pair at two blocks: -1 and -2 share pair -1.
            // Without it, -1, 0 and 1 would all land in pair 0.
            int pair = block >= 0 ? block / 2 : (block - 1) / 2;
            // Seeded from the mob and the pair alone, so both blocks of a pair get the same answer
            // and asking again on any frame gives the same emote.
            System.Random pairRandom = new System.Random(_seed ^ pair * 6271 ^ 0x51ED);
            if (pairRandom.NextDouble() < 0.6) return "dance";

            System.Random r = new System.Random(_seed ^ block * 7919);
            double pick = r.NextDouble();
            if (pick < 0.25) return "vibe";
            // Here pick is in [0.25, 1), so the index runs 0 to 3. For example, pick 0.8 gives
            // (0.55 / 0.75) * 4 = 2.93, which is index 2, "laugh". The Min guards the top edge
            // against rounding.
            return OtherEmotes[Mathf.Min(OtherEmotes.Length - 1, (int)((pick - 0.25) / 0.75 * OtherEmotes.Length))];
        }

        // ---- Moves ----

        /// <summary>The animator trigger to use, chosen from what the held weapons' own moves are called.</summary>
        private string FindMove(params string[] words)
        {
            Humanoid body = _character as Humanoid;
            if (body == null || _animator == null) return null;

            List<string> attacks = new List<string>();
            foreach (GameObject go in (body.m_defaultItems ?? new GameObject[0])
                     .Concat(body.m_randomWeapon ?? new GameObject[0])
                     .Concat((body.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0])))
            {
                ItemDrop.ItemData.SharedData shared = go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                if (shared == null) continue;
                if (shared.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation)) attacks.Add(shared.m_attack.m_attackAnimation);
                if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation)) attacks.Add(shared.m_secondaryAttack.m_attackAnimation);
            }

            HashSet<string> triggers = new HashSet<string>(_animator.parameters.Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));

            // Words are tried in order, so an earlier word beats any match on a later one.
            foreach (string word in words)
            {
                foreach (string name in attacks.Distinct())
                {
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The trigger is the attack name itself or the first trigger starting with it.
                    string trigger = triggers.Contains(name) ? name : triggers.FirstOrDefault(t => t.StartsWith(name));
                    if (trigger != null) return trigger;
                }
            }
            Jotunn.Logger.LogInfo(Utils.GetPrefabName(gameObject) + ": no " + string.Join("/", words) + " move among [" + string.Join(", ", attacks.Distinct().ToArray()) + "].");
            // With no word matched, the first attack that is a trigger is used. This is null if
            // none is.
            return attacks.Select(n => triggers.Contains(n) ? n : null).FirstOrDefault(n => n != null);
        }

        private void Lanterns()
        {
            // Recolours the lights the creature already carries; if it has none,
            // one goes in its right hand.
            _lanterns = GetComponentsInChildren<Light>(true);
            // Lights it already carries are kept as they are.
            if (_lanterns.Length > 0) return;

            Transform hand = RaveBeat.Hand(Body, true) ?? transform;
            Light fitted = new GameObject("RM_rave_lantern").AddComponent<Light>();
            fitted.transform.SetParent(hand, false);
            fitted.type = LightType.Point; fitted.range = 8f; fitted.shadows = LightShadows.None;
            _lanterns = new[] { fitted };
        }
    }
}
