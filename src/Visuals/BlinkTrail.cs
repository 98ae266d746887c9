/*
 * Draws a short-lived visual for a blink between two points. Spawn rejects trivial or unrenderable
 * cases, creates a holder object at the midpoint and adds this component, whose Build lays out
 * randomly placed line streaks around the path plus a point light. Update ages the effect each
 * frame and hands the normalized age to Apply, which slides, thins and fades the streaks and dims
 * the light. When the age reaches Lifetime, the whole holder is destroyed together with the child
 * lines and the light.
 */
using UnityEngine;

namespace RiftMagic.Visuals
{
    // A bundle of long glowing streaks along the course of the blink, drawn with an additive
    // material and lit by a point light; all of it thins and fades out within a moment.
    internal class BlinkTrail : MonoBehaviour
    {
        /// <summary>
        /// Each streak is its own child GameObject with a LineRenderer, so a single blink creates
        /// nine child objects.
        /// </summary>
        private const int StreakCount = 9;
        /// <summary>
        /// Seconds until the holder is destroyed, which is about 27 frames at 60 fps.
        /// </summary>
        private const float Lifetime = 0.45f;

        // Sideways offset of each streak from the straight line between the two points.
        private const float MinRadius = 0.08f;
        private const float MaxRadius = 0.55f;

        private const float MinWidth = 0.018f;
        private const float MaxWidth = 0.045f;

        /// <summary>
        /// Shared by the streaks and the point light. Only its alpha changes as the effect fades.
        /// </summary>
        private static readonly Color StreakColor = new Color(0.78f, 0.52f, 1f);

        // Thin at the start, full width at 60% along, narrowing again toward the end.
        private static readonly AnimationCurve StreakShape = new AnimationCurve(
            new Keyframe(0f, 0.15f),
            new Keyframe(0.6f, 1f),
            new Keyframe(1f, 0.35f));

        /// <summary>
        /// The endpoints, alpha factor and width factor are all random and fixed in Build. Apply
        /// reads them every frame to compute the current look.
        /// </summary>
        private struct Streak
        {
            internal LineRenderer Line;
            internal Vector3       Tail;
            internal Vector3       Head;
            internal float         Alpha;
            internal float         Width;
        }

        private Streak[] _streaks;
        private Light   _light;
        private float    _lightIntensity;
        private float    _age;

        /// <summary>
        /// Does nothing when there is no local player, when the points are less than 0.5 m apart
        /// (sqrMagnitude 0.25), or when no material is available.
        /// </summary>
        internal static void Spawn(Vector3 from, Vector3 to)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            Vector3 delta = to - from;
            if (delta.sqrMagnitude < 0.25f)
            {
                return;
            }

            Material material = GetMaterial();
            if (material == null)
            {
                return;
            }

            // The midpoint carries the light.
            GameObject holder = new GameObject("RM_BlinkTrail");
            holder.transform.position = (from + to) * 0.5f;
            holder.AddComponent<BlinkTrail>().Build(from, to, material);
        }

        private void Build(Vector3 from, Vector3 to, Material material)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Spawn has already rejected paths shorter than 0.5 m, so length is never zero here.
            Vector3 dir = delta / length;
            // Builds a frame perpendicular to the path. For a straight up or down path, crossing
            // with up gives zero, so right is used instead. Bitangent then completes the frame.
            Vector3 perp = Vector3.Cross(dir, Vector3.up);
            if (perp.sqrMagnitude < 0.0001f)
            {
                perp = Vector3.Cross(dir, Vector3.right);
            }
            perp.Normalize();
            Vector3 bitangent = Vector3.Cross(perp, dir);

            _streaks = new Streak[StreakCount];
            for (int i = 0; i < StreakCount; i++)
            {
                // Picks a random point on a circle around the path, with a radius between 0.08 and
                // 0.55 m, in the plane perpendicular to the path.
                float angle = Random.value * Mathf.PI * 2f;
                float radius = Random.Range(MinRadius, MaxRadius);
                Vector3 ring = (perp * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * radius;

                // The tail starts in the first quarter of the path and the head ends in the last
                // quarter. Heads pull in by a factor of 0.55 to 1, so the streaks gather toward
                // the destination. For a 10 m blink with tailT 0.1 and headT 0.9, a streak spans
                // about 8 m.
                float tailT = Random.Range(0.00f, 0.25f);
                float headT = Random.Range(0.75f, 1.00f);
                float headSpread = Random.Range(0.55f, 1f);

                Vector3 tail = from + delta * tailT + ring;
                Vector3 head = from + delta * headT + ring * headSpread;
                _streaks[i] = new Streak
                {
                    Line = MakeLine(i, material, tail, head),
                    Tail = tail,
                    Head = head,
                    Alpha = Random.Range(0.55f, 1f),
                    Width = Random.Range(MinWidth, MaxWidth),
                };
            }

            // Fades with the streaks.
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = StreakColor;
            // Light range is 60% of the path length, clamped to between 2 and 8. A 10 m blink
            // gives 6, a 2 m blink gives 2 (1.2 raised to the minimum), and a 20 m blink gives 8.
            _light.range = Mathf.Clamp(length * 0.6f, 2f, 8f);
            _light.shadows = LightShadows.None;
            _lightIntensity = 1.4f;
            _light.intensity = _lightIntensity;

            // Draw the first frame right away.
            Apply(0f);
        }

        /// <summary>
        /// The points are in world space, so parenting the line to the holder does not move them.
        /// The final width is the StreakShape curve times the widthMultiplier that Apply sets.
        /// </summary>
        private LineRenderer MakeLine(int index, Material material, Vector3 tail, Vector3 head)
        {
            GameObject go = new GameObject("streak" + index);
            go.transform.SetParent(transform, false);

            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, tail);
            line.SetPosition(1, head);
            line.sharedMaterial = material;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 2;
            line.widthCurve = StreakShape;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Once _age passes 0.45 s, t reaches 1 and the holder is destroyed, taking the child lines
        /// and the light with it.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            float t = _age / Lifetime;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            Apply(t);
        }

        // t runs 0 (blink just happened) to 1 (done): the tail end of each streak slides toward
        // its head, the streaks thin out, and colour and light fade along an ease-in-out.
        private void Apply(float t)
        {
            // Falls smoothly from 1 to 0. At t = 0.5 it is 0.5, and it changes slowly near both
            // ends.
            float visible = 1f - Mathf.SmoothStep(0f, 1f, t);
            for (int i = 0; i < _streaks.Length; i++)
            {
                Streak s = _streaks[i];
                if (s.Line == null)
                {
                    continue;
                }
                // The tail reaches only 85% of the way to the head, so a streak never shrinks to
                // zero length before it is destroyed.
                s.Line.SetPosition(0, Vector3.Lerp(s.Tail, s.Head, t * 0.85f));
                // The width falls off linearly until it is half its random width at t = 1.
                s.Line.widthMultiplier = s.Width * (1f - 0.5f * t);
                float alpha = s.Alpha * visible;
                // The tail is drawn at a tenth of the head's alpha, so each streak brightens
                // toward its head end.
                s.Line.startColor = new Color(StreakColor.r, StreakColor.g, StreakColor.b, alpha * 0.1f);
                s.Line.endColor = new Color(StreakColor.r, StreakColor.g, StreakColor.b, alpha);
            }
            if (_light != null)
            {
                _light.intensity = _lightIntensity * visible;
            }
        }

        /// <summary>
        /// May return null, in which case Spawn creates nothing.
        /// </summary>
        private static Material GetMaterial()
        {
            return GlowMaterials.Additive("Blink trail", GlowMaterials.SoftEdge());
        }
    }
}
