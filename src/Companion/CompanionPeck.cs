using UnityEngine;

namespace RiftMagic.Companion
{
    // A companion's peck: while its target stands close in front of it, it plays a quick
    // strike, and part way through it (Land) the owner deals the hit. The strike plays on
    // every peer; a species without peck damage never pecks.
    internal sealed class CompanionPeck
    {
        internal const string PeckRpc = "RM_Peck";

        private const float Speed = 2.5f;               // playback speed of the strike
        private const float LandsAt = 0.2f;             // when the hit lands (Land)
        private const float EndsAt = 0.5f;              // when the strike is done
        private const float Cooldown = 1.1f;            // a bit longer than the strike, so no loop
        private const float ThinkInterval = 0.2f;
        private const float MaxAimAngle = 50f;          // only peck what is in front of it
        private const float Reach = 0.6f;               // gap allowed between both bodies, scaled with the body

        private readonly RiftCompanion _pet;
        private readonly Character _character;
        private readonly ZNetView _nview;
        private readonly MonsterAI _ai;
        private readonly Tameable _tameable;
        private readonly CompanionSpecies _species;

        private Animator _animator;
        private float _cooldown;
        private float _think;
        private bool _landed;
        private Character _target;
        private float _playing = -1f;                   // seconds into the strike, or -1

        private static readonly int PeckState = Animator.StringToHash("Base Layer.Idle.New State 0");
        private static readonly int MovementState = Animator.StringToHash("Base Layer.Movement");

        internal CompanionPeck(RiftCompanion pet, Character character, ZNetView nview, MonsterAI ai,
            Tameable tameable, CompanionSpecies species)
        {
            _pet = pet;
            _character = character;
            _nview = nview;
            _ai = ai;
            _tameable = tameable;
            _species = species;
        }

        internal bool Enabled => _species.PeckDamage != null && _species.PeckDamage.Value > 0f;

        internal void Update(float dt)
        {
            if (_cooldown > 0f) _cooldown -= dt;
            // This runs before the owner check, so every peer times the strike it was sent.
            if (_playing >= 0f) Play(dt);

            if (!_nview.IsValid() || !_nview.IsOwner() || _cooldown > 0f || _playing >= 0f || !Enabled)
                return;

            _think -= dt;
            if (_think > 0f) return;
            _think = ThinkInterval;

            if (_tameable.HaveRider() || _ai == null || _character.IsDead()) return;
            Character target = _ai.GetTargetCreature();
            if (target == null || target.IsDead() || !InReach(target)) return;

            _target = target;
            // The cooldown is set before the RPC and outlasts the 0.5 s strike, so a new peck
            // cannot start while one plays.
            _cooldown = Cooldown;

            Vector3 toTarget = target.transform.position - _character.transform.position;
            // Y is flattened so the companion turns without tilting.
            _character.SetLookDir(new Vector3(toTarget.x, 0f, toTarget.z), 0f);
            _nview.InvokeRPC(ZNetView.Everybody, PeckRpc);
        }

        internal void RPC_Peck(long sender)
        {
            // The timer starts even when the animator or state is missing, so the hit still lands
            // without the animation.
            _playing = 0f;
            _landed = false;

            Animator animator = Anim;
            if (animator == null || !animator.HasState(0, PeckState)) return;

            // Crossfade, not play, so stopping a run blends in instead of snapping.
            animator.CrossFadeInFixedTime(PeckState, 0.05f);
            animator.speed = Speed;
        }

        private void Play(float dt)
        {
            _playing += dt;

            // LandsAt and EndsAt count game seconds from dt, not animation time, so changing Speed
            // does not move the hit.
            if (!_landed && _playing >= LandsAt)
            {
                _landed = true;
                // _landed is set on every peer, but only the owner deals damage, and only once per
                // strike.
                if (_nview.IsOwner()) Land();
            }

            if (_playing < EndsAt) return;
            _playing = -1f;
            _target = null;

            Animator animator = Anim;
            if (animator == null) return;
            // RPC_Peck sped the animator up to Speed, so this puts it back.
            animator.speed = 1f;
            if (animator.HasState(0, MovementState))
                animator.CrossFadeInFixedTime(MovementState, 0.1f);
        }

        // Runs on the owner when the strike lands. The reach and the cone are checked
        // again: either may have changed while the strike played.
        private void Land()
        {
            Character target = _target;
            if (target == null || target.IsDead() || _character.IsDead() || !InReach(target)) return;

            Vector3 toTarget = target.GetCenterPoint() - _character.GetCenterPoint();

            HitData hit = new HitData();
            hit.m_damage.m_pierce = _species.PeckDamage.Value * _pet.AttackMultiplier;
            // The hit is placed on the target's surface on the side facing the companion.
            hit.m_point = target.GetCenterPoint() - toTarget.normalized * target.GetRadius();
            hit.m_dir = toTarget.normalized;
            hit.m_pushForce = 10f;
            hit.m_blockable = true;  // a shield or a dodge stops it
            hit.m_dodgeable = true;
            hit.m_skill = Skills.SkillType.None;
            hit.SetAttacker(_character);

            target.Damage(hit);
        }

        private bool InReach(Character target)
        {
            Vector3 self = _character.transform.position;
            Vector3 enemy = target.transform.position;
            Vector3 offset = new Vector3(enemy.x - self.x, 0f, enemy.z - self.z);

            float distance = offset.magnitude - _character.GetRadius() - target.GetRadius();
            // Reach grows with the body, but never below half. At scale 2 the gap may be 1.2; at
            // scale 0.3 it is 0.3.
            if (distance > Reach * Mathf.Max(0.5f, _character.transform.lossyScale.x))
                return false;

            // When the centres almost overlap, the angle means nothing, so the target counts as in
            // front.
            if (offset.sqrMagnitude < 0.01f) return true;
            return Vector3.Angle(_character.transform.forward, offset) <= MaxAimAngle;
        }

        private Animator Anim
        {
            get
            {
                // The animator is cached once it is found. While none is found, it is searched for
                // again on each use.
                if (_animator == null) _animator = _character.GetComponentInChildren<Animator>();
                return _animator;
            }
        }
    }
}
