using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>Holds the head up by a height while something rides in the creature's saddle.</summary>
    /// <remarks>
    /// The lift is spread over the neck chain: the head bone and up to three single-child ancestors without a skinned mesh. Each bone takes a rising share of the lift, so the head ends up raised by the full height in world space. The animated pose of the chain is kept and put back when the lift eases out or the driver is removed.
    /// </remarks>
    internal class MountHeadLift : MonoBehaviour
    {
        private const float EaseSeconds = 0.75f;
        private const int MaxNeck = 4;

        private CompanionSpecies _species;
        private Sadle _saddle;
        private Transform[] _neck;
        private float[] _share;
        private Vector3[] _animated;
        private Vector3[] _written;
        private bool _lifted;
        private float _weight;

        // frame of the last apply -- LateUpdate and Settle may both get here in one frame and the write must happen once
        private int _settledFrame = -1;

        /// <summary>Adds a lift for a creature, or returns null when the species has no lift or no head is found.</summary>
        /// <remarks>The neck chain runs from the head up through single-child ancestors without a skinned mesh, stopping at four bones or at the creature root.</remarks>
        internal static MountHeadLift Attach(Character character, CompanionSpecies species, Sadle saddle)
        {
            if (character == null || species == null || species.RideHeadLift == null)
                return null;

            Transform head = CompanionRig.FindHead(character.transform);
            if (head == null)
                return null;

            // the head first, then each ancestor up to (not including) the creature root
            System.Collections.Generic.List<Transform> chain = new System.Collections.Generic.List<Transform> { head };
            for (Transform up = head.parent; up != null && up != character.transform && chain.Count < MaxNeck; up = up.parent)
            {
                if (up.childCount != 1 || up.GetComponent<SkinnedMeshRenderer>() != null)
                    break;
                chain.Add(up);
            }
            chain.Reverse();

            MountHeadLift lift = character.gameObject.AddComponent<MountHeadLift>();
            lift._species = species;
            lift._saddle = saddle;
            lift._neck = chain.ToArray();

            // each bone's share rises to 1 at the head, which then rides the full lift above its own animated position
            lift._share = new float[chain.Count];
            for (int i = 0; i < chain.Count; i++)
                lift._share[i] = (i + 1f) / chain.Count;

            lift._animated = new Vector3[chain.Count];
            lift._written = new Vector3[chain.Count];
            return lift;
        }

        /// <summary>Restores the neck and removes the driver.</summary>
        internal void Detach()
        {
            Restore();
            Destroy(this);
        }

        /// <summary>Applies this creature's lift now, if it has one.</summary>
        /// <remarks>
        /// Code that moves the creature's bones can call this to apply the lift right after its own write. Applying happens at most once per frame, so an early apply and a later LateUpdate do not double-lift. Does nothing for a creature without a lift driver.
        /// </remarks>
        internal static void Settle(Transform creature)
        {
            if (creature == null)
                return;

            MountHeadLift lift = creature.GetComponentInParent<MountHeadLift>();
            if (lift != null)
                lift.Apply();
        }

        private void LateUpdate()
        {
            Apply();
        }

        private void Apply()
        {
            if (_settledFrame == Time.frameCount)
                return;
            _settledFrame = Time.frameCount;

            bool rider = _saddle != null && _saddle.isActiveAndEnabled && _saddle.HaveValidUser();

            // ease toward the lift when a rider is up and back to nothing when the seat empties
            _weight = Mathf.MoveTowards(_weight, rider ? 1f : 0f, Time.deltaTime / EaseSeconds);
            float lift = Mathf.Max(0f, _species.RideHeadLift.Value) * Mathf.SmoothStep(0f, 1f, _weight);

            // bones moved by something else since the last write hold new animation
            for (int i = 0; i < _neck.Length; i++)
            {
                if (_neck[i] == null)
                    return;

                Vector3 local = _neck[i].localPosition;
                if (!_lifted || local != _written[i])
                    _animated[i] = local;
            }

            if (lift <= 0.001f)
            {
                Restore();
                return;
            }

            // lift from the animated pose, not the last lifted one, so the lift does not compound frame to frame
            for (int i = 0; i < _neck.Length; i++)
                _neck[i].localPosition = _animated[i];

            float added = 0f;
            for (int i = 0; i < _neck.Length; i++)
            {
                float share = _share[i] * lift - added;
                _neck[i].position += Vector3.up * share;
                added += share;
            }

            for (int i = 0; i < _neck.Length; i++)
                _written[i] = _neck[i].localPosition;

            _lifted = true;
        }

        private void Restore()
        {
            if (!_lifted)
                return;

            for (int i = 0; i < _neck.Length; i++)
            {
                if (_neck[i] != null)
                    _neck[i].localPosition = _animated[i];
            }
            _lifted = false;
        }
    }
}
