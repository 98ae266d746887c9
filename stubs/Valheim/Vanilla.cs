// Stand-in for Valheim's vanilla prefabs: blank placeholders (no art) with the components and fields the mod reads.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// What the game has loaded before a world starts: its prefabs (effects, items, creatures, pieces, the
/// player), recipes and status effects. Each is a blank placeholder under an inactive holder (so it never
/// wakes as a prefab), with the components and fields the game gives it; a box stands in for every mesh.
/// Fill puts them in the scene and the object database before those two wake.
/// </summary>
public static partial class Vanilla
{
    private static GameObject s_holder;
    private static ZNetScene s_scene;
    private static ObjectDB s_db;
    private static Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static AudioMixerGroup s_sfxGroup;

    /// <summary>Makes the vanilla prefabs afresh into <paramref name="scene"/> and <paramref name="db"/>, and the player prefab into the game.</summary>
    public static void Fill(ZNetScene scene, ObjectDB db)
    {
        s_scene = scene;
        s_db = db;
        s_prefabs = new Dictionary<string, GameObject>();
        s_holder = new GameObject("_VanillaPrefabs");
        s_holder.SetActive(false);
        Object.DontDestroyOnLoad(s_holder);
        s_sfxGroup = new AudioMixerGroup { name = "SFX" };

        MakeEffects();
        MakeStatusEffects();
        MakeItems();
        MakeCreatures();
        MakePieces();
        MakeSea();
        MakePlayer();
        MakeRecipes();
    }

    /// <summary>A vanilla prefab by name, as the game's loaded assets hold it before the scene wakes.</summary>
    public static GameObject Find(string name)
    {
        return name != null && s_prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    private static ItemDrop ItemOf(string name)
    {
        GameObject prefab = Find(name);
        return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    }

    /// <summary>A new prefab under the holder, on its layer, known to the scene by name; a networked one has a ZNetView.</summary>
    private static GameObject Prefab(string name, string layer, bool networked = true, bool persistent = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        go.layer = Mathf.Max(0, LayerMask.NameToLayer(layer));
        if (networked)
        {
            go.AddComponent<ZNetView>().m_persistent = persistent;
            s_scene.m_prefabs.Add(go);
        }
        else
        {
            s_scene.m_nonNetViewPrefabs.Add(go);
        }
        s_prefabs[name] = go;
        return go;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        GameObject go = new GameObject(name);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }

    /// <summary>A blank box model on a child: its mesh and a plain material of one colour.</summary>
    private static MeshRenderer Model(Transform parent, string name, Vector3 center, Vector3 size, Color color, Color emission = default(Color))
    {
        Transform model = Child(parent, name, center);
        model.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(name, Vector3.zero, size);
        MeshRenderer renderer = model.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Mat(name, color, emission);
        return renderer;
    }

    private static readonly int[] BoxTriangles =
    {
        0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
    };

    /// <summary>A readable box mesh: eight corners, twelve triangles.</summary>
    private static Mesh Box(string name, Vector3 center, Vector3 size)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = Corners(center, size);
        mesh.triangles = BoxTriangles;
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    private static Vector3[] Corners(Vector3 center, Vector3 size)
    {
        Vector3 half = size * 0.5f;
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = center + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
        }
        return corners;
    }

    private static Material Mat(string name, Color color, Color emission = default(Color), string shader = "Custom/Piece")
    {
        Material material = new Material(Shader.Find(shader)) { name = name + "_mat" };
        material.SetColor("_Color", color);
        material.SetColor("_EmissionColor", emission);
        return material;
    }

    /// <summary>A particle system on a child, with its renderer and material.</summary>
    private static ParticleSystem Particles(Transform parent, string name, Color color, float duration, bool loop)
    {
        Transform child = Child(parent, name, Vector3.zero);
        ParticleSystem particles = child.gameObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.duration = duration;
        main.loop = loop;
        main.startLifetime = Mathf.Min(duration, 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(color);
        child.gameObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat(name, color, color, "Custom/ParticleDecal");
        return particles;
    }

    private static Light Glow(Transform parent, Color color, float range, float intensity)
    {
        Light light = Child(parent, "Point light", Vector3.up * 0.5f).gameObject.AddComponent<Light>();
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        return light;
    }

    /// <summary>A sound on the object: a clip of that length on the game's sound effect group.</summary>
    private static AudioSource Sound(GameObject go, float seconds)
    {
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = new AudioClip { name = go.name, length = seconds };
        source.outputAudioMixerGroup = s_sfxGroup;
        source.spatialBlend = 1f;
        go.AddComponent<ZSFX>();
        return source;
    }

    private static Sprite Icon(string name)
    {
        Texture2D texture = new Texture2D(64, 64) { name = name };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    /// <summary>The effect prefabs of those names, in that order.</summary>
    private static EffectList Effects(params string[] names)
    {
        return new EffectList
        {
            m_effectPrefabs = names.Select(Find).Where(p => p != null).Select(p => new EffectList.EffectData { m_prefab = p }).ToArray(),
        };
    }

    private static StatusEffect Status(string name)
    {
        return s_db.m_StatusEffects.FirstOrDefault(e => e != null && e.name == name);
    }
}
