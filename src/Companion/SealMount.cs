using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using RiftMagic.Companion.Rave;
using UnityEngine;

namespace RiftMagic.Companion;

/// <summary>
/// A seal you can tame, and a saddle to ride it.
///
/// The seal prefab is turned into a `Humanoid` with a `MonsterAI` and given a
/// `Tameable` that never runs out. Wild seals flee what comes near them; a ridden seal
/// wanders off its rider's heading and now and then balks.
/// </summary>
internal static class SealMount
{
    internal const string Prefab = "Seal";
    private const string EffectSource = "Wolf";

    private const float FleeRange = 20f;

    private const float WobbleDegrees = 35f;
    private const float WobbleRate = 0.35f;

    private const float StubbornMin = 4f;
    private const float StubbornMax = 10f;
    private const float StubbornLengthMin = 1f;
    private const float StubbornLengthMax = 2.5f;

    /// <summary>
    /// These fields are static, so all ridden seals share one stubborn schedule.
    /// </summary>
    private static float _nextStubborn;
    private static float _stubbornUntil;
    private static bool _stubbornStops;
    private static float _stubbornYaw;

    // Characters held in place while walking.
    internal static readonly HashSet<Character> Flopping = new HashSet<Character>();

    /// <summary>True if <paramref name="c"/> is the seal, and only then.</summary>
    internal static bool IsSeal(Component c) => c != null && Utils.GetPrefabName(c.gameObject) == Prefab;
    internal static bool IsSeal(string prefab) => prefab == Prefab;

    /// <summary>
    /// Made a mount, or not.
    ///
    /// Idempotent: a prefab that already has a `Tameable` is left alone.
    /// </summary>
    private static void Prepare(ZNetScene scene)
    {
        GameObject seal = scene.GetPrefab(Prefab);
        if (seal == null)
        {
            Jotunn.Logger.LogWarning("No Seal prefab found; there will be no seal mount.");
            return;
        }
        // Already done.
        if (seal.GetComponent<Tameable>() != null) return;

        // If ConvertCharacter fails, ConvertAI is not tried. A prefab left half converted gets no
        // Tameable, so the next call tries again, and the finished Humanoid part passes straight
        // through.
        if (!ConvertCharacter(seal) || !ConvertAI(seal))
        {
            Jotunn.Logger.LogWarning("The Seal could not be converted; there will be no seal mount.");
            return;
        }

        // These are added to the prefab, so every clone made from it carries them.
        seal.AddComponent<WildSeal>();

        seal.AddComponent<SealRave>();

        seal.AddComponent<RaveShow>();

        // Tame once, and it stays tame: the taming time never runs out.
        Tameable tameable = seal.AddComponent<Tameable>();
        tameable.m_commandable = true;
        tameable.m_tamingTime = float.MaxValue;

        // Without the wolf prefab, the seal keeps the default effects.
        Tameable wolfTameable = scene.GetPrefab(EffectSource)?.GetComponent<Tameable>();
        if (wolfTameable != null)
        {
            tameable.m_petEffect = SerpentTaming.VisualsOnly(wolfTameable.m_petEffect);
            tameable.m_tamedEffect = SerpentTaming.VisualsOnly(wolfTameable.m_tamedEffect);
            tameable.m_sootheEffect = SerpentTaming.VisualsOnly(wolfTameable.m_sootheEffect);
        }

        Jotunn.Logger.LogInfo("Seals can now wear a Rift Saddle.");
    }

    /// <summary>
    /// Replaces the seal's `Character` with a `Humanoid` carrying the same fields and no
    /// gear. A seal that is already a `Humanoid` is left as it is.
    /// </summary>
    private static bool ConvertCharacter(GameObject seal)
    {
        Character character = seal.GetComponent<Character>();
        if (character == null) return false;
        if (character is Humanoid)
        {
            return true;
        }

        Humanoid humanoid = seal.AddComponent<Humanoid>();
        // Only fields declared on Character and its bases below MonoBehaviour are copied.
        // Humanoid's own fields keep their defaults, which is why the gear arrays are set just
        // below.
        CopyFields(typeof(Character), character, humanoid);
        humanoid.m_defaultItems = new GameObject[0];
        humanoid.m_randomWeapon = new GameObject[0];
        humanoid.m_randomArmor = new GameObject[0];
        humanoid.m_randomShield = new GameObject[0];
        humanoid.m_randomSets = new Humanoid.ItemSet[0];
        humanoid.m_randomItems = new Humanoid.RandomItem[0];

        Repoint(seal, character, humanoid);
        // Destroyed only after Repoint has moved every reference to the new component. The true
        // flag is needed because the seal is a prefab asset, not a scene object.
        Object.DestroyImmediate(character, true);
        return true;
    }

    /// <summary>
    /// Replaces the seal's `BaseAI` with a `MonsterAI` carrying the same fields, one that
    /// neither hunts players nor attacks their objects nor eats.
    /// </summary>
    private static bool ConvertAI(GameObject seal)
    {
        BaseAI ai = seal.GetComponent<BaseAI>();
        if (ai == null) return false;
        if (ai is MonsterAI) return true;

        MonsterAI monster = seal.AddComponent<MonsterAI>();
        // As with the Humanoid, only BaseAI's fields are copied. MonsterAI's own settings start at
        // their defaults and are set here.
        CopyFields(typeof(BaseAI), ai, monster);
        monster.m_enableHuntPlayer = false;
        monster.m_attackPlayerObjects = false;
        monster.m_consumeItems = new List<ItemDrop>();

        Repoint(seal, ai, monster);
        Object.DestroyImmediate(ai, true);
        return true;
    }

