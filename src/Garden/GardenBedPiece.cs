using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using RiftMagic.Items;
using UnityEngine;

namespace RiftMagic.Garden
{
    /// <summary>
    /// Garden Bed — one buildable piece per wooden beam in the game.
    ///
    /// A 6 m x 2 m frame around a sheet of soil, made from the wood of its
    /// beam. Each bed is a clone of its beam's prefab with the beam model
    /// stripped off and rebuilt:
    ///
    ///   THE FRAME
    ///     Copies of the beam's own mesh, three end to end along each long
    ///     side and one turned across each short side (the longest axis is
    ///     taken from the mesh itself, so every beam is handled).
    ///
    ///   THE SOIL
    ///     A flat sheet inside the frame with a GardenBedSoil volume under it.
    /// </summary>
    internal static class GardenBedPiece
    {
        /// <summary>Footprint edge-to-edge in metres (x = length, z = width).</summary>
        internal const float Length = 6f, Width = 2f, Height = 0.2f;
        /// <summary>
        /// Thickness of the frame across a run, and how far the soil is inset from the outer edge.
        /// </summary>
        private const float Rim = 0.2f;
        /// <summary>Vertical centre of the soil sheet, bed-local metres.</summary>
        private const float SoilTop = 0.17f;
        /// <summary>
        /// The frame is eight runs (three along each long side and one at each end), so it costs
        /// eight beams: a beam costing 2 wood makes a bed costing 16.
        /// </summary>
        private const int BeamsPerBed = 8;

        /// <summary>
        /// The beams a bed can be built from: beam prefab, key and English
        /// label.
        /// </summary>
        private static readonly Wood[] Woods = new[]
        {
            new Wood("wood_beam",      "wood",      "Wood"),
            new Wood("woodiron_beam",  "woodiron",  "Wood & Iron"),
            new Wood("darkwood_beam",  "darkwood",  "Darkwood"),
            new Wood("ashwood_beam_2m","ashwood",   "Ashwood"),
            new Wood("stave_beam_2m",  "stave",     "Stave"),
        };

        /// <summary>The English texts.</summary>
        internal static readonly Dictionary<string, string> English = BuildEnglish();

        /// <summary>
        /// These keys match the piece tokens below without the leading "$".
        /// </summary>
        private static Dictionary<string, string> BuildEnglish()
        {
            var map = new Dictionary<string, string>
            {
                { "riftmagic_piece_gardenbed_desc",
                  "A raised bed of tilled soil, edged with beams. Its soil counts as cultivated ground, so seeds can be planted in it on any floor - up in a skybase too - and they grow there under a roof." },
            };
            foreach (var w in Woods)
                map["riftmagic_piece_gardenbed_" + w.Key] = "Garden Bed (" + w.Label + ")";
            return map;
        }

        internal static void Register()
        {
            var registered = new List<string>();
            foreach (var wood in Woods)
            {
                // Each wood is registered on its own, so a failure loses only that bed.
                try
                {
                    if (RegisterOne(wood))
                        registered.Add(wood.Label);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogError(string.Format(
                        "Garden Bed ({0}) failed to register: {1}", wood.Label, e));
                }
            }
            Jotunn.Logger.LogInfo("Garden Beds registered: " +
                (registered.Count > 0 ? string.Join(", ", registered.ToArray()) : "none") + ".");
        }

