using System.Collections.Generic;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// The sigil that opens at your feet while you cast a rift, in the rift's
    /// purple, shown for your own cast and for other players' casts.
    ///
    /// It grows from a small core outward rather than simply fading in, and
    /// spins faster as the cast progresses, so it reads as a charge-up
    /// rather than as an object appearing.
    ///
    /// The caster's own view is driven from its render frame in step with the
    /// meter; everyone else's is rebuilt from the few numbers they are sent.
    /// </summary>
    internal static class RiftCastSigil
    {
        /// <summary>The ring's diameter when it opens, as a fraction of its
        /// diameter when the cast lands. Small but not zero, or there is
        /// nothing to grow out of.</summary>
        private const float StartFraction = 0.04f;

        /// <summary>How fast it turns while it is forming.</summary>
        private const float BaseSpin = 25f;

        /// <summary>And at its fullest. The progress is squared, so it barely
        /// speeds up until the ring is most of the way open and then runs
        /// away with it.</summary>
        private const float PeakSpin = 720f;

        /// <summary>Lifted off the ground, or its lower half is buried.</summary>
        private const float GroundOffset = 0.07f;

        /// <summary>After this long without being told otherwise, a remote
        /// sigil is dropped.</summary>
        private const float RemoteTimeout = 1.5f;

        // ---------------------------------------------------------------

        private static View _local;
        private static readonly Dictionary<long, Remote> Remotes = new Dictionary<long, Remote>();

        /// <summary>
        /// Drawn every rendered frame from the cast itself, which is what makes
        /// it turn at the meter's rate rather than at the network tick's.
        /// </summary>
        internal static void Show(Vector3 groundPoint, float fullRingDiameter, float progress)
        {
            if (Player.m_localPlayer == null) return;

            if (_local == null) _local = new View("RM_RiftCastSigil");
            _local.Show(groundPoint, fullRingDiameter, progress);
        }

        internal static void Hide()
        {
            if (_local != null) _local.Hide();
        }

        // ---------------------------------------------------------------
        // Everyone else's.

        internal static void ShowRemote(long caster, Vector3 groundPoint, float fullRingDiameter, float progress, float secondsLeft)
        {
            if (Player.m_localPlayer == null) return;

            if (!Remotes.TryGetValue(caster, out Remote remote))
            {
                remote = new Remote
                {
                    View  = new View("RM_RiftCastSigil_remote"),
                    Point = groundPoint,
                };
                Remotes[caster] = remote;
            }

            remote.Target   = groundPoint;
            remote.Ring     = fullRingDiameter;
            progress        = Mathf.Clamp01(progress);

            // A packet that arrived late reports progress the dead reckoning
            // has already gone past; trusting it verbatim is what made the
            // ring stutter back. A large drop is taken as a new cast.
            remote.Progress = progress + 0.25f < remote.Progress
                ? progress
                : Mathf.Max(remote.Progress, progress);

            // The rate that fills the ring exactly when the caster's cast ends.
            remote.Rate = secondsLeft > 0.01f
                ? (1f - remote.Progress) / secondsLeft
                : 0f;
            remote.LastHeard = Time.time;
        }

        internal static void HideRemote(long caster)
        {
            if (!Remotes.TryGetValue(caster, out Remote remote)) return;
            remote.View.Destroy();
            Remotes.Remove(caster);
        }

        /// <summary>Run every frame; carries each remote ring forward on its own.</summary>
        internal static void TickRemotes()
        {
            if (Remotes.Count == 0) return;

            List<long> stale = null;
            foreach (KeyValuePair<long, Remote> entry in Remotes)
            {
                Remote remote = entry.Value;

                if (Time.time - remote.LastHeard > RemoteTimeout)
                {
                    (stale ?? (stale = new List<long>())).Add(entry.Key);
                    continue;
                }

                remote.Progress = Mathf.Min(1f, remote.Progress + remote.Rate * Time.deltaTime);
                remote.Point    = Vector3.Lerp(remote.Point, remote.Target,
                                      1f - Mathf.Exp(-6f * Time.deltaTime));

                remote.View.Show(remote.Point, remote.Ring, remote.Progress);
            }

            if (stale != null)
                foreach (long caster in stale) HideRemote(caster);
        }

        internal static void Reset()
        {
            if (_local != null) _local.Destroy();
            _local = null;

            foreach (Remote remote in Remotes.Values) remote.View.Destroy();
            Remotes.Clear();
        }

        private class Remote
        {
            public View View;
            public Vector3 Point;
            public Vector3 Target;
            public float Ring;
            public float Progress;
            public float Rate;
            public float LastHeard;
        }

        // ---------------------------------------------------------------

        /// <summary>
        /// One drawn sigil. A material on a quad and a light under it, nothing
        /// else: it costs next to nothing, so everyone in range can see every
        /// cast.
        /// </summary>
        private sealed class View
        {
            private readonly string _name;

            private GameObject _root;
            private Transform _quad;
            private Material _material;
            private Light _light;

            internal View(string name)
            {
                _name = name;
            }

            internal void Show(Vector3 groundPoint, float fullRingDiameter, float progress)
            {
                if (_root == null) Build();
                if (_root == null) return;

                if (!_root.activeSelf) _root.SetActive(true);

                progress = Mathf.Clamp01(progress);
                _root.transform.position = groundPoint + Vector3.up * GroundOffset;

                // The ring is drawn to eased progress, so it opens fast and
                // then settles rather than creeping the whole way.
                float eased = 1f - (1f - progress) * (1f - progress);
                float diameter = Mathf.Lerp(fullRingDiameter * StartFraction,
                                            fullRingDiameter, eased);
                Sigil.SetRingDiameter(_quad, diameter);

                float spin = Mathf.Lerp(BaseSpin, PeakSpin, progress * progress);
                Sigil.Spin(_quad, spin * Time.deltaTime);

                float alpha = Mathf.Lerp(0.55f, 1f, progress);
                GlowMaterials.SetAlpha(_material, alpha);

                if (_light != null)
                {
                    _light.range = Mathf.Max(2f, diameter * 0.75f);
                    _light.intensity = Mathf.Lerp(0.5f, 2.4f, progress);
                }
            }

            internal void Hide()
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
            }

            internal void Destroy()
            {
                if (_root != null) Object.Destroy(_root);
                if (_material != null) Object.Destroy(_material);
                _root = null;
                _quad = null;
                _material = null;
                _light = null;
            }

            private void Build()
            {
                _root = new GameObject(_name);
                Object.DontDestroyOnLoad(_root);

                _light = _root.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Sigil.Purple;
                _light.shadows = LightShadows.None;

                // Bright, so it reads in the sun rather than only at night.
                _quad = Sigil.Create(_root.transform, 1f, ownMaterial: true, out _material);
            }
        }
    }
}
