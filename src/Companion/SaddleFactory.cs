using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RiftMagic.Config;
using RiftMagic.Items;
using RiftMagic.Visuals;

namespace RiftMagic.Companion
{
    /// <summary>
    ///  The rift saddle: the craftable saddle items, and the saddle a companion wears, built from a mount's own
    /// saddle and sized to the companion's body.
    /// </summary>
    /// <remarks>
    ///  The companion's saddle is built rather than borrowed: a copy of a mount's saddle with its bridle removed,
    /// shaded toward the rift's purple, then scaled and seated on the companion's back.  So a single item does for
    /// every companion a species can appear as.
    /// </remarks>
    internal static class SaddleFactory
    {
        internal const string ItemPrefabName = "RM_RiftSaddle";
        internal const string ItemNameToken = "$riftmagic_item_riftsaddle";

        private const string ItemCloneSource = "SaddleLox";

        /// <summary>
        ///  The mount whose saddle every companion's saddle is built upon unless its species names another.
        /// </summary>
        private const string ModelSource = "Lox";

        /// <summary>
        ///  Where the seat sits on the body, as a fraction of its height from the bottom.
        /// </summary>
        private const float BackFraction = 0.9f;

        private static readonly string[] SettingSources = new[] { "Asksvin", "Lox" };

        /// <summary>
        ///  The share of the body's width the saddle is scaled to.
        /// </summary>
        private const float WidthFraction = 0.9f;

        /// <summary>
        ///  How wide the spine is taken to be when looking for where it runs underneath the saddle, as a fraction of
        /// the saddle's own width.
        /// </summary>
        private const float SpineBand = 0.1f;

        /// <summary>
        ///  The mote rate of a dropped saddle item, as a share of the configured saddle motes.
        /// </summary>
        private const float DroppedMoteRate = 0.5f;

        internal static ItemDrop SaddleItem { get; private set; }

        private static readonly Dictionary<string, ItemDrop> SaddleItems = new Dictionary<string, ItemDrop>();

        internal static bool IsSaddleItem(ItemDrop.ItemData item)
        {
            // By what it is, not by what it says it is.
            return SaddleCatalog.Of(item) != null;
        }

        internal static void Register()
        {
            // One item per saddle in the catalog, each with its own clone and icon.
            foreach (SaddleCatalog.Entry entry in SaddleCatalog.All)
            {
                Build(entry);
            }
        }

        private static void Build(SaddleCatalog.Entry entry)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(entry.Prefab, ItemCloneSource);

            if (prefab == null)
            {
                // 'SaddleLox' is a prefab the game always carries.  If it is not there, there is nothing to build from.
                Jotunn.Logger.LogError("Could not clone 'SaddleLox'; " + entry.Prefab + " is unavailable.");
                return;
            }

            // Every part of the clone is shaded toward the entry's own accent colour.
            Renderer[] parts = prefab.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer part in parts)
            {
                // The clone shares its materials with SaddleLox. Shading swaps in tinted copies,
                // so the source prefab keeps its look.
                part.sharedMaterials = ShadeAll(part.sharedMaterials, entry.Accent);
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            shared.m_name = entry.Token;
            shared.m_description = entry.DescToken;

            // Up to four stars.
            shared.m_maxQuality = 4;

            IconMaker.RenderIcon(prefab, shared, false);

            // Motes over the item itself, so it reads as enchanted wherever it is seen, at half the configured rate.
            if (ItemBounds(prefab, out Bounds saddle))
            {
                saddle.size = Vector3.Scale(saddle.size, new Vector3(0.8f, 1f, 0.8f));
                // Example: a configured rate of 10 gives 5 over the dropped item.
                RiftMotes.Attach(prefab.transform, saddle, RiftConfig.SaddleMotes.Value * DroppedMoteRate, null);
            }

            CustomItem item = new CustomItem(prefab, false, new ItemConfig
            {
                Name = entry.Token,
                Description = entry.DescToken,

                CraftingStation = entry.Station,
                MinStationLevel = entry.StationLevel,

                Requirements = entry.Requirements,
            });

            ItemManager.Instance.AddItem(item);

            // Keyed by entry.Prefab, the name ItemFor looks items up by. A catalog entry repeating
            // a name replaces the earlier one.
            SaddleItems[entry.Prefab] = drop;

            if (entry.Universal)
            {
                // When several entries are universal, the last one registered is the fallback.
                // With none, SaddleItem stays null and every fallback finds nothing.
                SaddleItem = drop;
            }
        }

        /// <summary>
        ///  The saddle item for <paramref name="prefab"/>, or the universal one when there is none of its own.
        /// </summary>
        internal static ItemDrop ItemFor(string prefab)
        {
            // A null or unknown prefab gets the universal item, which is itself null until a
            // universal entry is registered.
            if (prefab == null || !SaddleItems.TryGetValue(prefab, out ItemDrop found))
            {
                return SaddleItem;
            }

            return found;
        }

