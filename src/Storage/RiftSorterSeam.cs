/*
 * Draws a glowing gold band around a sorter chest's lid seam, with a fan across the chest's mouth
 * that fades in while the lid is open, plus a point light at the seam. Start finds the lid through
 * the chest's `Container`, builds one mesh from the closed lid's bounds, and keeps a base alpha
 * and a mouth flag for each vertex. If no lid or material can be found, Start disables the
 * component. Otherwise LateUpdate recolours every vertex each frame from the configured size, a
 * noise pulse and an eased open amount. A size of zero or less hides both the mesh and the light.
 */
using System.Collections.Generic;
using RiftMagic.Config;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Storage
{
    /// <summary>
    /// A thin band of additive gold laid around the seam between a sorter's lid and its walls,
    /// with a spill fading outward past the walls and a glow across the mouth that shows only
    /// while the lid is open. It is one mesh in the chest's own coordinates, built from the
    /// closed lid's measured bounds, with a point light at the seam.
    /// </summary>
    internal class RiftSorterSeam : MonoBehaviour
    {
        private static readonly Color Gold = new Color(1f, 0.78f, 0.32f);
        /// <summary>
        /// Corners sit 0.012 outside the lid bounds on x and z, so the band clears the walls.
        /// </summary>
        private const float Outset = 0.012f;
        private const float BandHalfHeight = 0.04f;
        private const float SpillWidth = 0.08f;
        private const float MouthLift = 0.01f;
        private const float ClosedLevel = 0.55f;
        private const float OpenLevel = 1f;
        /// <summary>
        /// The open amount moves 5 units per second, so a full fade takes 0.2 s.
        /// </summary>
        private const float OpenSpeed = 5f;

        private RiftSorterLid _lid;
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private Light _light;
        /// <summary>
        /// These three arrays run parallel to the mesh vertices. Build fills them, and `_colours`
        /// is reused every frame.
        /// </summary>
        private float[] _alpha;
        private bool[] _mouth;
        private Color[] _colours;
        private float _open;
        private float _seed;

        private void Start()
        {
            Transform chest = transform.parent != null ? transform.parent : transform;
            _lid = RiftSorterLid.Find(chest);
            Material material = GlowMaterials.Additive("Sorter seam", GlowMaterials.White());
            // Disabling the component stops LateUpdate for good, and `_mesh` stays null.
            if (_lid == null || material == null)
            {
                enabled = false;
                return;
            }
            _seed = Random.value * 10f;
            _mesh = Build(_lid.Local);
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            GameObject glow = new GameObject("rift_seam_light");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(_lid.Local.center.x, _lid.SeamHeight, _lid.Local.center.z);
            _light = glow.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Gold;
            _light.shadows = LightShadows.None;
        }

        private void OnDestroy()
        {
            // The mesh was made in code, so it is destroyed here along with the component.
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
        }

        private void LateUpdate()
        {
            // A null mesh means Start gave up or has not run yet.
            if (_mesh == null || RiftConfig.SorterSeamGlow == null)
            {
                return;
            }
            float size = RiftConfig.SorterSeamGlow.Value;
            bool visible = size > 0f;
            _renderer.enabled = visible;
            bool hasLight = _light != null;
            if (hasLight)
            {
                _light.enabled = visible;
            }
            if (!visible)
            {
                return;
            }

            // Eased from 0 toward the lid's state. At 60 fps each step is about 0.083, so a change
            // completes in about 12 frames.
            _open = Mathf.MoveTowards(_open, _lid.IsOpen ? 1f : 0f, Time.deltaTime * OpenSpeed);
            float pulse = 0.88f + 0.12f * Mathf.PerlinNoise(Time.time * 2.2f, _seed);
            // With size 1 and pulse 1, the level is 0.55 when closed and 1 when open.
            float level = size * pulse * Mathf.Lerp(ClosedLevel, OpenLevel, _open);
            // The colour whitens only above level 1. At 1.5 it is 30% of the way to white, capped
            // at 60% from level 2 on.
            Color colour = Color.Lerp(Gold, Color.white, Mathf.Clamp01(level - 1f) * 0.6f);
            for (int i = 0; i < _colours.Length; i++)
            {
                // Mouth vertices are scaled by the open amount, so the fan is invisible while the
                // lid is closed.
                float alpha = _alpha[i] * level * (_mouth[i] ? _open : 1f);
                _colours[i] = new Color(colour.r, colour.g, colour.b, Mathf.Clamp01(alpha));
            }
            _mesh.colors = _colours;

            if (!hasLight)
            {
                return;
            }
            // Intensity runs from 0.5× to 1.5× of size times pulse as the lid opens.
            _light.intensity = size * pulse * Mathf.Lerp(0.5f, 1.5f, _open);
            _light.range = Mathf.Lerp(1.6f, 3f, _open);
        }

        /// <summary>
        /// The ribbon itself, in the chest's own coordinates: along each side a band whose middle
        /// row is full strength, a spill fading outward past the walls, and a fan across the
        /// mouth that lights only while the lid is open.
        /// </summary>
        private Mesh Build(Bounds lid)
        {
            // The band lies at the lid's lowest point, the same height as SeamHeight.
            float height = lid.min.y;
            float west = lid.min.x - Outset;
            float east = lid.max.x + Outset;
            float south = lid.min.z - Outset;
            float north = lid.max.z + Outset;
            // Going from i to i + 1 walks the rectangle's edges in order, wrapping from the last
            // corner to the first.
            Vector3[] corner =
            {
                new Vector3(west, height, south),
                new Vector3(east, height, south),
                new Vector3(east, height, north),
                new Vector3(west, height, north)
            };
            List<Vector3> v = new List<Vector3>();
            List<float> alpha = new List<float>();
            List<bool> mouth = new List<bool>();
            List<int> tris = new List<int>();
            // Each helper call appends to all three lists together, so indices stay aligned.
            void Vertex(Vector3 position, float strength, bool onMouth)
            {
                v.Add(position);
                alpha.Add(strength);
                mouth.Add(onMouth);
            }
            void Quad(int a, int b, int c, int d)
            {
                // Splits quad a-b-c-d into two triangles along the a-c diagonal.
                tris.Add(a); tris.Add(b); tris.Add(c);
                tris.Add(a); tris.Add(c); tris.Add(d);
            }

            Vector3 thin = Vector3.up * BandHalfHeight;
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = corner[i];
                Vector3 b = corner[(i + 1) % 4];
                // Full strength along the seam line, fading to nothing above and below it.
                int s = v.Count;
                Vertex(a - thin, 0f, false);
                Vertex(a, 1f, false);
                Vertex(a + thin, 0f, false);
                Vertex(b - thin, 0f, false);
                Vertex(b, 1f, false);
                Vertex(b + thin, 0f, false);
                Quad(s, s + 3, s + 4, s + 1);
                Quad(s + 1, s + 4, s + 5, s + 2);

                // Outward is (±1, 0, ±1), so each corner's spill point moves SpillWidth along both
                // x and z.
                Vector3 aa = a + Outward(a, lid) * SpillWidth;
                Vector3 bb = b + Outward(b, lid) * SpillWidth;
                int r = v.Count;
                // These duplicate a and b so the spill can start at 0.8, independent of the band's
                // middle row.
                Vertex(a, 0.8f, false);
                Vertex(b, 0.8f, false);
                Vertex(bb, 0f, false);
                Vertex(aa, 0f, false);
                Quad(r, r + 1, r + 2, r + 3);
            }

            int hub = v.Count;
            // The hub sits just above the seam at the lid centre, at 0.9 strength.
            Vertex(new Vector3(lid.center.x, height + MouthLift, lid.center.z), 0.9f, true);
            for (int i = 0; i < 8; i++)
            {
                // The eight rim points are corners at even i and edge midpoints at odd i.
                Vector3 c = corner[i / 2];
                Vector3 p = (i % 2 == 0 ? c : (c + corner[(i / 2 + 1) % 4]) * 0.5f) + Vector3.up * MouthLift;
                Vertex(p, 0.25f, true);
            }
            for (int i = 0; i < 8; i++)
            {
                // Each triangle joins the hub to two neighbouring rim points, wrapping from the
                // eighth back to the first.
                tris.Add(hub);
                tris.Add(hub + 1 + (i + 1) % 8);
                tris.Add(hub + 1 + i);
            }

            // Colours start at default (alpha 0) until the first LateUpdate fills them.
            _alpha = alpha.ToArray();
            _mouth = mouth.ToArray();
            _colours = new Color[v.Count];
            Mesh mesh = new Mesh {name = "rift_seam"};
            mesh.SetVertices(v);
            mesh.SetTriangles(tris, 0);
            mesh.colors = _colours;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Vector3 Outward(Vector3 corner, Bounds lid)
        {
            // Mathf.Sign returns 1 for zero, so a value exactly at the centre counts as positive.
            return new Vector3(
                Mathf.Sign(corner.x - lid.center.x),
                0f,
                Mathf.Sign(corner.z - lid.center.z));
        }
    }
}
