using UnityEngine;
using UnityEngine.Rendering;

namespace RiftMagic.Companion.Rave
{
    /// The laser show around the rave floor: eight emitters ringing the seal,
    /// each running two beams plus a shaft into the sky, off the game's own
    /// line shader.
    ///
    /// Every beam's aim is purely a function of the shared beat and fixed
    /// geometry, so everyone in range sees the same show. Each beam is drawn
    /// twice: a thin core and a wide dim glow behind it.
    internal sealed class RaveLasers
    {
        private const int Emitters = 8;
        private const int BeamsEach = 2;

        /// Distance of the emitters from the seal.
        private const float Radius = 20f;
        private const float Reach = 60f;

        /// Core plus a wide dim shell behind it.
        private const float CoreWidth = 0.014f;
        private const float GlowWidth = 0.12f;
        private const float GlowStrength = 0.22f;

        /// One pattern per this many beats, cycling through all of them.
        private const int BeatsPerPattern = 8;
        private const int Patterns = 9;

        /// Per beam, so the wall stops showing one colour everywhere at once:
        /// some step through flat colours, some strobe on the half beat, some
        /// drift through the hues.
        private enum Tone { Drift, Solid, Strobe }

        private readonly GameObject _root;
        private readonly Transform _seal;
        private readonly double _start;

        /// <summary>
        /// Beam k = i * BeamsEach + j, giving 16 cores and 16 glows.
        /// </summary>
        private readonly LineRenderer[] _cores = new LineRenderer[Emitters * BeamsEach];
        private readonly LineRenderer[] _glows = new LineRenderer[Emitters * BeamsEach];
        private readonly Tone[] _tones = new Tone[Emitters * BeamsEach];
        private readonly Vector3[] _origins = new Vector3[Emitters];

        /// A shaft per emitter into the sky.
        private readonly LineRenderer[] _skyCores = new LineRenderer[Emitters];
        private readonly LineRenderer[] _skyGlows = new LineRenderer[Emitters];

        internal RaveLasers(Transform seal, double start)
        {
            _seal = seal;
            _start = start;
            _root = new GameObject("RM_rave_lasers");

            var centre = seal.position;

            for (int i = 0; i < Emitters; i++)
            {
                float around = i * Mathf.PI * 2f / Emitters;
                var dir = new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around));
                var origin = centre + dir * Radius;

                // Stand each emitter on the ground, falling back to the
                // seal's own height where no ground height is found.
                float ground;

                origin.y = ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(origin, out ground)
                        ? ground : centre.y;

                // Beams start 0.6 m above the ground under each emitter.
                _origins[i] = origin + Vector3.up * 0.6f;

                _skyGlows[i] = Line("sky glow", GlowWidth);
                _skyCores[i] = Line("sky core", CoreWidth);