    private static void CopyFields(System.Type type, object from, object to)
    {
        // Stops at MonoBehaviour so Unity's own component fields are never copied.
        for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                f.SetValue(to, f.GetValue(from));
    }

    /// <summary>
    /// Reference fields between components on the same object need the replacement:
    /// every field that pointed at the old component is pointed at the new one.
    /// </summary>
    private static void Repoint(GameObject root, Component old, Component replacement)
    {
        foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Skips the two components being swapped, so neither is pointed at the other.
            if (component == null || component == old || component == replacement) continue;
            for (System.Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (System.Reflection.FieldInfo f in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    if (f.FieldType.IsAssignableFrom(replacement.GetType()) && f.GetValue(component) == (object)old)
                        f.SetValue(component, replacement);
        }
    }

    /// <summary>The prefab is fetched and completed before any clone of it exists.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Convert
    {
        private static void Postfix(ZNetScene __instance) => Prepare(__instance);
    }

    /// <summary>
    /// Flee, rather than fight, anything that comes near a wild seal.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class WildFlees
    {
        private static void Postfix(MonsterAI __instance, float dt, bool __result)
        {
            // A false result means UpdateAI returned early. The seal's own logic is then left
            // alone.
            if (!__result) return;
            // This runs for every monster, so the empty check skips the set lookup when no seals
            // exist.
            if (WildSeal.All.Count == 0 || !WildSeal.All.Contains(__instance)) return;

            Character target = __instance.m_targetCreature;
            if (target == null || __instance.m_character == null || __instance.m_character.IsTamed()) return;
            if (Vector3.Distance(target.transform.position, __instance.transform.position) > FleeRange) return;

            // Runs after the normal update and overrides whatever movement it chose.
            __instance.Flee(dt, target.transform.position);
        }
    }

    /// <summary>
    /// Keeps track of every live seal's `MonsterAI`, so the flee patch can tell seals from
    /// other monsters.
    /// </summary>
    private class WildSeal : MonoBehaviour
    {
        internal static readonly HashSet<MonsterAI> All = new HashSet<MonsterAI>();

        private MonsterAI _ai;

        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            if (_ai != null) All.Add(_ai);
        }

        private void OnDestroy() => All.Remove(_ai);
    }

    /// <summary>
    /// No hover text on a seal until it is tamed.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    private static class WildHover
    {
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            if (!IsSeal(__instance) || __instance.IsTamed()) return true;
            __result = "";
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
    private static class NeverHungry
    {
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            // Wild seals keep the original status string.
            if (!IsSeal(__instance) || !__instance.IsTamed()) return true;

            // A tamed seal is always happy.
            __result = "$hud_tamehappy";
            return false;
        }
    }

    /// <summary>
    /// A ridden seal does not simply go where its rider looks.
    ///
    /// Its heading wanders with a slow noise, and every so often it turns away hard or
    /// stops for a moment. While its rave holds it frozen, it does not go forward at all.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    private static class Wilful
    {
        private static void Prefix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run)
        {
            if (__instance.m_character == null || !IsSeal(__instance.m_character)) return;

            SealRave rave = SealRave.Of(__instance.m_character);
            if (rave != null && rave.Frozen)
            {
                // This replaces the rider's input and returns before any wander is applied.
                moveDir = new Vector3(0f, 0f, -1f);
                run = false;
                return;
            }

            // Once in a while the seal stops where it is, or turns away from its course.
            float now = Time.time;
            // Both times start at zero, so the first ridden frame starts an episode at once. At
            // now = 100, an episode lasts until 101–102.5, and the next may start 4–10 seconds
            // after that.
            if (now >= _nextStubborn && now >= _stubbornUntil)
            {
                _stubbornUntil = now + Random.Range(StubbornLengthMin, StubbornLengthMax);
                _nextStubborn = _stubbornUntil + Random.Range(StubbornMin, StubbornMax);
                // Forty percent of episodes stop the seal; the rest turn it by ±60–120°.
                _stubbornStops = Random.value < 0.4f;
                _stubbornYaw = Random.Range(60f, 120f) * (Random.value < 0.5f ? -1f : 1f);
            }

            // The noise is mapped from about 0..1 to -1..1, giving ±35°. For example, a noise
            // value of 0.75 gives 17.5°.
            float wander = (Mathf.PerlinNoise(now * WobbleRate, 0.5f) * 2f - 1f) * WobbleDegrees;
            if (now < _stubbornUntil)
            {
                if (_stubbornStops)
                {
                    moveDir = new Vector3(0f, 0f, -1f);
                    run = false;
                    return;
                }

                wander += _stubbornYaw;
            }

            // The rotation is about the vertical axis only.
            lookDir = Quaternion.Euler(0f, wander, 0f) * lookDir;
        }
    }

    /// <summary>
    /// A flopping character goes nowhere while walking, but its animation keeps running.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
    private static class FlopInPlace
    {
        private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");

        private static void Prefix(Character __instance)
        {
            if (Flopping.Count == 0 || !Flopping.Contains(__instance)) return;
            // Clears movement before walking is computed, so the character is not displaced.
            __instance.m_moveDir = Vector3.zero;
            __instance.m_run = false;
        }

        private static void Postfix(Character __instance)
        {
            if (Flopping.Count == 0 || !Flopping.Contains(__instance)) return;
            // Overwrites the speed that walking just set, so the animation plays at run speed
            // while the character stays still.
            __instance.m_zanim.SetFloat(ForwardSpeed, __instance.m_runSpeed);
        }
    }
}
