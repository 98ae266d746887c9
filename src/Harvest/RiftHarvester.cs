using System;
using System.Collections.Generic;
using UnityEngine;
using RiftMagic.Config;

namespace RiftMagic.Harvest
{
    /// <summary>
    /// Clears the rift volume and builds its reward manifest.
    /// </summary>
    internal static class RiftHarvester
    {
        /// <summary>
        /// Objects the rift must never take. Checked alongside the caster himself,
        /// because Physics.OverlapBox reaches him too.
        /// </summary>
        private static bool IsProtected(ZNetView nview, Player caster)
        {
            GameObject go = nview.gameObject;

            if (caster != null && go == caster.gameObject) return true;

            // Terrain is not ours to erase.
            if (go.GetComponent<Heightmap>() != null) return true;

            // Terrain modifications, portals and locations.
            if (go.GetComponent<TerrainComp>() != null) return true;
            if (go.GetComponent<TeleportWorld>() != null) return true;
            if (go.GetComponent<LocationProxy>() != null) return true;

            return false;
        }

        /// <summary>Half extents of the current cubic rift.</summary>
        internal static Vector3 HalfExtents()
        {
            float half = Mathf.Max(1, RiftConfig.RiftCubeSize.Value) * 0.5f;
            return new Vector3(half, half, half);
        }

        /// <summary>
        /// Every valid <see cref="ZNetView"/> in the volume, deduplicated.
        /// </summary>
        /// <remarks>
        /// Physics.OverlapBox alone misses objects without a collider in the box,
        /// so the loaded instances are checked as well.
        /// </remarks>
        internal static List<ZNetView> Scan(Vector3 center)
        {
            List<ZNetView> found = new List<ZNetView>();
            HashSet<ZNetView> seen = new HashSet<ZNetView>();
            Vector3 half = HalfExtents();
            Bounds cube = new Bounds(center, half * 2f);

            foreach (Collider collider in Physics.OverlapBox(center, half, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
            {
                ZNetView nview = collider.GetComponentInParent<ZNetView>();
                if (nview == null || !nview.IsValid()) continue;
                if (seen.Add(nview)) found.Add(nview);
            }

            if (ZNetScene.instance != null)
            {
                foreach (ZNetView nview in ZNetScene.instance.m_instances.Values)
                {
                    if (nview == null || !nview.IsValid()) continue;
                    if (!cube.Contains(nview.transform.position)) continue;
                    if (seen.Add(nview)) found.Add(nview);
                }
            }

            return found;
        }

        /// <summary>
        /// Clears the volume and fills a manifest. Server only.
        /// </summary>
        internal static HarvestManifest Harvest(Vector3 center, Player caster)
        {
            HarvestManifest manifest = new HarvestManifest();
            GameObject vanishing = RiftEffects.DissolvePrefab();

            foreach (ZNetView nview in Scan(center))
            {
                if (nview == null || !nview.IsValid()) continue;
                if (IsProtected(nview, caster)) continue;

                ResolveResult result;
                try
                {
                    result = YieldResolver.Resolve(nview, manifest, caster);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning($"Rift could not resolve {nview.name}: {e.Message}");
                    continue;
                }

                if (result != ResolveResult.Dissolve) continue;

                manifest.SourceCount++;

                if (vanishing != null)
                    UnityEngine.Object.Instantiate(vanishing, nview.transform.position, Quaternion.identity);

                // Older objects may lack an owner at the moment of destruction.
                nview.ClaimOwnership();

                nview.Destroy();
            }

            return manifest;
        }
    }
}
