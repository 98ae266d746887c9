using UnityEngine;

namespace RiftMagic.Garden;

/// <summary>
///     Garden soil: on start the renderer is switched to a copy of the world terrain material with
///     its cleared mask patched, so the bed looks like the surrounding dirt.
/// </summary>
internal class GardenBedSoil : MonoBehaviour
{
    /// <summary>The renderer that receives the soil material.</summary>
    internal Renderer Renderer;

    private static readonly Color Earth = new(0.22f, 0.15f, 0.1f);

    private static Material _terrainSoil;
    private static Material _fallback;

    private void Start()
    {
        Material soil = TerrainSoil();
        // Each bed tries only once, at Start. A bed that starts before any heightmap exists keeps
        // its own material.
        if (soil != null && Renderer != null)
            Renderer.sharedMaterial = soil;
    }

    /// <summary>A plain earth-coloured material built from <paramref name="basis" />. Cached.</summary>
    internal static Material FallbackMaterial(Material basis)
    {
        if (_fallback != null) return _fallback;

        // The first basis is cached and wins; a different basis passed later is ignored. A null
        // basis falls back to the Standard shader.
        _fallback = basis != null ? new Material(basis) : new Material(Shader.Find("Standard"));
        _fallback.name = "RM_GardenSoil_plain";
        if (_fallback.HasProperty("_MainTex")) _fallback.SetTexture("_MainTex", null);
        if (_fallback.HasProperty("_BumpMap")) _fallback.SetTexture("_BumpMap", null);
        if (_fallback.HasProperty("_Color")) _fallback.SetColor("_Color", Earth);
        return _fallback;
    }

    /// <summary>
    ///     A copy of the material of the first loaded near heightmap, with a small cleared mask where
    ///     only the green channel is set. Cached; null until a heightmap is up (world load).
    /// </summary>
    private static Material TerrainSoil()
    {
        // Null is never cached, so a later Start tries again once heightmaps exist.
        if (_terrainSoil != null) return _terrainSoil;

        Heightmap ground = null;
        foreach (Heightmap heightmap in Heightmap.s_heightmaps)
        {
            // Distant LOD heightmaps are skipped, so only a near terrain material is copied.
            if (heightmap != null && heightmap.m_material != null && !heightmap.m_isDistantLod)
            {
                ground = heightmap;
                break;
            }
        }
        if (ground == null) return null;

        // A 4x4 texture with no mipmaps that is sampled as linear data, not sRGB.
        Texture2D mask = new(4, 4, TextureFormat.RGBA32, false, true) { name = "RM_GardenSoil_mask" };
        mask.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color(0, 1, 0, 0);
        mask.SetPixels(pixels);
        // Marking the texture no longer readable frees its CPU copy, so its pixels cannot be
        // changed afterwards.
        mask.Apply(false, true);

        _terrainSoil = new Material(ground.m_material) { name = "RM_GardenSoil" };
        _terrainSoil.SetTexture("_ClearedMaskTex", mask);
        // 128 is used when the network or zone system is not up.
        _terrainSoil.SetFloat("_LodHideDistance",
            ZNet.instance != null && ZoneSystem.instance != null ? Heightmap.GetLodHideDistance() : 128f);
        return _terrainSoil;
    }
}
