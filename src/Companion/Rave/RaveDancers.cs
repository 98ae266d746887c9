using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RiftMagic.Companion.Rave
{
    /// The rave-floor dancers: everyone in range doing the dance or vibe
    /// emote is lifted, spun with the beat and tinted with a shifting colour.
    ///
    /// The local player, while dancing, also circles the centre of the floor
    /// at their own distance from it. Players doing the headbang emote fire a
    /// short laser from their hand on every pump of the fist.
    internal sealed class RaveDancers
    {
        private const float Range = 40f;

        /// One full turn every two beats.
        private const float SpinDegreesPerBeat = 720f;

        private const float FloatHeight = 1.5f;
        private const float FloatBob = 0.5f;

        /// Laps of the floor edge, in beats.
        private const float LapBeats = 32f;
        private const float LapNear = 3f;
        private const float LapFar = 12f;

        private const float PumpRise = 0.12f;
        private const float LaserSeconds = 0.35f;

        /// How often surrounding renderers are picked up to carry the flicker.
        private const float CoverInterval = 0.5f;

        private const float OverlayStrength = 0.55f;

        /// One record per dancer. The visual and its local pose are cached so
        /// the transform can be put back exactly when the emote stops.
        private readonly Dictionary<Player, Dancer> _dancers = new Dictionary<Player, Dancer>();

        private sealed class Dancer
        {
            internal Transform Visual;
            internal Quaternion Rotation;
            internal Vector3 Position;
            internal Material Overlay;
            internal float NextCover;

            internal readonly HashSet<Renderer> Covered = new HashSet<Renderer>();

            /// <summary>
            /// This starts at the maximum so the first reading becomes the low point.
            /// </summary>
            internal float HandLow = float.MaxValue;
            internal float HandLast;
            internal bool Rising;

            internal float LapRadius;
            internal float LapStart;
            internal float LapBeat;
        }

        private readonly Dictionary<Player, Dancer> _bangers = new Dictionary<Player, Dancer>();
        private readonly List<KeyValuePair<LineRenderer, float>> _lasers
            = new List<KeyValuePair<LineRenderer, float>>();
        private readonly Vector3 _centre;
        private readonly double _start;

        /// The firework effects listed by a fireplace prefab.
        private static List<EffectList> _fireworks;

        internal RaveDancers(Vector3 centre, double start)
        {
            _centre = centre;
            _start = start;
        }

        internal void Update()
        {
            float beats = RaveBeat.Beats(_start);
            // A player missing from this set is stopped, whether they stopped the emote, left
            // range or are gone.
            var seen = new HashSet<Player>();

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.m_nview == null || !player.m_nview.IsValid()) continue;
                if (Vector3.Distance(player.transform.position, _centre) > Range) continue;

                string emote = player.m_nview.GetZDO().GetString(ZDOVars.s_emote, "");

                if (emote == "dance" || emote == "vibe")
                {
                    seen.Add(player);
                    Party(player, beats);

                    continue;
                }

                if (emote == "headbang") Headbang(player);
            }

            // Whoever stopped emoting gets put back.
            foreach (var player in _dancers.Keys.Where(p => !seen.Contains(p)).ToList()) Stop(player);

            UpdateLasers();
        }

        private void Party(Player player, float beats)
        {
            if (!_dancers.TryGetValue(player, out var d))
            {
                var visual = player.transform.Find("Visual");

                if (visual == null) return;

                d = new Dancer { Visual = visual, Rotation = visual.localRotation, Position = visual.localPosition };
                d.Overlay = new Material(RaveBeat.Glow) { name = "RM rave dancer" };

                var outward = player.transform.position - _centre;
                outward.y = 0f;
                // The lap radius is held between 3 and 12 m, so a dancer who starts 20 m out is
                // pulled in to 12.
                d.LapRadius = Mathf.Clamp(outward.magnitude, LapNear, LapFar);
                // Atan2(z, x) matches the cos/sin on x and z in Lap, so the lap begins at the
                // dancer's own bearing.
                d.LapStart = Mathf.Atan2(outward.z, outward.x);
                d.LapBeat = beats;

                _dancers[player] = d;
            }

            // Spin it, and bob it, and let the beat flicker run across it.
            d.Visual.localRotation = d.Rotation
                * Quaternion.Euler(0f, beats * SpinDegreesPerBeat, 0f);
            // The bob runs on sin(beats·π), one cycle every two beats, between 1.0 and 2.0 above
            // the resting position.
            d.Visual.localPosition = d.Position
                + Vector3.up * (FloatHeight + FloatBob * Mathf.Sin(beats * Mathf.PI));

            if (player == Player.m_localPlayer) Lap(player, d, beats);

            // The renderer scan runs at most twice a second. Renderers that appear later are
            // caught within half a second, and covered ones are skipped so the overlay is never
            // added twice.
            if (Time.time >= d.NextCover)
            {
                d.NextCover = Time.time + CoverInterval;

                foreach (var renderer in d.Visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle and line renderers, the fist lasers included, never get the
                    // overlay.
                    if (renderer is ParticleSystemRenderer || renderer is LineRenderer) continue;
                    if (d.Covered.Contains(renderer)) continue;

                    var materials = renderer.sharedMaterials.ToList();
                    materials.Add(d.Overlay);
                    renderer.sharedMaterials = materials.ToArray();
                    d.Covered.Add(renderer);
                }
            }

            var hue = RaveBeat.Hue(beats * 0.25f, 1f);
            hue.a = OverlayStrength;

            if (d.Overlay.HasProperty("_TintColor")) d.Overlay.SetColor("_TintColor", hue);
            if (d.Overlay.HasProperty("_Color")) d.Overlay.SetColor("_Color", hue);
        }

        /// Moves the local player round a circle about the centre, one lap
        /// every LapBeats beats, starting from where the dance began. Only the
        /// horizontal position is set; the height is left as it is.
        private void Lap(Player player, Dancer d, float beats)
        {
            // One lap takes 32 beats, so 8 beats after the dance began the angle is a quarter turn
            // on.
            float angle = d.LapStart + (beats - d.LapBeat) / LapBeats * Mathf.PI * 2f;

            var target = _centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * d.LapRadius;

            var here = player.transform.position;
            var next = new Vector3(target.x, here.y, target.z);

            player.transform.position = next;
            // The rigidbody is moved as well, so the physics step does not set the player back.
            if (player.m_body != null) player.m_body.position = next;
        }

        private void Stop(Player player)
        {
            if (!_dancers.TryGetValue(player, out var d)) return;

            _dancers.Remove(player);

            if (d.Visual != null)
            {
                d.Visual.localRotation = d.Rotation;
                d.Visual.localPosition = d.Position;
            }

            // Take the overlay back out the same way it went in.
            foreach (var renderer in d.Covered)
            {
                if (renderer == null) continue;

                // This filters by reference, removing every slot holding this overlay.
                renderer.sharedMaterials = renderer.sharedMaterials.Where(m => m != d.Overlay).ToArray();
            }

            // The overlay is destroyed only after no covered renderer still lists it.
            Object.Destroy(d.Overlay);
        }

        private void Headbang(Player player)
        {
            var hand = player.m_visEquipment != null ? player.m_visEquipment.m_rightHand : null;
            if (hand == null) return;

            if (!_bangers.TryGetValue(player, out var d))
            {
                d = new Dancer();
                _bangers[player] = d;
            }

            // How high the hand is right now, in the body's own space so the
            // player moving or turning doesn't read as a pump.
            var height = player.transform.InverseTransformPoint(hand.position).y;

            // An up-then-down reversal is one pump of the fist — but only if the
            // hand actually rose far enough. Smaller wobbles fire nothing.
            if (height > d.HandLast)
            {
                d.Rising = true;
            }
            else if (d.Rising && height < d.HandLast)
            {
                d.Rising = false;

                // One pump counts only when the rise exceeds 0.12. Rising from 0.90 to 1.05 and
                // turning down fires; rising to 1.00 does not.
                if (d.HandLast - d.HandLow > PumpRise) Pump(player, hand);

                // The low point resets at each reversal, so the next rise is measured from here.
                d.HandLow = height;
            }

            if (height < d.HandLow) d.HandLow = height;

            d.HandLast = height;
        }

        private void Pump(Player player, Transform hand)
        {
            var colour = RaveBeat.RandomColour();
            // The beam aims mostly upward, two parts up to one part forward, with a random spread,
            // then normalised.
            var direction = (Vector3.up * 2f + player.transform.forward
                + UnityEngine.Random.insideUnitSphere * 0.6f).normalized;

            // The beam is placed in world space from the hand, so it stays
            // where it was fired rather than following the hand around.
            var go = new GameObject("RM_fist_laser");
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = RaveBeat.Glow;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = 0.09f;
            line.startColor = colour;

            colour.a = 0.3f;
            line.endColor = colour;

            line.SetPosition(0, hand.position);
            line.SetPosition(1, hand.position + direction * Range);

            _lasers.Add(new KeyValuePair<LineRenderer, float>(line, Time.time + LaserSeconds));

            // Only the local player's own pump sets off a firework burst at
            // the hand.
            if (player == Player.m_localPlayer)
            {
                var bursts = Fireworks();
                if (bursts.Count > 0)
                {
                    bursts[UnityEngine.Random.Range(0, bursts.Count)].Create(
                        hand.position, Quaternion.FromToRotation(Vector3.up, direction));
                }
            }
        }

        /// Narrows each beam as it ages and removes the expired ones.
        private void UpdateLasers()
        {
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = _lasers.Count - 1; i >= 0; i--)
            {
                var line = _lasers[i].Key;
                float left = _lasers[i].Value - Time.time;

                if (line == null || left <= 0f)
                {
                    if (line != null) Object.Destroy(line.gameObject);
                    _lasers.RemoveAt(i);
                    continue;
                }

                // Width shrinks linearly with time left; halfway through, it is 0.045.
                line.widthMultiplier = 0.09f * (left / LaserSeconds);
            }
        }

        private static List<EffectList> Fireworks()
        {
            // The list is static, so it is built once and shared by every instance.
            if (_fireworks != null) return _fireworks;

            _fireworks = new List<EffectList>();

            var scene = ZNetScene.instance;
            if (scene == null) return _fireworks;

            // The first fireplace prefab that lists fireworks supplies them.
            foreach (var prefab in scene.m_prefabs)
            {
                var fireplace = prefab != null ? prefab.GetComponent<Fireplace>() : null;

                if (fireplace == null || fireplace.m_fireworkItemList == null) continue;

                foreach (var firework in fireplace.m_fireworkItemList)
                {
                    if (firework.m_fireworksEffects != null)
                        _fireworks.Add(firework.m_fireworksEffects);
                }

                if (_fireworks.Count > 0) break;
            }

            return _fireworks;
        }

        internal void Destroy()
        {
            // This copies the keys first because Stop removes entries from _dancers.
            foreach (var player in _dancers.Keys.ToList()) Stop(player);

            // The lasers are plain scene objects and would otherwise stay behind.
            foreach (var laser in _lasers)
            {
                if (laser.Key != null) Object.Destroy(laser.Key.gameObject);
            }
            _lasers.Clear();
        }
    }
}
