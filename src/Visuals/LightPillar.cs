using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Visuals
{
    /// <summary>
    /// The long-range rift effects: the traveller's departure pillar, which
    /// rises away, and the destination's arrival pillar, which comes down.
    ///
    /// No assets, on purpose. Additive everywhere so it cannot block what is
    /// behind it, and built from nested rings of vertices whose colours fade
    /// toward the top and toward the outer layers.
    /// </summary>
    internal class LightPillar : MonoBehaviour
    {
        private enum Kind { Departure, Arrival }

        // How tall it is.
        private const float Length = 900f;

        /// <summary>How far the column travels up on departure and down on
        /// arrival.</summary>
        private const float Flight = 260f;

        // Fraction of the column over which the narrow end widens back out.
        private const float TaperSpan = 0.07f;
        private const int Segments = 40;

        // ---------------------------------------------------------------
        // Departure, in seconds from the cast releasing.

        private const float DepartExpand = 0.12f; // the bloom out of the sigil
        private const float DepartHold = 0.35f; // charged, light and shake running
        private const float DepartRise = 1.1f; // the column leaves

        // ---------------------------------------------------------------
        // Arrival, in seconds after its delay.

        private const float ArriveDescend = 0.45f;
        private const float ArriveHold = 0.3f;
        private const float ArriveCollapse = 0.35f;

        // Peak light intensity and camera shake.
        private const float PeakLight = 3.2f;
        private const float PeakShake = 1.6f;

        /// <summary>The pillar radius at which the camera shake reaches its
        /// full strength. Smaller pillars shake less, down to half.</summary>
        private const float FullShakeRadius = 4.5f;

        /// <summary>Beyond this nobody can see anything, so none is drawn.</summary>
        private const float CullDistance = 1000f;

        private Kind _kind;
        private float _radius;
        private float _delay;

        private float _age;
        private bool _impacted;

        private Mesh[] _meshes;
        private MeshRenderer[] _renderers;
        private Vector3[] _vertices;
        private Color[] _colors;

        private Light _light;
        private Transform _sigil;
        private Material _sigilMaterial;

        // ---------------------------------------------------------------
        // Spawning. The caller never touches the class.

        internal static void SpawnDeparture(Vector3 groundPoint, float radius)
        {
            Spawn(Kind.Departure, groundPoint, radius, 0f);
        }

        internal static void SpawnArrival(Vector3 groundPoint, float radius, float delay)
        {
            Spawn(Kind.Arrival, groundPoint, radius, delay);
        }

        private static void Spawn(Kind kind, Vector3 groundPoint, float radius, float delay)
        {
            // Culling is measured from the local player, so without one nothing spawns.
            if (Player.m_localPlayer == null) return;

            // Too far away to be seen: not drawn at all.
            if (Vector3.Distance(Player.m_localPlayer.transform.position, groundPoint) > CullDistance)
                return;

            Material material = GlowMaterials.Additive("Rift pillar", GlowMaterials.White());
            if (material == null) return;

            GameObject root = new GameObject(kind == Kind.Departure ? "RM_PillarDeparture" : "RM_PillarArrival");
            root.transform.position = groundPoint;
            root.AddComponent<LightPillar>().Build(kind, radius, delay, material);
        }

        // Layers from the outer halo to the bright core.
        private static readonly float[] LayerRadius = { 1.00f, 0.78f, 0.57f, 0.37f, 0.18f };
        private static readonly float[] LayerOpacity = { 0.10f, 0.15f, 0.22f, 0.32f, 0.50f };

        // The outer colour, fading to a near-white core.
        private static readonly Color RimColor = new Color(0.62f, 0.35f, 0.95f);
        private static readonly Color CoreColor = new Color(0.97f, 0.93f, 1.00f);

        // The rows of the column: where each sits as a fraction of its height,
        // and how opaque it is. The top fades out entirely.
        private static readonly float[] RowAt = { 0f, 0.004f, 0.012f, 0.030f, 0.070f, 0.25f, 0.55f, 1f };
        /// <summary>
        /// Must be the same length as RowAt.
        /// </summary>
        private static readonly float[] RowOpacity = { 0.55f, 0.90f, 1f, 1f, 1f, 0.90f, 0.50f, 0f };

        private void Build(Kind kind, float radius, float delay, Material material)
        {
            _kind = kind;
            // Radius floored at 0.5 and delay at 0.
            _radius = Mathf.Max(0.5f, radius);
            _delay = Mathf.Max(0f, delay);

            int rows = RowAt.Length;
            // One extra column repeats the first at 2π, so the ring closes without sharing a
            // vertex across the seam.
            int cols = Segments + 1;
            // Scratch buffers shared by all layers. Apply refills them for each layer and assigns
            // them to that layer's mesh before writing the next.
            _vertices = new Vector3[rows * cols];
            _colors = new Color[rows * cols];
            int[] triangles = BuildTriangles(rows, cols);

            _meshes = new Mesh[LayerRadius.Length];
            _renderers = new MeshRenderer[LayerRadius.Length];

            for (int layer = 0; layer < LayerRadius.Length; layer++)
            {
                GameObject child = new GameObject("layer" + layer);
                child.transform.SetParent(transform, false);

                Mesh mesh = new Mesh { name = "RM_PillarLayer" };
                // Every layer is rewritten each frame.
                mesh.MarkDynamic();
                // Vertices go in before triangles, since the indices must refer to vertices that
                // already exist.
                mesh.vertices = _vertices;
                mesh.colors = _colors;
                mesh.triangles = triangles;

                MeshFilter filter = child.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;

                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;

                _meshes[layer] = mesh;
                _renderers[layer] = renderer;
            }

            GameObject light = new GameObject("light");
            light.transform.SetParent(transform, false);
            _light = light.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = RimColor;
            _light.range = _radius * 3.5f;
            _light.shadows = LightShadows.None;

            if (_kind == Kind.Departure)
            {
                // The sigil is twice the pillar radius. It gets its own material so fading it
                // touches nothing else; that material is freed in OnDestroy.
                _sigil = Sigil.Create(transform, _radius * 2f, ownMaterial: true, out _sigilMaterial);
                if (_sigil != null) _sigil.localPosition = Vector3.up * 0.07f;
            }

            // Sets the first frame before anything is drawn. A delayed arrival starts hidden.
            Apply(Evaluate(0f));
        }

        // Two triangles per segment between each pair of neighbouring rows.
        private static int[] BuildTriangles(int rows, int cols)
        {
            // (8 - 1) rows × 40 segments × 6 gives 1680 indices.
            int[] triangles = new int[(rows - 1) * Segments * 6];
            int at = 0;
            for (int r = 0; r < rows - 1; r++)
            {
                for (int s = 0; s < Segments; s++)
                {
                    int a = r * cols + s;
                    int b = a + cols;
                    triangles[at++] = a;
                    triangles[at++] = b;
                    triangles[at++] = b + 1;
                    triangles[at++] = a;
                    triangles[at++] = b + 1;
                    triangles[at++] = a + 1;
                }
            }
            return triangles;
        }

        private void Update()
        {
            _age += Time.deltaTime;

            Frame f = Evaluate(_age);
            // A negative opacity marks the beat as finished. Real frames stay within 0..1.
            if (f.Opacity < 0f)
            {
                Destroy(gameObject);
                return;
            }

            Apply(f);

            if (f.Shake > 0f) Shake(f.Shake);
        }

        /// <summary>
        /// Shakes the camera through the game's own camera shake, scaled by
        /// the configured strength, the pillar's size and the envelope, and
        /// limited to the configured range.
        /// </summary>
        private void Shake(float envelope)
        {
            if (GameCamera.instance == null) return;

            // With a configured 1 and radius 3, this is 1.6 × 0.667 × envelope. Radii of 2.25 or
            // less are held at half. A zero or negative setting returns before shaking.
            float strength = Mathf.Max(0f, RiftConfig.PillarShake.Value) * PeakShake
                * Mathf.Clamp(_radius / FullShakeRadius, 0.5f, 1f) * envelope;
            if (strength <= 0f) return;

            GameCamera.instance.AddShake(transform.position,
                Mathf.Max(1f, RiftConfig.PillarShakeRange.Value), strength, true);
        }

        // ---------------------------------------------------------------
        // The beat.

        private Frame Evaluate(float age)
        {
            return _kind == Kind.Departure
                ? EvaluateDeparture(age)
                : EvaluateArrival(age - _delay);
        }

        private static Frame EvaluateDeparture(float t)
        {
            Frame f = new Frame
            {
                Visible      = true,
                Base         = 0f,
                Taper        = 1f,
                Width        = 1f,
                Opacity      = 1f,
                Light        = 0f,
                SigilOpacity = 1f,
                Shake        = 0f,
            };

            // Expand: out of the sigil, quickly, which is the bloom.
            if (t < DepartExpand)
            {
                float u = t / DepartExpand;
                // Ease-out cubic: halfway through the expand the width is already 0.875.
                f.Width = 1f - Mathf.Pow(1f - u, 3f);
                f.Light = PeakLight * u;
                // Spin is in degrees per second; Apply multiplies it by the frame time. 720 means
                // two turns a second.
                f.SigilSpin = 720f;
                f.Shake = 1f;
                return f;
            }
            t -= DepartExpand;

            // Hold: charged. The flare and the shake carry it here.
            if (t < DepartHold)
            {
                // Flickers between 80% and 100% of peak, one cycle about every 0.16 s.
                f.Light     = PeakLight * (0.9f + 0.1f * Mathf.Sin(t * 40f));
                f.SigilSpin = Mathf.Lerp(720f, 360f, t / DepartHold);
                f.Shake     = 0.75f;
                return f;
            }
            t -= DepartHold;

            // Rise: the column lifts away, its lower end narrowing early on,
            // and fades out over the second half.
            if (t < DepartRise)
            {
                float u = t / DepartRise;
                // Slow to leave, then accelerating to the full 260 by the end of the rise.
                f.Base    = Flight * Mathf.Pow(u, 2.2f);
                f.Taper   = Mathf.Lerp(1f, 0.04f, Ramp(0f, 0.45f, u));
                f.Width   = Mathf.Lerp(1f, 0.65f, u);
                f.Opacity = 1f - Ramp(0.5f, 1f, u);
                f.Light   = PeakLight * (1f - u);
                f.SigilOpacity = 1f - Ramp(0f, 0.5f, u);
                f.SigilSpin    = Mathf.Lerp(360f, 40f, u);
                f.Shake   = 0.5f * (1f - Ramp(0f, 0.35f, u));
                return f;
            }

            f.Opacity = -1f;
            return f;
        }

        private static Frame EvaluateArrival(float t)
        {
            // Light, Base, Shake and sigil fields start at zero, so arrivals never drive a sigil
            // or light before the descent sets them.
            Frame f = new Frame { Visible = false, Taper = 1f, Width = 1f, Opacity = 1f };

            // Before its delay is up, nothing is shown.
            if (t < 0f) { f.Visible = false; return f; }
            f.Visible = true;

            // Descend: the column comes down onto the ground.
            if (t < ArriveDescend)
            {
                float u = t / ArriveDescend;
                // Falls fast at first and eases onto the ground, reaching 0 at u = 1.
                f.Base    = Flight * (1f - u * u);
                f.Taper   = Mathf.Lerp(0.04f, 1f, Ramp(0.55f, 1f, u));
                f.Opacity = Ramp(0f, 0.2f, u);
                f.Light   = PeakLight * Ramp(0.7f, 1f, u);
                f.Shake   = Ramp(0.85f, 1f, u);
                return f;
            }
            t -= ArriveDescend;

            // Hold.
            if (t < ArriveHold)
            {
                f.Light = PeakLight * (0.9f + 0.1f * Mathf.Sin(t * 40f));
                f.Shake = Mathf.Lerp(1f, 0.6f, t / ArriveHold);
                return f;
            }
            t -= ArriveHold;

            // Collapse.
            if (t < ArriveCollapse)
            {
                float u = t / ArriveCollapse;
                f.Width   = 1f - u * u;
                f.Opacity = 1f - Ramp(0.3f, 1f, u);
                f.Light   = PeakLight * (1f - u);
                return f;
            }

            f.Opacity = -1f;
            return f;
        }

        private void Apply(Frame f)
        {
            for (int i = 0; i < _renderers.Length; i++)
                if (_renderers[i] != null) _renderers[i].enabled = f.Visible;
            if (_light != null) _light.enabled = f.Visible;
            if (!f.Visible) return;

            // Fires once, for arrivals only. If descent ends a hair above 0.01, the first hold
            // frame, whose Base is 0, triggers it.
            if (_kind == Kind.Arrival && !_impacted && f.Base <= 0.01f)
            {
                _impacted = true;
                RiftMagic.Harvest.RiftEffects.Play("vfx_spawn_large", transform.position);
            }

            int rows = RowAt.Length;
            int cols = Segments + 1;

            for (int layer = 0; layer < _meshes.Length; layer++)
            {
                float radius = _radius * LayerRadius[layer] * f.Width;
                // 0 for the outer halo, 1 for the core. LayerOpacity must be at least as long as
                // LayerRadius.
                float t = (float)layer / (LayerRadius.Length - 1);
                Color tint = Color.Lerp(RimColor, CoreColor, t);
                float opacity = LayerOpacity[layer] * f.Opacity;

                for (int row = 0; row < rows; row++)
                {
                    float h = RowAt[row];

                    // The whole column moves with its base.
                    float height = f.Base + h * Length;

                    // The narrow end only covers its last, small stretch, so
                    // the sides run on into it instead of pinching.
                    float taper = Mathf.Lerp(f.Taper, 1f, Ramp(0f, TaperSpan, h));
                    float r = radius * taper;

                    Color colour = new Color(tint.r, tint.g, tint.b, opacity * RowOpacity[row]);

                    for (int s = 0; s < cols; s++)
                    {
                        // s = Segments lands on the same point as s = 0.
                        float a = s / (float)Segments * Mathf.PI * 2f;
                        int i = row * cols + s;
                        _vertices[i] = new Vector3(Mathf.Cos(a) * r, height, Mathf.Sin(a) * r);
                        _colors[i] = colour;
                    }
                }

                Mesh mesh = _meshes[layer];
                mesh.vertices = _vertices;
                mesh.colors = _colors;

                // It has to contain the whole column or it disappears
                // whenever the player stands under it.
                mesh.bounds = new Bounds(
                    new Vector3(0f, f.Base + Length * 0.5f, 0f),
                    new Vector3(_radius * 2f, Length, _radius * 2f));
            }

            if (_light != null)
            {
                _light.intensity = f.Light;
                // Follows the column's lower end, 2 above it.
                _light.transform.localPosition = Vector3.up * (f.Base + 2f);
            }

            if (_sigil != null)
            {
                Sigil.Spin(_sigil, f.SigilSpin * Time.deltaTime);
                GlowMaterials.SetAlpha(_sigilMaterial, f.SigilOpacity);
                // Deactivated once nearly invisible, so it stops drawing at all.
                _sigil.gameObject.SetActive(f.SigilOpacity > 0.01f);
            }
        }

        private static float Ramp(float a, float b, float x)
        {
            // InverseLerp clamps to 0..1 before smoothing, so Ramp(0.5, 1, 0.75) = 0.5 and
            // Ramp(0.5, 1, 0.2) = 0.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));
        }

        private struct Frame
        {
            internal bool Visible;
            internal float Base;
            internal float Taper;
            internal float Width;
            internal float Opacity;
            internal float Light;
            internal float SigilOpacity;
            internal float SigilSpin;
            internal float Shake;
        }

        /// <summary>
        /// Frees the layer meshes and the sigil's material.
        /// </summary>
        private void OnDestroy()
        {
            // Only what this pillar created is freed. The additive material from GlowMaterials is
            // left alone.
            if (_meshes != null)
                foreach (Mesh mesh in _meshes) if (mesh != null) Destroy(mesh);
            if (_sigilMaterial != null) Destroy(_sigilMaterial);
        }
    }
}