        private static bool RegisterOne(Wood wood)
        {
            var beam = PrefabManager.Instance.GetPrefab(wood.Beam);
            var beamPiece = beam != null ? beam.GetComponent<Piece>() : null;
            var beamWear = beam != null ? beam.GetComponent<WearNTear>() : null;
            // A beam missing from this game, or not built with the Hammer,
            // gets no bed.
            if (beamPiece == null || beamWear == null || !InHammer(beam))
            {
                Jotunn.Logger.LogWarning("No '" + wood.Beam + "' beam to build in this game; the "
                    + wood.Label + " Garden Bed is skipped.");
                return false;
            }

            // Geometry is read from the source beam before the clone is stripped.
            var parts = BeamParts(beam, beamWear);
            if (parts.Count == 0)
            {
                Jotunn.Logger.LogWarning("'" + wood.Beam + "' has no mesh to copy; the "
                    + wood.Label + " Garden Bed is skipped.");
                return false;
            }

            // Each Key gives one prefab, so the keys in Woods must differ.
            string prefabName = "RM_GardenBed_" + wood.Key;
            var bed = PrefabManager.Instance.CreateClonedPrefab(prefabName, wood.Beam);
            if (bed == null)
                return false;

            // The clone IS the beam with everything grafted onto it. Strip the
            // beam model off, keeping the prefab and its root transform (and
            // with them the pivot), then rebuild the model from scratch.
            foreach (var lod in bed.GetComponents<LODGroup>())
                UnityEngine.Object.DestroyImmediate(lod);
            // Goes backwards because DestroyImmediate removes a child at once, which would shift
            // the indices still to visit.
            for (int i = bed.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(bed.transform.GetChild(i).gameObject);
            // These are components on the root itself, in addition to the children removed above.
            foreach (var col in bed.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);
            foreach (var rend in bed.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(rend);
            foreach (var mf in bed.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(mf);

            // Every new object takes the beam's layer.
            int layer = bed.layer;

            // ----- the model: frame and soil ----
            var shown = new GameObject("new");
            shown.transform.SetParent(bed.transform, false);
            shown.layer = layer;
            BuildBorder(shown.transform, parts, layer);
            BuildSoil(bed.transform, shown.transform, layer, parts[0].Materials);

            // ----- collision along the rim -------------
            BuildRimColliders(bed.transform, layer);

            AddSnapPoints(bed.transform);

            bed.AddComponent<GardenBed>();

            // These still pointed into the beam model removed above.
            var wear = bed.GetComponent<WearNTear>();
            wear.m_new = shown;       // every state shows the same model
            wear.m_worn = shown;
            wear.m_broken = shown;
            wear.m_wet = null;
            // No fragments of the old beam model.
            wear.m_fragmentRoots = null;

            // A bed stands on the ground or on anything built already.
            var piece = bed.GetComponent<Piece>();
            piece.m_groundOnly = false;
            piece.m_notOnWood = false;

            // Eight beams' worth of materials.
            var reqs = new List<RequirementConfig>();
            // Entries without an item are dropped. Each amount is multiplied by BeamsPerBed, and
            // the recover flag is kept.
            foreach (var req in beamPiece.m_resources)
                if (req.m_resItem != null)
                    reqs.Add(new RequirementConfig { Item = req.m_resItem.name, Amount = req.m_amount * BeamsPerBed, Recover = req.m_recover });

            var custom = new CustomPiece(bed, false, new PieceConfig
            {
                Name = "$riftmagic_piece_gardenbed_" + wood.Key,
                Description = "$riftmagic_piece_gardenbed_desc",
                PieceTable = "Hammer",
                Category = Piece.PieceCategory.Misc.ToString(),
                CraftingStation = beamPiece.m_craftingStation != null ? beamPiece.m_craftingStation.name : null,
                Requirements = reqs.ToArray(),
            });
            PieceManager.Instance.AddPiece(custom);
            // The callback writes to the clone's Piece captured above.
            IconMaker.RenderIcon(bed, delegate (Sprite sprite) { piece.m_icon = sprite; }, false);
            return true;
        }

        private static bool InHammer(GameObject beam)
        {
            // The beam must be on the Hammer's piece table; without a table
            // every beam counts.
            var table = PrefabManager.Instance.GetPrefab("Hammer")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // Contains compares prefab references, so only this exact beam prefab on the table
            // passes.
            return table == null || table.m_pieces.Contains(beam);
        }

        // ---------------------------------------------------------------
        // The beam's own geometry

        /// <summary>
        /// The beam's high-LOD parts, each as its own mesh with its materials
        /// and its transform relative to the beam root - i.e. relative to the
        /// clone's pivot.
        /// </summary>
        private static List<BeamPart> BeamParts(GameObject beam, WearNTear wear)
        {
            var parts = new List<BeamPart>();

            // Uses the wear's new-state model when it is set, and otherwise the whole beam.
            var model = wear.m_new != null ? wear.m_new : beam;
            // Parts are placed relative to the source beam's root, which the clone keeps as its
            // pivot.
            var toBeam = beam.transform.worldToLocalMatrix;

            var renderers = new List<Renderer>();
            var lodGroup = model.GetComponentInChildren<LODGroup>(true);
            var lods = lodGroup != null ? lodGroup.GetLODs() : null;
            // Only LOD 0 is copied. Without an LOD group, renderers with "lod" in their name (in
            // any case) are left out, so lower-detail copies are not stacked on top.
            if (lods != null && lods.Length > 0 && lods[0].renderers != null)
                renderers.AddRange(lods[0].renderers);
            else
                foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
                    if (!mr.name.ToLowerInvariant().Contains("lod"))
                        renderers.Add(mr);

            foreach (var rend in renderers)
            {
                // Only MeshRenderers that have a mesh are copied.
                if (!(rend is MeshRenderer)) continue;
                var mf = rend.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                parts.Add(new BeamPart
                {
                    Mesh = mf.sharedMesh,
                    Materials = rend.sharedMaterials,
                    ToBeam = toBeam * rend.transform.localToWorldMatrix,
                });
            }
            return parts;
        }

        /// <summary>
        /// The frame: each long side three 2 m runs laid end to end, each short
        /// side one run turned through 90 degrees to fit between them.
        /// </summary>
        private static void BuildBorder(Transform parent, List<BeamPart> parts, int layer)
        {
            // Bounds of all the parts together, in beam-root space.
            var b = PartsBounds(parts);
            int longAxis = LongestAxis(b.size);   // the beam's own long axis

            // Runs centred at x = -2, 0 and 2 span -3 to 3, the full Length.
            float runLength = 2f;                 // three runs make a long side
            // Width / 2 - Rim / 2 = 0.9, so a long side fills z 0.8 to 1.0.
            float sideZ = 0.9f;                   // centre line of a long side
            // Length / 2 - Rim / 2 = 2.9. The end runs are 1.6 long (Width - 2 * Rim), which fits
            // between the long sides.
            float endX = 2.9f;                    // centre line of a short side

            for (int side = -1; side <= 1; side += 2)
            {
                for (int k = 0; k < 3; k++)
                    AddSegment(parent, parts, b, longAxis,
                        new Vector3(-3f + runLength * (k + 0.5f), 0f, side * sideZ),
                        false, runLength, layer);
                AddSegment(parent, parts, b, longAxis,
                    new Vector3(side * endX, 0f, 0f), true, 1.6f, layer);
            }
        }

        /// <summary>
        /// One beam piece: its mesh stretched to `length` along the bed's long
        /// axis and to the standard rim thickness across it, and turned through
        /// 90 degrees when it is one of the short sides.
        /// </summary>
        private static void AddSegment(Transform parent, List<BeamPart> parts, Bounds b,
            int longAxis, Vector3 at, bool alongZ, float length, int layer)
        {
            var model = new GameObject("beam") { layer = layer };
            model.transform.SetParent(parent, false);
            model.transform.localPosition = at;
            // A quarter turn about y lays the run's length along the bed's z.
            model.transform.localRotation = alongZ ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;

            // The beam's long axis and one across it, in a fixed order so the
            // shape never flips between sides.
            var along = Axis(longAxis);
            // Up when the long axis is x or z and forward when it is y, so the across axis never
            // coincides with the long one.
            var across = Axis(longAxis == 1 ? 2 : 1);
            // This is the inverse of a rotation that takes x to along and y to across. It lays the
            // beam's long axis on x and its across axis on y.
            var spin = Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(along, across), across));

            var scale = new Vector3(1f, 1f, 1f);
            // Scales in the beam's own axes: the long axis to length and the other two to Rim. A 2
            // m beam 0.2 thick gets a scale of 1 for a 2 m run and 0.8 along its length for an end
            // run. The 0.01 floor keeps a flat mesh from dividing by zero.
            for (int i = 0; i < 3; i++)
                scale[i] = (i == longAxis)
                    ? length / Mathf.Max(0.01f, b.size[i])
                    : Rim / Mathf.Max(0.01f, b.size[i]);

            var fit = new GameObject("fit") { layer = layer };
            fit.transform.SetParent(model.transform, false);
            fit.transform.localRotation = spin;
            fit.transform.localScale = scale;
            // This is where the scaled, turned bounds centre lands. Subtracting it centres the
            // beam on the run, and the Rim / 2 lift puts its bottom at y = 0 and its top at
            // Height.
            var spun = spin * Vector3.Scale(b.center, scale);
            fit.transform.localPosition = new Vector3(-spun.x, Rim * 0.5f - spun.y, -spun.z);

            foreach (var part in parts)
            {
                var go = new GameObject("mesh") { layer = layer };
                go.transform.SetParent(fit.transform, false);
                // Splits ToBeam back into position, rotation and scale; any shear in it is lost.
                go.transform.localPosition = part.ToBeam.GetColumn(3);
                go.transform.localRotation = part.ToBeam.rotation;
                go.transform.localScale = part.ToBeam.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
        }

        private static Bounds PartsBounds(List<BeamPart> parts)
        {
            // Stays false until the first corner. With no parts the result is an empty Bounds at
            // the origin, though RegisterOne rejects an empty list before this is reached.
            bool first = false;
            Bounds b = new Bounds();
            foreach (var part in parts)
            {
                var mb = part.Mesh.bounds;
                // All eight corners are used because a box turned by ToBeam no longer lines up
                // with its own min and max.
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? mb.min.x : mb.max.x,
                        (i & 2) == 0 ? mb.min.y : mb.max.y,
                        (i & 4) == 0 ? mb.min.z : mb.max.z);
                    var c = part.ToBeam.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(c, Vector3.zero); first = true; }
                    else b.Encapsulate(c);
                }
            }
            return b;
        }