        /// <summary>
        ///  Drops <paramref name="saddlePrefab"/>'s saddle item, of the given quality, where the mount stands.
        /// </summary>
        internal static void SpawnSaddleItem(Tameable tameable, Vector3 flyDirection, string saddlePrefab, int quality)
        {
            // Falls back to the universal saddle.
            ItemDrop item = ItemFor(saddlePrefab);

            // With no item for the prefab and no universal one, nothing drops.
            if (item == null)
            {
                return;
            }

            GameObject saddle = UnityEngine.Object.Instantiate(item.gameObject,
                tameable.transform.TransformPoint(tameable.m_dropSaddleOffset), Quaternion.identity);

            // Quality 1 or less leaves the item as instantiated. Example: quality 6 on an item
            // whose m_maxQuality is 4 becomes 4, and a max of 0 still allows 1.
            if (saddle.GetComponent<ItemDrop>() is ItemDrop dropped && quality > 1)
            {
                // The saddle's quality, clamped to what the item allows.
                dropped.m_itemData.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, dropped.m_itemData.m_shared.m_maxQuality));
                dropped.Save();
            }

            Rigidbody body = saddle.GetComponent<Rigidbody>();

            if (body == null)
            {
                return;
            }

            // The if() just avoids zero sum if client has a 100% aligned
            // fly direction with the up normal vector, otherwise straight up.
            Vector3 dropDirection = Vector3.up;

            // Example: a fly direction of (3, 2, 4) flattens to (3, 0, 4) and normalizes to (0.6,
            // 0, 0.8), so the drop goes along (0.6, 1, 0.8) times m_dropItemVel as an instant
            // velocity change. A purely vertical direction flattens to zero, which Unity
            // normalizes to zero, leaving the drop straight up.
            if (flyDirection.magnitude > 0.1f)
            {
                flyDirection.y = 0f;
                dropDirection += flyDirection.normalized;
            }

            body.AddForce(dropDirection * tameable.m_dropItemVel, ForceMode.VelocityChange);
        }

        // The rift's purple, which a companion's saddle is shaded toward.
        private static readonly Color ShadeColor = new Color(0.25f, 0.02f, 0.42f);

        private static Material[] ShadeAll(Material[] source)
        {
            return ShadeAll(source, ShadeColor);
        }

        private static Material[] ShadeAll(Material[] source, Color toward)
        {
            // A null array gives an empty one.
            return source?.Select(m => Shade(m, toward)).ToArray() ?? new Material[0];
        }

        // One copy of each material per colour, shared by every saddle wearing it
        // rather than one each.
        private static readonly Dictionary<Color, Dictionary<Material, Material>> Shaded
            = new Dictionary<Color, Dictionary<Material, Material>>();

        /// <summary>
        /// Copies are keyed by colour, then by source material, and each is made once. SaddleShade
        /// is read only when a copy is first made, so a later change to it does not reach copies
        /// already cached. Colour keys compare by exact component values.
        /// </summary>
        private static Material Shade(Material source, Color toward)
        {
            if (source == null)
            {
                // A null slot stays null, so the array keeps its length and each material stays on
                // its submesh.
                return null;
            }

            if (!Shaded.TryGetValue(toward, out Dictionary<Material, Material> copies))
            {
                Shaded[toward] = copies = new Dictionary<Material, Material>();
            }

            if (copies.TryGetValue(source, out Material shared))
            {
                return shared;
            }

            // Only the copy is tinted. The source material, shared by a cloned prefab and by a
            // mount's own saddle, keeps its colour.
            shared = new Material(source) { name = source.name + " (rift)" };

            if (shared.HasProperty("_Color"))
            {
                // Blended toward the colour by the configured share, keeping the original alpha.
                Color original = shared.GetColor("_Color");
                // Example: a white _Color with a share of 0.5 toward the rift purple (0.25, 0.02,
                // 0.42) gives (0.625, 0.51, 0.71). A share of 0 keeps the original and 1 gives the
                // colour itself; anything outside is clamped.
                Color shade = Color.Lerp(original, toward, Mathf.Clamp01(RiftConfig.SaddleShade.Value));
                shade.a = original.a;
                shared.SetColor("_Color", shade);
            }

            copies[source] = shared;
            return shared;
        }

        /// <summary>
        ///  The saddle models, read once per mount they are built from.
        /// </summary>
        private static readonly Dictionary<string, SaddleModel> MountModels = new Dictionary<string, SaddleModel>();

        private static SaddleModel _model;
        private static bool _modelSearched;

        /// <summary>
        /// This is searched only once. A null result is kept as well, so nothing is retried and the
        /// log lines appear only once. The item fallback reads SaddleItem, so it only yields a
        /// model if Register has run before this is first read.
        /// </summary>
        private static SaddleModel Model
        {
            get
            {
                if (_modelSearched)
                {
                    return _model;
                }
                _modelSearched = true;

                _model = ModelFor(ModelSource);

                if (_model is null)
                {
                    // The last way out: the saddle item's own model.
                    Jotunn.Logger.LogWarning("Using the Rift Saddle item's model in place of the Lox's saddle.");
                    _model = FromItem();
                }

                if (_model is not null)
                {
                    Jotunn.Logger.LogInfo($"Rift saddles are modelled on the {_model.Source}: size {_model.Bounds.size}, " +
                        $"seat {Vector3.Distance(_model.Seat, _model.Rest):0.##} above where it rests on the spine.");
                }

                return _model;
            }
        }

        /// <summary>
        ///  The saddle, read off <paramref name="mount"/>'s own, and cached.  <c>null</c> when there is nothing to read.
        /// </summary>
        private static SaddleModel ModelFor(string mount)
        {
            // A failure is cached as null too, so a mount whose saddle cannot be read is tried and
            // warned about only once.
            if (MountModels.TryGetValue(mount, out SaddleModel look))
            {
                return look;
            }

            try
            {
                look = FromMount(mount);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Could not rebuild the {mount}'s saddle: {e.Message}");
                look = null;
            }

            MountModels[mount] = look;
            return look;
        }

        /// <summary>
        ///  The saddle the <paramref name="mountName"/> wears, cut down to the model, the seat and the spine the rest
        /// of this file needs of one.  <c>null</c> when the mount carries nothing worth wearing.
        /// </summary>
        /// <remarks>
        ///  The saddle's vertices are carried into the mount's own space through the bone that drives most of them;
        /// the vertices driven by the neck or head (the bridle) are thrown away, and what is left is baked to a mesh
        /// of its own.  A mesh that cannot be read is worn skinned instead (<see cref="FromSkin" />).
        /// </remarks>
        private static SaddleModel FromMount(string mountName)
        {
            GameObject mount = PrefabManager.Instance.GetPrefab(mountName);
            Tameable tameable = mount != null ? mount.GetComponent<Tameable>() : null;

            if (tameable == null || tameable.m_saddle == null)
            {
                Jotunn.Logger.LogWarning($"'{mountName}' has no saddle to model the Rift Saddle on.");
                return null;
            }

            SkinnedMeshRenderer skinned = tameable.m_saddle.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh mesh = skinned != null ? skinned.sharedMesh : null;

            if (mesh == null)
            {
                Jotunn.Logger.LogWarning($"The {mountName}'s saddle has no mesh.");
                return null;
            }

            if (!mesh.isReadable)
            {
                // A mesh that cannot be read cannot be baked, so it is worn skinned.
                return FromSkin(mount, tameable, skinned, mountName);
            }

            Transform[] bones = skinned.bones;
            Matrix4x4[] poses = mesh.bindposes;
            BoneWeight[] weights = mesh.boneWeights;

            // Bind poses must pair one to one with bones, and bone weights must come one per
            // vertex, for the indices below to line up.
            if (bones.Length == 0 || poses.Length != bones.Length || weights.Length != mesh.vertexCount)
            {
                Jotunn.Logger.LogWarning($"The {mountName}'s saddle is not skinned as expected.");
                return null;
            }

            // For each vertex, the index of the bone with the largest weight.
            int[] driver = weights.Select(Dominant).ToArray();

            // The neck or head bone, and everything under it: the bridle, which a companion does not wear.
            Transform neck = FindBone(bones, "neck") ?? FindBone(bones, "head");
            // Transform.IsChildOf is true for the bone itself as well, so the neck bone and every
            // bone below it count as the head. With neither name found, no bone counts and nothing
            // is removed.
            bool[] onHead = bones.Select(b => neck != null && b != null && b.IsChildOf(neck)).ToArray();

            // The range check keeps a bone index outside the renderer's bones from throwing. Such
            // a vertex is treated as not on the head.
            bool onHeadVertex(int v) =>
                driver[v] >= 0 && driver[v] < onHead.Length && onHead[driver[v]];

            // The saddle alone: a triangle touching a vertex on the head is dropped.  Vertices are carried over one
            // submesh at a time, and a vertex already taken keeps its one copy.
            int[] remap = Enumerable.Repeat(-1, mesh.vertexCount).ToArray();
            List<int> kept = new List<int>();
            List<int>[] triangles = new List<int>[mesh.subMeshCount];

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] source = mesh.GetTriangles(sub);
                List<int> fresh = new List<int>(source.Length);

                // Only whole triples are read. A trailing partial triangle is ignored.
                for (int t = 0; t + 2 < source.Length; t += 3)
                {
                    if (onHeadVertex(source[t]) || onHeadVertex(source[t + 1]) || onHeadVertex(source[t + 2]))
                    {
                        continue;
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        int v = source[t + i];

                        if (remap[v] < 0)
                        {
                            remap[v] = kept.Count;
                            kept.Add(v);
                        }

                        fresh.Add(remap[v]);
                    }
                }
                triangles[sub] = fresh;
            }

            // Either the bridle covered every triangle or the mesh had none.
            if (kept.Count == 0)
            {
                Jotunn.Logger.LogWarning($"Nothing of the {mountName}'s saddle is left once its bridle is removed.");
                return null;
            }

            // What is left is placed by the bone that drives most of its vertices, in the mount's own space.
            int driving = kept.GroupBy(v => driver[v]).OrderByDescending(g => g.Count()).First().Key;

            if (driving < 0 || driving >= bones.Length || bones[driving] == null)
            {
                return null;
            }

            // The bind pose takes the mesh into the driving bone's space, the bone's matrix takes
            // it to the world, and the mount's inverse brings it back into the mount's own space.
            // Every kept vertex goes through this one bone, so the baked saddle is rigid: vertices
            // weighted mostly to other bones are placed as if they followed this one.
            Matrix4x4 placement = mount.transform.worldToLocalMatrix * bones[driving].localToWorldMatrix * poses[driving];

            Mesh baked = Bake(mesh, kept, triangles, placement, $"RM_RiftSaddle_{mountName}");

            // The seat is the saddle's attach point, in the mount's own space; the top of the mesh where there is none.
            Transform attach = tameable.m_saddle.m_attachPoint;
            Vector3 seat = attach != null
                ? mount.transform.InverseTransformPoint(attach.position)
                : new Vector3(baked.bounds.center.x, baked.bounds.max.y, baked.bounds.center.z);

            return new SaddleModel
            {
                Source = mountName + "'s saddle",
                Bounds = baked.bounds,
                Seat = seat,
                Rest = SpineUnderside(baked, seat),
                Parts = { new Part
                {
                    Name = "saddle",
                    Mesh = baked,
                    Materials = ShadeAll(skinned.sharedMaterials),
                    Placement = Matrix4x4.identity,
                } },
            };
        }

        /// <summary>
        ///  A saddle whose mesh cannot be read, worn skinned on a copy of its skeleton, with the neck bones hidden
        /// so the bridle does not show.
        /// </summary>
        private static SaddleModel FromSkin(GameObject mount, Tameable tameable, SkinnedMeshRenderer skinned, string mountName)
        {
            Transform[] bones = skinned.bones;
            Transform root = skinned.rootBone != null ? skinned.rootBone : skinned.transform;

            if (bones.Length == 0 || bones.Any(b => b == null))
            {
                Jotunn.Logger.LogWarning($"The {mountName}'s saddle is not skinned as expected.");
                return null;
            }

            // Each bone's place in the mount's own space; the neck bones are marked hidden.
            Matrix4x4 toMount = mount.transform.worldToLocalMatrix;
            Transform neck = FindBone(bones, "neck") ?? FindBone(bones, "head");

            SaddleModel look = new SaddleModel
            {
                Source = mountName + "'s saddle",
                Bounds = skinned.localBounds,
                Parts = { new Part
                {
                    Name = "saddle",
                    Mesh = skinned.sharedMesh,
                    Materials = ShadeAll(skinned.sharedMaterials),
                    Placement = Matrix4x4.identity,

                    Bones = bones.Select(b => toMount * b.localToWorldMatrix).ToArray(),
                    Hidden = bones.Select(b => neck != null && b.IsChildOf(neck)).ToArray(),
                    RootBone = Math.Max(0, Array.IndexOf(bones, root)),
                    SkinBounds = skinned.localBounds,
                } },
            };

            // The renderer's local bounds carried into the mount's own space through the root bone.
            Matrix4x4 world = toMount * root.localToWorldMatrix;
            Bounds body = new Bounds(world.MultiplyPoint3x4(Corner(skinned.localBounds, 0)), Vector3.zero);

            for (int corner = 1; corner < 8; corner++)
            {
                body.Encapsulate(world.MultiplyPoint3x4(Corner(skinned.localBounds, corner)));
            }

            Transform attach = tameable.m_saddle.m_attachPoint;
            Vector3 seat = attach != null
                ? mount.transform.InverseTransformPoint(attach.position)
                : new Vector3(body.center.x, body.max.y, body.center.z);

            look.Bounds = body;
            look.Seat = seat;

            // The spine is taken a quarter of the height below the seat, never below the bounds.
            look.Rest = new Vector3(seat.x, Mathf.Max(body.min.y, seat.y - body.size.y * 0.25f), seat.z);

            Jotunn.Logger.LogInfo($"The {mountName}'s saddle cannot be baked; it is worn skinned on a copy of its skeleton " +
                $"({bones.Length} bones, {look.Parts[0].Hidden.Count(h => h)} hidden with the bridle).");

            return look;
        }

        /// <summary>
        ///  Builds one <see cref="Part.Bones" /> part as a skinned renderer on a copy of its skeleton under
        /// <paramref name="parent"/>.
        /// </summary>
        private static void BuildSkinned(Transform parent, Part part)
        {
            // The copied bones are siblings, not the original hierarchy, so zeroing one bone's
            // scale collapses only the vertices weighted to it. That is why Hidden marks every
            // bone under the neck and not just the neck itself. The mesh keeps its own bind poses,
            // so the copies must stay in the source order.
            Transform[] bones = new Transform[part.Bones.Length];

            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject($"RM_SaddleBone{i}").transform;
                bones[i].SetParent(parent, false);

                Matrix4x4 placed = part.Bones[i];
                bones[i].localPosition = placed.GetColumn(3);
                bones[i].localRotation = placed.rotation;

                // Hidden bones are scaled to nothing, taking the bridle with them.
                bones[i].localScale = part.Hidden[i] ? Vector3.zero : placed.lossyScale;
            }

            GameObject holder = new GameObject(part.Name);
            holder.transform.SetParent(parent, false);

            SkinnedMeshRenderer worn = holder.AddComponent<SkinnedMeshRenderer>();
            worn.sharedMesh = part.Mesh;
            worn.bones = bones;
            // RootBone indexes the copied bones, which keep the source order, so it points at the
            // same bone as in the source renderer.
            worn.rootBone = bones[part.RootBone];
            worn.localBounds = part.SkinBounds;

            worn.sharedMaterials = part.Materials;
            worn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            worn.receiveShadows = true;
        }

        /// <summary>
        ///  A copy of the <paramref name="kept"/> vertices of <paramref name="source"/>, carried through
        /// <paramref name="placement"/>.
        /// </summary>
        private static Mesh Bake(Mesh source, List<int> kept, List<int>[] submeshes, Matrix4x4 placement, string name)
        {
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            Vector4[] tangents = source.tangents;
            Vector2[] uvs = source.uv;
            Vector2[] uvs2 = source.uv2;
            Color[] colors = source.colors;

            int count = kept.Count;
            // An attribute is carried only when the source has one per vertex; otherwise the baked
            // mesh goes without it.
            bool hasNormals = normals.Length == vertices.Length;
            bool hasTangents = tangents.Length == vertices.Length;
            bool hasUVs = uvs.Length == vertices.Length;
            bool hasUVs2 = uvs2.Length == vertices.Length;
            bool hasColors = colors.Length == vertices.Length;

            Vector3[] positions = new Vector3[count];
            Vector3[] normalsOut = hasNormals ? new Vector3[count] : null;
            Vector4[] tangentsOut = hasTangents ? new Vector4[count] : null;
            Vector2[] uvsOut = hasUVs ? new Vector2[count] : null;
            Vector2[] uvs2Out = hasUVs2 ? new Vector2[count] : null;
            Color[] colorsOut = hasColors ? new Color[count] : null;

            for (int i = 0; i < count; i++)
            {
                int v = kept[i];

                positions[i] = placement.MultiplyPoint3x4(vertices[v]);

                // Directions are renormalized, since the placement may carry a scale.
                if (hasNormals)
                {
                    normalsOut[i] = placement.MultiplyVector(normals[v]).normalized;
                }

                if (hasTangents)
                {
                    Vector3 tangent = placement.MultiplyVector(tangents[v]).normalized;
                    // w is the tangent's handedness sign and is kept as it was.
                    tangentsOut[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[v].w);
                }

                if (hasUVs)
                {
                    uvsOut[i] = uvs[v];
                }

                if (hasUVs2)
                {
                    uvs2Out[i] = uvs2[v];
                }

                if (hasColors)
                {
                    colorsOut[i] = colors[v];
                }
            }

            Mesh mesh = new Mesh { name = name };

            // Large meshes need 32-bit indices.
            if (count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.vertices = positions;

            if (hasNormals)
            {
                mesh.normals = normalsOut;
            }
            if (hasTangents)
            {
                mesh.tangents = tangentsOut;
            }
            if (hasUVs)
            {
                mesh.uv = uvsOut;
            }
            if (hasUVs2)
            {
                mesh.uv2 = uvs2Out;
            }
            if (hasColors)
            {
                mesh.colors = colorsOut;
            }

            // The submesh count is set before its triangles, and each submesh keeps its index, so
            // the source materials still line up one to one.
            mesh.subMeshCount = submeshes.Length;
            for (int s = 0; s < submeshes.Length; s++)
            {
                mesh.SetTriangles(submeshes[s], s);
            }

            // The bounds then reflect the placed positions, which FromMount reads for Bounds, the
            // seat fallback and SpineUnderside.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        ///  The lowest point of the mesh within a band SpineBand wide around the seat, below the seat.
        /// </summary>
        private static Vector3 SpineUnderside(Mesh mesh, Vector3 seat)
        {
            // The band is measured on x only, so vertices anywhere along the saddle's length
            // count. Example: a saddle 1.2 wide gives a band of 0.12. The 0.01 floor keeps a band
            // for a saddle of no width.
            float band = Mathf.Max(0.01f, mesh.bounds.size.x * SpineBand);
            float under = float.MaxValue;

            foreach (Vector3 vertex in mesh.vertices)
            {
                if (Mathf.Abs(vertex.x - seat.x) <= band && vertex.y < under)
                {
                    under = vertex.y;
                }
            }

            // No vertex close enough to the middle: the bottom of the mesh.
            if (under == float.MaxValue)
            {
                under = mesh.bounds.min.y;
            }

            return new Vector3(seat.x, under, seat.z);
        }

        /// <summary>
        /// Picks the slot with the largest weight. Ties keep the earlier slot, since each test is
        /// strictly greater. Example: weights 0.4, 0.4, 0.2, 0 give boneIndex0. The index is not
        /// range-checked here.
        /// </summary>
        private static int Dominant(BoneWeight w)
        {
            int index = w.boneIndex0;
            float best = w.weight0;

            if (w.weight1 > best) { index = w.boneIndex1; best = w.weight1; }
            if (w.weight2 > best) { index = w.boneIndex2; best = w.weight2; }
            if (w.weight3 > best) { index = w.boneIndex3; }

            return index;
        }

        /// <summary>
        /// Returns the first bone, in array order, whose name contains part, ignoring case. The
        /// callers try "neck" before "head", so a rig with both is cut at the neck.
        /// </summary>
        private static Transform FindBone(Transform[] bones, string part)
        {
            foreach (Transform bone in bones)
            {
                if (bone != null && bone.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return bone;
                }
            }

            return null;
        }

        /// <summary>
        ///  The saddle item's own model, used when no mount's saddle could be read.
        /// </summary>
        private static SaddleModel FromItem()
        {
            if (SaddleItem == null)
            {
                return null;
            }

            Transform root = SaddleItem.transform;

            SaddleModel look = new SaddleModel { Source = "Rift Saddle item" };

            foreach (GameObject piece in ModelParts(SaddleItem.gameObject))
            {
                MeshFilter filter = piece.GetComponent<MeshFilter>();
                MeshRenderer shown = piece.GetComponent<MeshRenderer>();

                if (filter == null || filter.sharedMesh == null || shown == null)
                {
                    continue;
                }

                look.Parts.Add(new Part
                {
                    Name = piece.name,
                    Mesh = filter.sharedMesh,
                    Materials = shown.sharedMaterials,
                    Placement = root.worldToLocalMatrix * piece.transform.localToWorldMatrix,
                });
            }

            if (!ItemBounds(SaddleItem.gameObject, out Bounds body))
            {
                return null;
            }

            look.Bounds = body;

            // The spine is the bottom of the middle, the seat the top of it.
            Vector3 middle = body.center;

            look.Rest = new Vector3(middle.x, body.min.y, middle.z);
            look.Seat = new Vector3(middle.x, body.max.y, middle.z);

            return look;
        }

        /// <summary>
        ///  The renderers that make up the item itself, as the game draws it.
        /// </summary>
        private static IEnumerable<GameObject> ModelParts(GameObject item)
        {
            LODGroup group = item.GetComponentInChildren<LODGroup>(true);

            if (group != null)
            {
                LOD[] levels = group.GetLODs();

                if (levels.Length > 0 && levels[0].renderers != null)
                {
                    return levels[0].renderers.Where(r => r != null).Select(r => r.gameObject);
                }
            }

            return item.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.gameObject);
        }

        /// <summary>
        ///  The extent of the item's own model, in its own space: the eight corners of each mesh's bounds carried
        /// into the item's space and encapsulated.  <c>false</c> when the model has nothing to measure.
        /// </summary>
        private static bool ItemBounds(GameObject item, out Bounds bounds)
        {
            bool seeded = false;
            bounds = default;

            foreach (GameObject piece in ModelParts(item))
            {
                MeshFilter filter = piece.GetComponent<MeshFilter>();

                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                Matrix4x4 placement = item.transform.worldToLocalMatrix * piece.transform.localToWorldMatrix;
                Bounds box = filter.sharedMesh.bounds;

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = placement.MultiplyPoint3x4(Corner(box, corner));

                    if (!seeded)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        seeded = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            return seeded;
        }

        /// <summary>
        ///  The saddle a companion of this species wears, built under <paramref name="creature"/> and left inactive.
        /// </summary>
        internal static Sadle Build(Transform creature, CompanionSpecies species)
        {
            string basis = species != null ? species.SaddleModelSource : "";
            // A species naming the default source goes through Model instead, which has the item
            // fallback. Any other source that yields nothing also falls back to Model.
            SaddleModel model = basis.Length > 0 && basis != ModelSource ? ModelFor(basis) : null;
            model ??= Model;

            if (model == null)
            {
                return null;
            }

            GameObject holder = new GameObject("RM_Saddle");
            // The holder is inactive before any component is added, so the components added below
            // do not run Awake until the caller activates it. By then the seat and the riding
            // settings are in place.
            holder.SetActive(false);
            holder.transform.SetParent(creature, false);

            // The visual is offset so the model's spine is the holder's origin.
            Transform visual = new GameObject("visual").transform;
            visual.SetParent(holder.transform, false);
            // From here on everything is offset by Rest, so the collider, seat and motes are all
            // relative to the spine. Fit then puts the holder's origin on the creature's back.
            visual.localPosition = -model.Rest;

            foreach (Part part in model.Parts)
            {
                if (part.Bones != null)
                {
                    BuildSkinned(visual, part);
                    continue;
                }

                Transform piece = new GameObject(part.Name).transform;
                piece.SetParent(visual, false);
                piece.localPosition = part.Placement.GetColumn(3);
                piece.localRotation = part.Placement.rotation;
                piece.localScale = part.Placement.lossyScale;

                piece.gameObject.AddComponent<MeshFilter>().sharedMesh = part.Mesh;

                MeshRenderer shown = piece.gameObject.AddComponent<MeshRenderer>();
                shown.sharedMaterials = part.Materials;
                shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                shown.receiveShadows = true;
            }

            // The model's bounds, relative to its spine.
            Bounds box = model.Bounds;
            box.center -= model.Rest;

            BoxCollider ridable = holder.AddComponent<BoxCollider>();
            ridable.isTrigger = true;
            ridable.center = box.center;
            // Each side is at least 0.1, so a flat saddle still has a trigger volume.
            ridable.size = Vector3.Max(box.size, Vector3.one * 0.1f);
            holder.layer = creature.gameObject.layer;

            // Where a rider sits.
            Transform seat = new GameObject("seat").transform;
            seat.SetParent(holder.transform, false);
            seat.localPosition = model.Seat - model.Rest;

            // Motes above the back.
            RiftMotes.Attach(holder.transform, AboveSpine(box), RiftConfig.SaddleMotes.Value, null);

            holder.AddComponent<BoneFollower>();

            Sadle saddle = holder.AddComponent<Sadle>();
            // The settings bring the source mount's icon. The companion's own icon, looked up
            // below, replaces it when one is found.
            CopyRidingSettings(saddle);
            saddle.m_attachPoint = seat;

            // The mount's own icon where one can be found.
            Sprite face = MountIcon(creature.gameObject);

            if (face != null)
            {
                saddle.m_mountIcon = face;
            }

            return saddle;
        }

        /// <summary>
        ///  What <see cref="DressOwnSaddle" /> changed on a saddle, so it can be put back.
        /// </summary>
        internal sealed class OwnSaddleLook
        {
            internal readonly List<KeyValuePair<Renderer, Material[]>> Materials = new List<KeyValuePair<Renderer, Material[]>>();
            internal GameObject Motes;
        }

        /// <summary>
        ///  Dresses the saddle a mount carries the way a companion's saddle is dressed (<see cref="Build" />):
        /// every renderer on it is shaded the rift's own colour, and <see cref="RiftMotes" /> float above its back.
        /// </summary>
        internal static OwnSaddleLook DressOwnSaddle(Transform creature, Sadle saddle, string mount)
        {
            if (creature == null || saddle == null)
            {
                return null;
            }

            OwnSaddleLook look = new OwnSaddleLook();

            foreach (Renderer renderer in saddle.GetComponentsInChildren<Renderer>(true))
            {
                // Particle systems keep their own materials.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                // The original arrays are kept before shading so UndressOwnSaddle can put them
                // back.
                look.Materials.Add(new KeyValuePair<Renderer, Material[]>(renderer, renderer.sharedMaterials));
                renderer.sharedMaterials = ShadeAll(renderer.sharedMaterials);
            }

            // The mount's model gives the space above its back. Without one, the saddle is shaded
            // but gets no motes.
            SaddleModel model = ModelFor(mount);

            if (model == null)
            {
                return look;
            }

            // The area above the back, measured relative to the spine and then put back in the mount's own space.
            Bounds shape = model.Bounds;
            // Shifted to be spine-relative, so AboveSpine's floor at 0 means the spine, then
            // shifted back into the mount's space.
            shape.center -= model.Rest;
            Bounds above = AboveSpine(shape);
            above.center += model.Rest;

            Transform motes = new GameObject("RM_SaddleMotes").transform;
            motes.SetParent(saddle.transform, false);

            // Placed and turned with the mount, with the saddle's own scale taken out in favour of the mount's.
            motes.position = creature.TransformPoint(above.center);
            motes.rotation = creature.rotation;

            Vector3 item = saddle.transform.lossyScale;
            Vector3 body = creature.lossyScale;
            // Example: a saddle of world scale 2 on a creature of scale 1 gives 0.5, so the motes
            // end at the creature's scale. The 0.0001 floor avoids dividing by a zero scale.
            motes.localScale = new Vector3(body.x / Mathf.Max(0.0001f, Mathf.Abs(item.x)),
                                           body.y / Mathf.Max(0.0001f, Mathf.Abs(item.y)),
                                           body.z / Mathf.Max(0.0001f, Mathf.Abs(item.z)));

            RiftMotes.Attach(motes, new Bounds(Vector3.zero, above.size), RiftConfig.SaddleMotes.Value, null);
            look.Motes = motes.gameObject;

            return look;
        }

        /// <summary>
        ///  Puts a saddle back the way <see cref="DressOwnSaddle" /> found it, and takes its motes away.
        /// </summary>
        internal static void UndressOwnSaddle(OwnSaddleLook look)
        {
            if (look == null)
            {
                return;
            }

            foreach (KeyValuePair<Renderer, Material[]> material in look.Materials)
            {
                // Renderers destroyed since dressing are skipped.
                if (material.Key != null)
                {
                    material.Key.sharedMaterials = material.Value;
                }
            }

            if (look.Motes != null)
            {
                UnityEngine.Object.Destroy(look.Motes);
            }
        }

        /// <summary>
        ///  Across and along <paramref name="shape"/>'s own back, from its spine up: where the saddle's motes fly.
        /// </summary>
        private static Bounds AboveSpine(Bounds shape)
        {
            // Here shape is relative to the spine, so y 0 is the spine. The box starts there or
            // higher and is at least 0.05 tall. Example: y from -0.3 to 0.6 and 1.0 wide gives y 0
            // to 0.6, centred at 0.3, and 0.8 across.
            float low = Mathf.Max(shape.min.y, 0f);
            float high = Mathf.Max(shape.max.y, low + 0.05f);

            return new Bounds(new Vector3(shape.center.x, (low + high) * 0.5f, shape.center.z),
                new Vector3(shape.size.x * 0.8f, high - low, shape.size.z * 0.8f));
        }

        /// <summary>
        ///  The icon of the mount, read off its drops: the trophy it drops where it has one, a stand-in item for
        /// those without (<see cref="IconWithoutTrophy" />), and otherwise the first drop with an icon.
        /// </summary>
        private static Sprite MountIcon(GameObject creature)
        {
            string prefab = Utils.GetPrefabName(creature);

            if (MountIcons.TryGetValue(prefab, out Sprite cached))
            {
                return cached;
            }

            Sprite icon = null;
            CharacterDrop drops = creature.GetComponent<CharacterDrop>();

            if (drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    ItemDrop item = drop.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;

                    if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                    {
                        continue;
                    }

                    icon = FirstIcon(item);

                    if (icon != null)
                    {
                        break;
                    }
                }
            }

            // This is tried only when no trophy gave an icon, and only once ObjectDB is loaded.
            if (icon == null && IconWithoutTrophy.TryGetValue(prefab, out string standInName) && ObjectDB.instance != null)
            {
                GameObject standIn = ObjectDB.instance.GetItemPrefab(standInName);

                icon = standIn != null ? FirstIcon(standIn.GetComponent<ItemDrop>()) : null;
            }

            if (icon == null && drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    icon = drop.m_prefab != null ? FirstIcon(drop.m_prefab.GetComponent<ItemDrop>()) : null;

                    if (icon != null)
                    {
                        break;
                    }
                }
            }

            // The result is cached by prefab name, null included, so the drops are searched only
            // once per prefab.
            MountIcons[prefab] = icon;
            return icon;
        }

        private static readonly Dictionary<string, string> IconWithoutTrophy
            = new Dictionary<string, string> { ["Hen"] = "ChickenEgg" };

        private static readonly Dictionary<string, Sprite> MountIcons = new Dictionary<string, Sprite>();

        private static Sprite FirstIcon(ItemDrop item)
        {
            Sprite[] sheet = item != null ? item.m_itemData.m_shared.m_icons : null;

            return sheet != null && sheet.Length > 0 ? sheet[0] : null;
        }

        /// <summary>
        ///  Rides the way the first available mount in <see cref="SettingSources" /> rides: the attach animation,
        /// the stamina, the effects and the icon.  A plain hover text and the lox animation where none is found.
        /// </summary>
        private static void CopyRidingSettings(Sadle target)
        {
            // This is searched only once. The first source in SettingSources with a saddle wins,
            // Asksvin before Lox. Finding none is also final, and every saddle then gets the plain
            // hover text and the lox animation.
            if (!_settingsSearched)
            {
                _settingsSearched = true;

                foreach (string source in SettingSources)
                {
                    GameObject sourceMount = PrefabManager.Instance.GetPrefab(source);

                    if (sourceMount != null && sourceMount.GetComponent<Tameable>() is Tameable tameable
                        && tameable.m_saddle != null)
                    {
                        _settings = tameable.m_saddle;
                        Jotunn.Logger.LogInfo($"Rift saddles ride like the {source}'s: animation '{_settings.m_attachAnimation}', " +
                            $"stamina {_settings.m_maxStamina}, run drain {_settings.m_runStaminaDrain}/s.");
                        break;
                    }
                }
            }

            if (_settings == null)
            {
                target.m_hoverText = "$hud_saddle";
                target.m_attachAnimation = "attach_lox";
                return;
            }

            target.m_hoverText = _settings.m_hoverText;
            target.m_maxUseRange = _settings.m_maxUseRange;
            target.m_detachOffset = _settings.m_detachOffset;
            target.m_attachAnimation = _settings.m_attachAnimation;
            target.m_maxStamina = _settings.m_maxStamina;
            target.m_runStaminaDrain = _settings.m_runStaminaDrain;
            target.m_swimStaminaDrain = _settings.m_swimStaminaDrain;
            target.m_staminaRegen = _settings.m_staminaRegen;
            target.m_staminaRegenHungry = _settings.m_staminaRegenHungry;
            target.m_drownEffects = _settings.m_drownEffects;
            target.m_mountIcon = _settings.m_mountIcon;
            target.m_hoverOffset = _settings.m_hoverOffset;
        }
        private static Sadle _settings;
        private static bool _settingsSearched;

        /// <summary>
        ///  Scales and places a companion's saddle on its back, measured against the creature's prefab body and
        /// carried into its live pose, and sets it following the saddle bone.
        /// </summary>
        internal static void Fit(Transform creature, Transform saddle, CompanionSpecies species, bool log)
        {
            if (creature == null || saddle == null || species == null)
            {
                return;
            }

            // With no prefab, the live creature is measured with its saddle left out, and the
            // rest-to-live matrix is the identity. A prefab is measured as it is, since the
            // companion's saddle hangs under the live creature and not under it.
            GameObject prefab = CompanionRig.Prefab(creature);

            // From the prefab's rest pose to the live creature.
            Matrix4x4 skeleton = prefab != null ? CompanionRig.RestToLive(creature, prefab) : Matrix4x4.identity;
            float s = skeleton.lossyScale.x;

            // The body alone, without the saddle.
            Bounds body = prefab != null
                ? BodyBounds(prefab.transform, null)
                : BodyBounds(creature, saddle);

            // The saddle is scaled so its narrower side spans a share of the body's width.
            Transform rest = saddle.Find("visual");

            // This is measured in the holder's own space, so the holder's current scale cancels
            // out and fitting again does not compound it. A 0.5 cube is used when there is no
            // visual.
            Bounds shape = rest != null ? LocalBounds(rest, rest.parent) : new Bounds(Vector3.zero, Vector3.one * 0.5f);

            float width = Mathf.Max(0.01f, Mathf.Min(shape.size.x, shape.size.z));
            // Example: a body 1.5 wide gives 1.35 to span, and a saddle whose narrower side is 0.9
            // gets 1.35 / 0.9 = 1.5. The 0.01 floor keeps a flat model from dividing by zero. The
            // clamp holds the result between 0.02 and 5.
            float autoScale = Mathf.Clamp(body.size.x * WidthFraction / width, 0.02f, 5f);

            // s is the x scale of the rest-to-live matrix alone, so the skeleton's scale is taken
            // as uniform.
            float scale = autoScale * species.SaddleScaleValue * s;

            // On its back, with the species' own offsets.
            float back = body.min.y + body.size.y * BackFraction;
            Vector3 target = skeleton.MultiplyPoint3x4(new Vector3(
                body.center.x, back + species.SaddleHeightValue, body.center.z + species.SaddleForwardValue));

            Quaternion turned = skeleton.rotation * Quaternion.Euler(0f, species.SaddleYawValue, 0f);

            saddle.localScale = Vector3.one * scale;

            // The seat is turned back through the yaw, so the rider faces forward.
            Transform seat = saddle.Find("seat");

            if (seat != null)
            {
                seat.localRotation = Quaternion.Euler(0f, -species.SaddleYawValue, 0f);
            }
            Transform bone = SaddleBone(creature, species, target, log);

            BoneFollower follow = saddle.GetComponent<BoneFollower>();

            if (follow == null)
            {
                follow = saddle.gameObject.AddComponent<BoneFollower>();
            }

            follow.Follow(creature, bone, target, turned);

            if (log)
            {
                Jotunn.Logger.LogInfo(
                    $"Rift saddle fitted to {species.Prefab}: body {body.size} centred {body.center}, back at {back:0.##}; " +
                    $"saddle model {shape.size} -> automatic scale {autoScale:0.###}, x{s:0.##} for its stars; " +
                    $"rides on bone '{(bone != null ? bone.name : "none")}'. " +
                    $"Tune under [Rift Companion: {species.Prefab}].");
            }
        }

        /// <summary>
        ///  The bone a saddle rides on for this species: what it asks for (<see cref="CompanionSpecies.SaddleBoneName" />)
        /// where the rig has one, and the back (<see cref="CompanionRig.BackBone" />) otherwise.
        /// </summary>
        private static Transform SaddleBone(Transform creature, CompanionSpecies species, Vector3 restPosition, bool log)
        {
            string wanted = species.SaddleBoneName;

            // An empty name goes straight to the back bone. An unknown name does too, with a
            // warning only when log is set.
            if (wanted.Length > 0)
            {
                Transform named = CompanionRig.Find(creature, wanted);

                if (named != null)
                {
                    return named;
                }

                if (log)
                {
                    Jotunn.Logger.LogWarning(
                        $"{species.Prefab} has no bone '{wanted}'; the saddle picks one itself.");
                }
            }

            return CompanionRig.BackBone(creature, restPosition);
        }

        /// <summary>
        ///  The local-space extent of the active renderers under <paramref name="creature"/>, outside the saddle.
        /// </summary>
        private static Bounds BodyBounds(Transform creature, Transform saddle)
        {
            bool seeded = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

            foreach (Renderer renderer in creature.GetComponentsInChildren<Renderer>(true))
            {
                // This checks enabled plus activeSelf on each object up to the creature.
                // activeInHierarchy would be false all through an inactive prefab.
                if (!renderer.enabled || !SwitchedOn(renderer.transform, creature))
                {
                    continue;
                }

                if (saddle != null && renderer.transform.IsChildOf(saddle))
                {
                    continue;
                }

                // Eyes are glowing balls, not body; counting one flattens the height measurement.
                if (renderer.name.StartsWith("eye"))
                {
                    continue;
                }

                Bounds local;
                Matrix4x4 toCreature;

                if (renderer is SkinnedMeshRenderer skinned)
                {
                    local = skinned.localBounds;
                    // Skinned bounds are in the root bone's space, hence its matrix. A mesh
                    // renderer's bounds are in its own transform's space.
                    Transform root = skinned.rootBone != null ? skinned.rootBone : skinned.transform;
                    toCreature = creature.worldToLocalMatrix * root.localToWorldMatrix;
                }
                else if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>() is MeshFilter filter
                         && filter.sharedMesh != null)
                {
                    local = filter.sharedMesh.bounds;
                    toCreature = creature.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                }
                else
                {
                    continue;
                }

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = toCreature.MultiplyPoint3x4(Corner(local, corner));

                    if (!seeded)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        seeded = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            if (!seeded)
            {
                // With nothing to measure, this is a box 0.5 × 0.8 × 1 standing on the origin, y
                // from 0 to 0.8.
                return new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(0.5f, 0.8f, 1f));
            }

            return bounds;
        }

        /// <summary>
        ///  Whether every object from <paramref name="t"/> up to <paramref name="root"/> is active itself, so that
        /// inactive prefabs are measured the same as live ones.
        /// </summary>
        private static bool SwitchedOn(Transform t, Transform root)
        {
            // The root itself is not checked.
            for (; t != null && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The extent of the mesh filters and skinned renderers under root, in space's coordinates,
        /// or a 0.5 cube round the origin when none is found.
        /// </summary>
        private static Bounds LocalBounds(Transform root, Transform space)
        {
            bool seeded = false;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds local = filter.sharedMesh.bounds;

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = space.InverseTransformPoint(filter.transform.TransformPoint(Corner(local, corner)));

                    if (!seeded) { bounds = new Bounds(point, Vector3.zero); seeded = true; }
                    else { bounds.Encapsulate(point); }
                }
            }

            foreach (SkinnedMeshRenderer draw in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform carrier = draw.rootBone != null ? draw.rootBone : draw.transform;

                Bounds local = draw.localBounds;

                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = space.InverseTransformPoint(carrier.TransformPoint(Corner(local, corner)));

                    if (!seeded) { bounds = new Bounds(point, Vector3.zero); seeded = true; }
                    else { bounds.Encapsulate(point); }
                }
            }

            if (!seeded)
            {
                return new Bounds(Vector3.zero, Vector3.one * 0.5f);
            }

            return bounds;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick max over min for x, y and z, so 0 to 7 covers the eight
        /// corners once each. Example: 5 (binary 101) is max x, min y, max z.
        /// </summary>
        private static Vector3 Corner(Bounds b, int i)
        {
            return new Vector3(
                (i & 1) == 0 ? b.min.x : b.max.x,
                (i & 2) == 0 ? b.min.y : b.max.y,
                (i & 4) == 0 ? b.min.z : b.max.z);
        }

        /// <summary>
        ///  A saddle's look: its parts, its extent, where it rests on the spine and where the rider sits.
        /// </summary>
        private sealed class SaddleModel
        {
            internal Bounds Bounds;
            internal Vector3 Rest;
            internal Vector3 Seat;
            internal string Source;
            internal readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        ///  One piece of a saddle: a plain mesh at a placement, or a skinned mesh on a copied skeleton when
        /// <see cref="Bones" /> is set.
        /// </summary>
        private struct Part
        {
            internal string Name;
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Matrix4x4 Placement;
            internal Matrix4x4[] Bones;
            internal bool[] Hidden;
            internal int RootBone;
            internal Bounds SkinBounds;
        }
    }
}