                for (int j = 0; j < BeamsEach; j++)
                {
                    int k = i * BeamsEach + j;

                    _glows[k] = Line("glow", GlowWidth);
                    _cores[k] = Line("core", CoreWidth);

                    // Tones by k % 5: 0–1 drift, 2–3 solid, 4 strobe. For the 16 beams, that is 7
                    // drifting, 6 solid and 3 strobing.
                    _tones[k] = k % 5 == 4 ? Tone.Strobe : k % 5 < 2 ? Tone.Drift : Tone.Solid;
                }
            }
        }

        private LineRenderer Line(string name, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = RaveBeat.Glow;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;

            return line;
        }

        internal void Update(float fade)
        {
            float beats = RaveBeat.Beats(_start);
            // Each pattern lasts 8 beats and the full cycle 72. Beat 75 gives 75 / 8 = 9, which
            // wraps to pattern 0; beats before the start also stay on pattern 0.
            int pattern = Mathf.FloorToInt(Mathf.Max(0f, beats) / BeatsPerPattern) % Patterns;
            float phase = Mathf.Repeat(beats, 1f);
            // If the seal is gone, the beams aim at emitter 0's origin instead.
            var target = _seal != null ? _seal.position + Vector3.up : _origins[0];

            for (int i = 0; i < Emitters; i++)
            {
                var origin = _origins[i];
                var toTarget = target - origin;
                toTarget.y = 0f;
                // Atan2(x, z) gives the yaw at which Euler(0, yaw, 0) turns forward (+z) toward
                // the target. Negative pitch in the calls below tilts beams upward.
                float baseYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;

                // The sky shaft: aims out and steeply up, swaying slowly with
                // the pattern clock and drifting through the hues.
                float sway = Mathf.Sin((beats / BeatsPerPattern + i * 0.125f) * Mathf.PI * 2f) * 22f;
                var skyDir = Quaternion.Euler(-72f, baseYaw + sway, 0f) * Vector3.forward;
                var skyColour = RaveBeat.Hue(beats * 0.015f + i * 0.125f, 1f);

                // A fade of 0.01 or less switches every beam off.
                Draw(_skyCores[i], origin, skyDir, skyColour, fade, fade > 0.01f);
                Draw(_skyGlows[i], origin, skyDir, skyColour, fade * GlowStrength, fade > 0.01f);

                for (int j = 0; j < BeamsEach; j++)
                {
                    int k = i * BeamsEach + j;
                    // Either pattern 3 in Aim or a strobe tone in Colour can switch the beam off.
                    bool on = true;

                    var dir = Aim(pattern, i, j, beats, phase, origin, target, baseYaw, ref on);
                    var colour = Colour(k, beats, ref on);

                    Draw(_cores[k], origin, dir, colour, fade, on && fade > 0.01f);
                    Draw(_glows[k], origin, dir, colour, fade * GlowStrength, on && fade > 0.01f);
                }
            }
        }

        private static Vector3 Aim(
            int pattern, int i, int j, float beats, float phase,
            Vector3 origin, Vector3 centre, float baseYaw, ref bool on)
        {
            // The two beams of an emitter mirror each other.
            float side = j == 0 ? 1f : -1f;

            switch (pattern)
            {
                case 0: // fan sweep
                {
                    float sweep = Mathf.Sin((beats / 4f + i * 0.125f) * Mathf.PI * 2f) * 40f * side;
                    return Quaternion.Euler(-(6f + 6f * j), baseYaw + sweep, 0f) * Vector3.forward;
                }
                case 1: // crossing rake over the centre
                {
                    float ang = beats / 4f * Mathf.PI * 2f + j * Mathf.PI;
                    var target = centre + new Vector3(
                        Mathf.Cos(ang) * 6f,
                        5f + 2f * Mathf.Sin(beats * Mathf.PI / 2f),
                        Mathf.Sin(ang) * 6f);
                    return (target - origin).normalized;
                }
                case 2: // spiral from the seal
                    return Quaternion.Euler(-55f, baseYaw + beats * 22.5f + j * 180f, 0f) * Vector3.forward;
                case 3: // strobe burst at the seal
                    on = phase < 0.3f;
                    return (centre - origin).normalized;
                case 4: // breathing up-tilt into the sky
                {
                    float breath = 0.5f + 0.5f * Mathf.Sin(beats / 4f * Mathf.PI * 2f);
                    return Quaternion.Euler(-(2f + 22f * breath), baseYaw + side * 18f, 0f) * Vector3.forward;
                }
                case 5: // zigzag cross-sweep
                {
                    float zig = Mathf.Sin((beats / 2f - i / (float)Emitters) * Mathf.PI * 2f);
                    return Quaternion.Euler(-(10f + 25f * (0.5f + 0.5f * zig)), baseYaw + side * 12f + zig * 15f, 0f) * Vector3.forward;
                }
                case 6: // alternating wave
                {
                    float direction = (i % 2 == 0 ? 1f : -1f) * side;
                    float wave = Mathf.Sin(beats / 2f * Mathf.PI) * 35f * direction;
                    return Quaternion.Euler(-(14f + 8f * j), baseYaw + wave, 0f) * Vector3.forward;
                }
                case 7: // figure-eight pulse at the seal
                {
                    float fig = (beats / 2f + j * 0.5f) * Mathf.PI * 2f;
                    // Pitch toward the centre's height treats the horizontal distance as Radius,
                    // then wobbles ±14°.
                    return Quaternion.Euler(-(Mathf.Atan2(centre.y - origin.y, Radius) * Mathf.Rad2Deg + 14f * Mathf.Sin(fig)), baseYaw + 14f * Mathf.Cos(fig), 0f) * Vector3.forward;
                }
                default: // search-light flash: out to open sky and back
                {
                    // Reach is 1, full sky, on even beats and 0, aimed at the centre, on odd
                    // beats.
                    float reach = 0.5f + 0.5f * Mathf.Cos(beats / 2f * Mathf.PI * 2f);
                    var aimed = (centre + Vector3.up * 8f - origin).normalized;
                    var sky = Quaternion.Euler(-35f, baseYaw + side * 50f, 0f) * Vector3.forward;

                    return Vector3.Slerp(aimed, sky, reach);
                }
            }
        }

        private Color Colour(int k, float beats, ref bool on)
        {
            switch (_tones[k])
            {
                // A flat colour that steps to the next one every sixteen beats.
                case Tone.Solid:
                    // The colour holds for 16 beats, then steps 0.37 round the hue.
                    return RaveBeat.Hue(Mathf.FloorToInt(Mathf.Max(0f, beats) / 16f) * 0.37f + k * 0.21f, 1f);

                // Dark on every other half beat, with a new colour each half beat.
                case Tone.Strobe:
                {
                    int half = Mathf.FloorToInt(beats * 2f);
                    // Only odd half-beats go dark; before the start the remainder is -1, so
                    // nothing goes dark then.
                    if (half % 2 == 1) on = false;

                    return RaveBeat.Hue(half * 0.29f + k * 0.07f, 1f);
                }

                default:
                    return RaveBeat.Hue(beats * 0.02f + k * (1f / 16f), 1f);
            }
        }

        private static void Draw(
            LineRenderer line, Vector3 origin, Vector3 dir, Color colour, float strength, bool on)
        {
            line.enabled = on;
            if (!on) return;

            // The beam fades towards its tip.
            colour.a = strength;
            line.startColor = colour;

            // The tip keeps 40 % of the base alpha.
            colour.a = strength * 0.4f;
            line.endColor = colour;

            line.SetPosition(0, origin);
            line.SetPosition(1, origin + dir * Reach);
        }

        internal void Destroy()
        {
            // Every line is a child of the root, so this one call removes them all.
            if (_root != null) Object.Destroy(_root);
        }
    }
}