        private static int LongestAxis(Vector3 size)
        {
            // Ties go to x, then to y.
            if (size.x >= size.y && size.x >= size.z) return 0;
            return size.y >= size.z ? 1 : 2;
        }

        private static Vector3 Axis(int axis)
        {
            switch (axis)
            {
                case 1: return Vector3.up;
                case 0: return Vector3.right;
                // Any value other than 0 or 1 means z.
                default: return Vector3.forward;
            }
        }

        // ---------------------------------------------------------------
        // The soil

        /// <summary>
        /// The bed's soil: a sheet filling the rectangle inside the rim, under
        /// the model, and a box volume on the piece root carrying the
        /// GardenBedSoil that drives the sheet's renderer.
        /// </summary>
        private static void BuildSoil(Transform bed, Transform visual, int layer, Material[] beamMaterials)
        {
            // 3 - 0.2 = 2.8 and 1 - 0.2 = 0.8, giving a 5.6 x 1.6 m sheet that matches the inside
            // of the frame.
            float hx = Length * 0.5f - Rim;
            float hz = Width * 0.5f - Rim;

            var mesh = new Mesh { name = "RM_GardenSoil" };
            mesh.vertices = new[]
            {
                new Vector3(-hx, SoilTop, -hz), new Vector3(-hx, SoilTop, hz),
                new Vector3( hx, SoilTop,  hz), new Vector3( hx, SoilTop,-hz),
            };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.colors32 = new Color32[]
            {
                new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0),
                new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0),
            };
            // The winding is clockwise seen from above, so the sheet faces up.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            // Tangents need the normals and UVs set above.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            var go = new GameObject("soil") { layer = layer };
            go.transform.SetParent(visual, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            // Passes on the beam's first material, or null when the beam has none.
            rend.sharedMaterial = GardenBedSoil.FallbackMaterial(beamMaterials != null && beamMaterials.Length > 0 ? beamMaterials[0] : null);

            // The volume is a child of the piece root rather than of the model,
            // covering the whole footprint from the base up to the soil.
            var col = new GameObject("soil_collider") { layer = layer };
            col.transform.SetParent(bed, false);   // the piece centre, not under 'new'
            var volume = col.AddComponent<BoxCollider>();
            // Runs from y = 0 to the soil at 0.17 across the full 6 x 2 m footprint, frame
            // included.
            volume.center = new Vector3(0f, SoilTop * 0.5f, 0f);   // from the base up to the soil
            volume.size = new Vector3(Length, SoilTop, Width);
            col.AddComponent<GardenBedSoil>().Renderer = rend;
        }

        // ---------------------------------------------------------------
        // Collision & snap

        /// <summary>
        /// Four thin boxes along the rim, reaching from the soil to the top of
        /// the frame: one along each long side and one between them at each end.
        /// </summary>
        private static void BuildRimColliders(Transform bed, int layer)
        {
            var go = new GameObject("rim_collider") { layer = layer };
            go.transform.SetParent(bed, false);
            // Centre 0.185 and thickness 0.03, so each box spans from the soil at 0.17 to the
            // frame top at 0.2.
            float y = Height * 0.5f + SoilTop * 0.5f;
            float t = Height - SoilTop;
            // Long boxes sit at z = ±0.9 at full length; end boxes sit at x = ±2.9 and are 1.6
            // wide, between the long ones.
            AddBox(go, new Vector3(0f, y, Width * 0.5f - 0.1f), new Vector3(Length, t, Rim));
            AddBox(go, new Vector3(0f, y, -Width * 0.5f + 0.1f), new Vector3(Length, t, Rim));
            AddBox(go, new Vector3(Length * 0.5f - 0.1f, y, 0f), new Vector3(Rim, t, Width - 2f * Rim));
            AddBox(go, new Vector3(-Length * 0.5f + 0.1f, y, 0f), new Vector3(Rim, t, Width - 2f * Rim));
        }

        private static void AddBox(GameObject on, Vector3 centre, Vector3 size)
        {
            var box = on.AddComponent<BoxCollider>();
            box.center = centre;
            box.size = size;
        }

        /// <summary>
        /// Eight snap points: the four corners of the footprint, at the base
        /// and at the top of the frame.
        /// </summary>
        private static void AddSnapPoints(Transform bed)
        {
            var pos = new Vector3[]
            {
                new Vector3(-Length / 2f, 0f, -Width / 2f), new Vector3(-Length / 2f, 0f, Width / 2f),
                new Vector3( Length / 2f, 0f, -Width / 2f), new Vector3( Length / 2f, 0f, Width / 2f),
                new Vector3(-Length / 2f, Height, -Width / 2f), new Vector3(-Length / 2f, Height, Width / 2f),
                new Vector3( Length / 2f, Height, -Width / 2f), new Vector3( Length / 2f, Height, Width / 2f),
            };
            foreach (var p in pos)
            {
                var sp = new GameObject("_snappoint") { tag = "snappoint" };
                sp.transform.SetParent(bed, false);
                sp.transform.localPosition = p;
                sp.SetActive(false);
            }
        }

        private struct Wood
        {
            public string Beam, Key, Label;
            public Wood(string beam, string key, string label) { Beam = beam; Key = key; Label = label; }
        }

        private struct BeamPart
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 ToBeam;
        }
    }
}
