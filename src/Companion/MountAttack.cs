using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// A mount can attack: it swings whatever it is holding, and where its species has a trick of its
    /// own, a star lets it do that too. The weapon's <c>OnAttackTrigger</c> point decides when a
    /// special lands.
    /// </summary>
    internal sealed class MountAttack
    {
        /// <summary>
        /// Both names go over the network, so every client must use the same strings.
        /// </summary>
        internal const string AttackRpc = "RM_PetAttack";
        internal const string FxRpc = "RM_PetFx";

        private readonly RiftCompanion _pet;
        private readonly Character _character;
        private readonly Humanoid _humanoid;
        private readonly ZNetView _nview;
        private readonly CompanionBreath _breath;
        private readonly Kind _kind;

        // A weapon's OnAttackTrigger never receives a special name, so what the swing is supposed to
        // do goes down here and OnTrigger reads it back.
        private Special _pending;
        private bool _pendingEmpowered;
        private Vector3 _pendingAim;
        /// <summary>
        /// When the pending special was set, measured against PendingTimeout.
        /// </summary>
        private float _pendingSince;
        private Special _dash;
        private bool _dashEmpowered;
        private float _dashUntil;
        private Vector3 _dashDir;
        /// <summary>
        /// Characters the current dash has already struck, so each is hit once per dash.
        /// </summary>
        private readonly HashSet<Character> _dashHit = new HashSet<Character>();
        /// <summary>
        /// Zero when no flop is running, so Update takes the character out of SealMount.Flopping
        /// only once.
        /// </summary>
        private float _flopUntil;
        /// <summary>
        /// A special whose trigger has not come within this many seconds is dropped, so it cannot
        /// go off on some later swing.
        /// </summary>
        private const float PendingTimeout = 3f;
        private const float ChargeSeconds = 0.45f;
        private const float ChargeSecondsEmpowered = 0.75f;
        private const float PounceSeconds = 0.45f;
        private const float PounceSecondsEmpowered = 0.65f;
        private const float PounceLift = 7f;
        private const float PounceLiftEmpowered = 9f;
        private const float DashReach = 2.5f;
        private const float FlopSeconds = 1.2f;

        // ----- the table --------------------------------------------------------------------------

        /// <summary>
        /// Which of the companion's attacks a species strings together. A species that is not here still
        /// swings whatever it holds — the table is only what it does beyond that.
        /// </summary>
        private sealed class Kind
        {
            /// <summary>Weapons it bites or claws with, tried in order for a normal attack.</summary>
            internal string[] Items;

            /// <summary>The one that goes off when a star has been given. Falls back through
            /// <see cref="Items"/>, so a buddy without it still does something.</summary>
            internal string SpecialItem;

            internal Special Special;
        }

        /// <summary>
        /// Keyed by the species' prefab name. Hen and Seal carry no items because breath and flop
        /// need none.
        /// </summary>
        private static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            { "Asksvin", new Kind { Items = new[] { "Asksvin_Bite" }, Special = Special.Fireball } },
            { "Boar",    new Kind { Items = new[] { "boar_base_attack" }, Special = Special.Charge } },
            { "Hen",     new Kind { Items = new string[0], Special = Special.Breath } },
            { "Lox",     new Kind { Items = new[] { "lox_bite" }, SpecialItem = "lox_stomp", Special = Special.Stomp } },
            { "Moose",   new Kind { Items = new[] { "moose_horns" }, Special = Special.Lightning } },
            { "Serpent", new Kind { Items = new[] { "Serpent_attack" }, Special = Special.Surge } },
            { "Seal",    new Kind { Items = new string[0], Special = Special.Flop } },
            { "Wolf",    new Kind { Items = new[] { "Wolf_Attack1", "Wolf_Attack2", "Wolf_Attack3" }, Special = Special.Pounce } }
        };

        /// <summary>
        /// For species not in the table: there is no special, so no eitr is charged, and any weapon
        /// it holds is swung.
        /// </summary>
        private static readonly Kind Plain = new Kind { Items = new string[0], Special = Special.None };

        private enum Special
        {
            None,
            Breath,
            Lightning,
            Fireball,
            Stomp,
            Charge,
            Pounce,
            Surge,
            Flop
        }

        internal MountAttack(RiftCompanion pet, Character character, ZNetView nview, CompanionSpecies species,
            CompanionBreath breath)
        {
            _pet = pet;
            _character = character;
            _humanoid = character as Humanoid;
            _nview = nview;
            _breath = breath;
            _kind = Kinds.TryGetValue(species.Prefab, out Kind kind) ? kind : Plain;
        }

        /// <summary>
        /// Breathers depend on their breath and floppers always can. Everything else needs a
        /// Humanoid holding something PickItem can swing.
        /// </summary>
        internal bool Enabled => _kind.Special == Special.Breath
            ? _breath.Enabled
            : _kind.Special == Special.Flop
                ? true
                : _humanoid != null && PickItem(false) != null;

        /// <summary>One star of its own — a star gives a mount a power. Level 1 is every buddy's.</summary>
        private int Stars => Mathf.Max(0, _character.GetLevel() - 1);

        /// <summary>
        /// Called for the rider. The special is paid for here, from the rider's eitr; the RPC below runs
        /// where the mount is owned.
        /// </summary>
        internal void Request(Player rider)
        {
            if (!_nview.IsValid() || !Enabled)
            {
                return;
            }

            // One press at a time. The client only knows about its own hold of the button, so a swing
            // still winding up must not be interrupted — StartAttack would cancel it.
            if (_nview.IsOwner() && Busy)
            {
                return;
            }

            bool empowered = false;
            // A mount without a star never pays and never gets a special. Too little eitr only
            // flashes the bar, and the plain attack still goes out.
            if (Stars >= 1 && SpecialCost(out float cost))
            {
                if (rider.HaveEitr(cost))
                {
                    rider.UseEitr(cost);
                    empowered = true;
                }
                else if (Hud.instance != null)
                {
                    Hud.instance.EitrBarEmptyFlash();
                }
            }

            // The bool says only that the special was paid for. The owner reads it as the special
            // flag and decides empowerment from its own star count.
            _nview.InvokeRPC(AttackRpc, rider.GetLookDir(), empowered);
        }

        /// <summary>
        /// What the rider pays in eitr for a special. A species without one pays nothing.
        /// </summary>
        private bool SpecialCost(out float cost)
        {
            // A negative setting is clamped to free. Flop ignores the setting and always costs
            // FlopEitr.
            cost = Mathf.Max(0f, RiftMagic.Config.RiftConfig.MountSpecialEitr.Value);
            if (_kind.Special == Special.None)
            {
                return false;
            }

            if (_kind.Special == Special.Flop)
            {
                cost = FlopEitr;
            }

            return true;
        }

        private const float FlopEitr = 40f;
        /// <summary>
        /// A swing, a dash or a flop in progress drops any new attack.
        /// </summary>
        private bool Busy => (_humanoid != null && _humanoid.InAttack()) || Time.time < _dashUntil
                                                                          || Time.time < _flopUntil;

        // ----- the swing --------------------------------------------------------------------------

        internal void RPC_Attack(long sender, Vector3 look, bool special)
        {
            // Only the owner acts. A request dropped here because the mount is dead or busy leaves
            // the rider's eitr spent.
            if (!_nview.IsOwner() || _character.IsDead() || Busy)
            {
                return;
            }

            // A look vector shorter than 0.1 has no usable direction, so the beast's own facing is
            // used.
            if (look.sqrMagnitude < 0.01f)
            {
                look = _character.transform.forward;
            }

            look.Normalize();
            // Two stars or more, which is level 3 and up. A single star gives the special without
            // empowerment.
            bool empowered = Stars >= 2;
            Special chosen = special ? _kind.Special : Special.None;

            if (_kind.Special == Special.Breath)
            {
                // Breath length is 2 for an empowered special, 1.5 for a plain special, and 1
                // otherwise.
                _breath.Breathe(look, chosen == Special.Breath ? empowered ? 2f : 1.5f : 1f);
                return;
            }

            if (_kind.Special == Special.Flop)
            {
                // A rave that has taken the step over from here is left to go on by itself.
                SealRave rave = chosen == Special.Flop ? SealRave.Of(_character) : null;
                if (rave != null && rave.Advance(look) > 1)
                {
                    return;
                }
                _flopUntil = Time.time + FlopSeconds;
                // Destroyed characters are swept out of the shared set before this one is added.
                SealMount.Flopping.RemoveWhere(c => c == null);
                SealMount.Flopping.Add(_character);
                return;
            }

            ItemDrop.ItemData item = PickItem(chosen != Special.None);
            if (item == null)
            {
                return;
            }

            // Equips only when the weapon changes.
            if (_humanoid.m_rightItem != item)
            {
                _humanoid.EquipItem(item, false);
            }

            // Turn about the vertical only — pitching the creature up at what the rider is aiming at
            // would hoist it off the ground. The hit still goes where the rider is looking.
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            // A look straight up or down has no horizontal part, so the current facing is kept.
            if (flat.sqrMagnitude > 0.01f)
            {
                _character.SetLookDir(flat.normalized);
            }

            // If the attack does not start, nothing is recorded, so no special fires.
            if (!_humanoid.StartAttack(null, false))
            {
                return;
            }

            // Recorded only after StartAttack succeeds. OnTrigger reads these when the swing
            // lands.
            _pending = chosen;
            _pendingEmpowered = empowered;
            _pendingAim = look;
            _pendingSince = Time.time;

            // A charging creature is moving, not holding still — so it is told now, rather than where
            // the swing lands. Empowered, the dash lasts longer.
            if (chosen == Special.Charge || chosen == Special.Pounce)
            {
                StartDash(chosen, empowered, flat);
            }
        }

        /// <summary>
        /// The weapon to swing, looked up by its prefab — which is all a species wants to say about a
        /// weapon.
        /// </summary>
        private ItemDrop.ItemData PickItem(bool special)
        {
            if (_humanoid == null)
            {
                return null;
            }

            List<ItemDrop.ItemData> items = _humanoid.GetInventory().GetAllItems();

            // A special item missing from the inventory falls through to the normal items.
            if (special && _kind.SpecialItem != null)
            {
                ItemDrop.ItemData chosen = Find(items, _kind.SpecialItem);
                if (chosen != null)
                {
                    return chosen;
                }
            }

            if (_kind.Items.Length > 0)
            {
                // A random starting point rotates the wolf's three attacks while still trying each
                // once. With 3 items and a start of 2 the order is 2, 0, 1.
                int start = UnityEngine.Random.Range(0, _kind.Items.Length);
                for (int i = 0; i < _kind.Items.Length; i++)
                {
                    ItemDrop.ItemData chosen = Find(items, _kind.Items[(start + i) % _kind.Items.Length]);
                    if (chosen != null)
                    {
                        return chosen;
                    }
                }
            }

            // Whatever it was given that is an attack at all — a sword, an axe, a polearm.
            foreach (ItemDrop.ItemData item in items)
            {
                if (item.IsWeapon() && item.HavePrimaryAttack())
                {
                    return item;
                }
            }

            return null;
        }

        private static ItemDrop.ItemData Find(List<ItemDrop.ItemData> items, string prefab)
        {
            foreach (ItemDrop.ItemData item in items)
            {
                // Items with no drop prefab can never match.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    return item;
                }
            }
            return null;
        }

        // ----- the hit ----------------------------------------------------------------------------

        internal void Update()
        {
            // The timeout, dashes and flop ends run only where the mount is owned.
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            if (_pending != Special.None && Time.time - _pendingSince > PendingTimeout)
            {
                _pending = Special.None;
            }

            if (_dash != Special.None)
            {
                UpdateDash();
            }

            // Zeroing after the removal keeps it to one removal.
            if (_flopUntil > 0f && Time.time >= _flopUntil)
            {
                _flopUntil = 0f;
                SealMount.Flopping.Remove(_character);
            }
        }

        private void OnTrigger()
        {
            // Cleared before the switch, so only the first trigger after a swing runs the special.
            Special special = _pending;
            _pending = Special.None;

            switch (special)
            {
                case Special.Lightning:
                    // _pendingEmpowered and _pendingAim are never cleared. They are read only
                    // while a special is pending.
                    Lightning(_pendingEmpowered);
                    break;
                case Special.Fireball:
                    Fireballs(_pendingEmpowered, _pendingAim);
                    break;
                case Special.Stomp:
                    Quake(_pendingEmpowered);
                    break;
                case Special.Surge:
                    Surge(_pendingEmpowered);
                    break;
                case Special.Charge:
                case Special.Pounce:
                    // The swing was the wind-up; the arriving is the dash's.
                    break;
            }
        }

        // ----- the specials -----------------------------------------------------------------------

        /// <summary>The creature's own size, never taken below half.</summary>
        private float Unit => Mathf.Max(0.5f, _character.transform.lossyScale.x);

        /// <summary>
        /// The config scale, never below 0, times the pet's AttackMultiplier, or times 1 without a
        /// pet. With 1.2 and 1.5 the factor is 1.8, turning the 70 lightning of a plain horn strike
        /// into 126.
        /// </summary>
        private float DamageScale =>
            Mathf.Max(0f, RiftMagic.Config.RiftConfig.MountSpecialDamage.Value) * (_pet != null ? _pet.AttackMultiplier : 1f);

        /// <summary>
        /// Moose's horns. A strip ahead of it rather than a circle, because a set of antlers does not
        /// swing all round its head.
        /// </summary>
        private void Lightning(bool empowered)
        {
            Transform trans = _character.transform;
            Vector3 forward = Flat(trans.forward);
            float range = empowered ? 28f : 20f;
            // width is half the strip. At Unit 1 a plain strike covers 2m either side of the line,
            // plus the target's radius, out to 20m.
            float width = (empowered ? 3f : 2f) * Unit;

            SpawnFx("fx_eikthyr_forwardshockwave", trans.position, Quaternion.LookRotation(forward),
                empowered ? 1.4f : 1f);

            HitData hit = NewHit(forward, 200f);
            hit.m_damage.m_lightning = (empowered ? 110f : 70f) * DamageScale;

            Vector3 origin = trans.position;
            HitEnemies(c =>
            {
                // Flattened, so height above or below the beast does not count.
                Vector3 toward = Flat(c.GetCenterPoint() - origin);
                float along = Vector3.Dot(toward, forward);
                if (along < 0f || along > range)
                {
                    return false;
                }
                Vector3 off = toward - forward * along;
                return off.magnitude <= width + c.GetRadius();
            }, hit);
        }

        /// <summary>
        /// The Asksvin's spit — the staff's own projectile, aimed with the rider's camera the way a
        /// cast from a hand is.
        /// </summary>
        private void Fireballs(bool empowered, Vector3 aim)
        {
            GameObject prefab = Prefab("staff_fireball_projectile");
            // A missing projectile prefab means no spit, and Prefab has already logged it.
            if (prefab == null)
            {
                return;
            }

            // Starts 0.6 × Unit along the aim from the head, which is 0.9m at Unit 1.5.
            Vector3 mouth = Mouth() + aim * (0.6f * Unit);
            // Empowered spit is three shots fanned 9° apart.
            float[] spread = empowered ? new[] { -9f, 0f, 9f } : new[] { 0f };

            foreach (float degrees in spread)
            {
                // Turned about world up only, so every shot keeps the aim's pitch.
                Vector3 dir = Quaternion.AngleAxis(degrees, Vector3.up) * aim;
                GameObject obj = UnityEngine.Object.Instantiate(prefab, mouth, Quaternion.LookRotation(dir));
                Projectile projectile = obj.GetComponent<Projectile>();
                if (projectile == null)
                {
                    continue;
                }

                HitData hit = NewHit(dir, 80f);
                hit.m_damage.m_fire = 90f * DamageScale;
                hit.m_damage.m_blunt = 60f * DamageScale;

                // The shot flies at 25 along its own direction.
                projectile.Setup(_character, dir * 25f, 50f, hit, null, null);
            }
        }

        /// <summary>
        /// Lox's stomp — the shockwave lands on the ground ahead of it rather than under it, which is
        /// how the beast does it.
        /// </summary>
        private void Quake(bool empowered)
        {
            Transform trans = _character.transform;
            Vector3 forward = Flat(trans.forward);
            Vector3 centre = trans.position + forward * (2.5f * Unit);
            // At Unit 1.5 the radius is 8, or 12 empowered. At Unit 1 it is about 5.3.
            float radius = (empowered ? 12f : 8f) * Unit / 1.5f;

            SpawnFx("vfx_lox_groundslam", centre, Quaternion.identity, empowered ? 2.2f : 1.6f);
            SpawnFx("vfx_gdking_stomp", centre, Quaternion.identity, empowered ? 1.5f : 1.1f);
            if (empowered)
            {
                // The frost burst only for an empowered stomp.
                SpawnFx("fx_frozenking_punch_aoe", centre, Quaternion.identity, 1f);
            }

            // No direction is given here because HitEnemies gives each target its own, pointing
            // away from the centre.
            HitData hit = NewHit(Vector3.zero, empowered ? 250f : 150f);
            hit.m_damage.m_blunt = (empowered ? 160f : 100f) * DamageScale;
            hit.m_staggerMultiplier = 3f;

            // Measured flat from the target's feet, not its centre point.
            HitEnemies(c => Flat(c.transform.position - centre).magnitude <= radius + c.GetRadius(), hit, centre);
        }

        /// <summary>
        /// Serpent's surge. A wall of water ahead of it and a wave that keeps going the way it faces,
        /// hitting everything in a cone.
        /// </summary>
        private void Surge(bool empowered)
        {
            Transform trans = _character.transform;
            Vector3 forward = Flat(trans.forward);
            Vector3 mouth = Mouth();
            float range = empowered ? 20f : 14f;

            SpawnFx("fx_WaterImpact_Big", mouth, Quaternion.LookRotation(forward), empowered ? 1.6f : 1.2f);
            // A splash every 4m from 4m out to range: three at 14, five at 20.
            for (float along = 4f; along <= range; along += 4f)
            {
                Vector3 where = mouth + forward * along;
                where.y = trans.position.y;
                SpawnFx("vfx_WaterImpact_VikingShip", where, Quaternion.LookRotation(forward),
                    empowered ? 1.4f : 1f);
            }

            HitData hit = NewHit(forward, empowered ? 300f : 200f);
            hit.m_damage.m_blunt = (empowered ? 50f : 30f) * DamageScale;
            hit.m_staggerMultiplier = 3f;

            HitEnemies(c =>
            {
                Vector3 toward = Flat(c.GetCenterPoint() - mouth);
                // A cone 35° either side of forward, 70° across.
                return toward.magnitude <= range + c.GetRadius() && Vector3.Angle(forward, toward) <= 35f;
            }, hit, mouth);
        }

        // ----- dashes -----------------------------------------------------------------------------

        /// <summary>
        /// The dash is driven by the owner: <c>m_pushForce</c> is what carries the boar or wolf forward
        /// each frame until it runs out.
        /// </summary>
        private void StartDash(Special kind, bool empowered, Vector3 flat)
        {
            _dash = kind;
            _dashEmpowered = empowered;
            // With no flat aim the dash goes the way the beast faces.
            _dashDir = flat.sqrMagnitude > 0.01f ? flat.normalized : Flat(_character.transform.forward);
            _dashHit.Clear();
            // A charge lasts 0.45s, or 0.75s empowered. A pounce lasts 0.45s, or 0.65s empowered.
            float seconds = kind == Special.Charge
                ? empowered ? ChargeSecondsEmpowered : ChargeSeconds
                : empowered ? PounceSecondsEmpowered : PounceSeconds;
            _dashUntil = Time.time + seconds;

            if (kind == Special.Pounce)
            {
                // And it leaves the ground.
                Vector3 vel = _character.m_body.linearVelocity;
                // Only the vertical speed is replaced, so horizontal motion carries on.
                vel.y = empowered ? PounceLiftEmpowered : PounceLift;
                _character.m_body.linearVelocity = vel;
            }
        }

        private void UpdateDash()
        {
            if (Time.time >= _dashUntil || _character.IsDead())
            {
                _dash = Special.None;
                return;
            }

            // Renewed every frame while the dash lasts: a push of 10 along its direction.
            _character.m_pushForce = _dashDir * 10f;

            // Hits land within DashReach × Unit, plus the target's radius, of a point 1.25 × Unit
            // ahead. At Unit 1 that is 2.5m around a point 1.25m ahead.
            Vector3 nose = _character.transform.position + _dashDir * (1.25f * Unit);
            float reach = DashReach * Unit;
            bool pounce = _dash == Special.Pounce;

            foreach (Character target in Character.GetAllCharacters())
            {
                if (!IsTarget(target) || _dashHit.Contains(target))
                {
                    continue;
                }

                if (Flat(target.transform.position - nose).magnitude > reach + target.GetRadius())
                {
                    continue;
                }

                // Marked before the damage so a target is struck once per dash.
                _dashHit.Add(target);

                // A pounce pushes 60 and deals slash. A charge pushes 180 and deals blunt.
                HitData hit = NewHit(_dashDir, pounce ? 60f : 180f);
                if (pounce)
                {
                    hit.m_damage.m_slash = (_dashEmpowered ? 150f : 95f) * DamageScale;
                }
                else
                {
                    hit.m_damage.m_blunt = (_dashEmpowered ? 80f : 50f) * DamageScale;
                }
                hit.m_staggerMultiplier = pounce ? 1.5f : 2.5f;
                hit.m_point = target.GetCenterPoint();

                target.Damage(hit);

                if (pounce)
                {
                    // One target and it is over.
                    _dashUntil = 0f;
                    _dash = Special.None;
                    return;
                }
            }
        }

        // ----- what a special may touch -----------------------------------------------------------

        private bool IsTarget(Character c)
        {
            // Excludes the beast itself, the dead, and anything BaseAI does not count as its
            // enemy.
            return c != null && c != _character && !c.IsDead() && BaseAI.IsEnemy(_character, c);
        }

        private HitData NewHit(Vector3 dir, float pushForce)
        {
            HitData hit = new HitData
            {
                m_dir = dir,
                m_pushForce = pushForce,
                m_skill = Skills.SkillType.None,
                m_blockable = true,
                m_dodgeable = true
            };
            // Every hit is credited to the beast, not to its rider.
            hit.SetAttacker(_character);
            return hit;
        }

        /// <summary>
        /// Everything in <paramref name="inside"/> that is an enemy of the beast, each hit with its own
        /// copy of <paramref name="template"/>, pushed away from <paramref name="away"/> when given.
        /// </summary>
        private void HitEnemies(System.Func<Character, bool> inside, HitData template, Vector3? away = null)
        {
            // All targets are gathered before any hit lands, so each is picked against the same
            // state.
            List<Character> hit = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (IsTarget(c) && inside(c))
                {
                    hit.Add(c);
                }
            }

            foreach (Character c in hit)
            {
                // Each target gets its own clone because m_point and m_dir are set per target.
                HitData data = template.Clone();
                data.m_point = c.GetCenterPoint();
                if (away != null)
                {
                    Vector3 from = Flat(c.transform.position - away.Value);
                    // A target standing on the point is pushed the way the beast faces.
                    data.m_dir = from.sqrMagnitude > 0.01f ? from.normalized : Flat(_character.transform.forward);
                }
                c.Damage(data);
            }
        }

        private Vector3 Mouth()
        {
            Transform head = CompanionRig.FindHead(_character.transform);
            Transform trans = _character.transform;
            // Without a head bone, the mouth is one Unit above the origin along the beast's up.
            return head != null ? head.position : trans.position + trans.up * (1f * Unit);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        // ----- the effect -------------------------------------------------------------------------

        /// <summary>
        /// Plays an effect at <paramref name="position"/> where every client can see it. A prefab that
        /// is itself a <c>ZNetView</c> syncs on its own, so it is only instantiated here; any other is
        /// sent to everybody and <see cref="RPC_Fx"/> spawns it there.
        /// </summary>
        private void SpawnFx(string name, Vector3 position, Quaternion rotation, float scale)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null)
            {
                return;
            }

            // A networked prefab spawns only here, on the owner, and syncs itself. Any other goes
            // to everybody, this client included.
            if (prefab.GetComponent<ZNetView>() != null)
            {
                UnityEngine.Object.Instantiate(prefab, position, rotation).transform.localScale *= scale;
                return;
            }

            _nview.InvokeRPC(ZNetView.Everybody, FxRpc, name, position, rotation, scale);
        }

        internal static void RPC_Fx(long sender, string name, Vector3 position, Quaternion rotation, float scale)
        {
            GameObject prefab = Prefab(name);
            // Networked prefabs are refused here because the owner has already spawned them.
            if (prefab == null || prefab.GetComponent<ZNetView>() != null)
            {
                return;
            }
            UnityEngine.Object.Instantiate(prefab, position, rotation).transform.localScale *= scale;
        }

        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>();

        private static GameObject Prefab(string name)
        {
            // A cached miss or a destroyed prefab is looked up again on each call, and a miss is
            // logged again each time.
            if (PrefabCache.TryGetValue(name, out GameObject cached) && cached != null)
            {
                return cached;
            }

            // The scene's prefabs are tried first, then Jotunn's prefab cache.
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null)
            {
                found = PrefabManager.Cache.GetPrefab<GameObject>(name);
            }
            if (found == null)
            {
                Jotunn.Logger.LogWarning($"Mount attack: could not find '{name}'.");
            }

            PrefabCache[name] = found;
            return found;
        }

        /// <summary>
        /// A weapon's attack reaches <c>OnAttackTrigger</c> whoever owns the Humanoid, so this ignores
        /// players and any creature with no special waiting.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnAttackTrigger))]
        private static class AttackTrigger
        {
            private static void Postfix(Humanoid __instance)
            {
                // Only the owner of a non-player Humanoid goes on, since that is where _pending is
                // kept.
                if (__instance.IsPlayer() || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    return;
                }

                RiftCompanion pet = __instance.GetComponent<RiftCompanion>();
                if (pet != null && pet.MountAttack != null && pet.MountAttack._pending != Special.None)
                {
                    pet.MountAttack.OnTrigger();
                }
            }
        }
    }
}
