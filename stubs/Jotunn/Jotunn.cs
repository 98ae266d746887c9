// Small working replacement for Jotunn, the Valheim modding library: only the calls the mod makes.
using System;
using System.Collections;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    /// <summary>Jotunn's log: every line goes to stdout with its level, and to Logged for whoever listens.</summary>
    public static class Logger
    {
        /// <summary>Raised for every line written: the level ("Info", "Warning" ...) and the text.</summary>
        public static event Action<string, string> Logged;

        public static void LogDebug(object data)
        {
            Write("Debug", data);
        }

        public static void LogInfo(object data)
        {
            Write("Info", data);
        }

        public static void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public static void LogError(object data)
        {
            Write("Error", data);
        }

        public static void LogFatal(object data)
        {
            Write("Fatal", data);
        }

        private static void Write(string level, object data)
        {
            string text = data == null ? "null" : data.ToString();
            System.Console.Out.WriteLine("[" + level + "] " + text);
            Logged?.Invoke(level, text);
        }
    }

    /// <summary>
    /// Jotunn itself: its GUID, the hidden root that holds the prefab container and runs the coroutines,
    /// and the hooks on the game's start (ObjectDB / ZNetScene awake, the console) that the managers hang on.
    /// </summary>
    public class Main : MonoBehaviour
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";

        private static bool _patched;
        private static GameObject _root;

        public static Main Instance { get; private set; }

        /// <summary>The hidden object that outlives scenes and holds Jotunn's own children.</summary>
        public static GameObject RootObject
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("_JotunnRoot");
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                    Instance = _root.AddComponent<Main>();
                }
                return _root;
            }
        }

        /// <summary>Runs a coroutine on Jotunn's root (to its first yield at once).</summary>
        public static void RunCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                return;
            }
            if (RootObject != null)
            {
                Instance.StartCoroutine(routine);
            }
        }

        /// <summary>Puts the managers' hooks on the game once; each manager calls this when first used.</summary>
        public static void EnsureHooks()
        {
            if (_patched)
            {
                return;
            }
            _patched = true;
            var harmony = new Harmony(ModGuid);
            Hook(harmony, AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)), nameof(AfterObjectDBAwake), false);
            Hook(harmony, AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), nameof(AfterObjectDBCopy), false);
            Hook(harmony, AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)), nameof(AfterZNetSceneAwake), false);
            Hook(harmony, AccessTools.Method(typeof(Skills), nameof(Skills.Awake)), nameof(AfterSkillsAwake), false);
        }

        private static void Hook(Harmony harmony, System.Reflection.MethodBase original, string patch, bool prefix)
        {
            try
            {
                var hook = new HarmonyMethod(AccessTools.Method(typeof(Main), patch));
                harmony.Patch(original, prefix: prefix ? hook : null, postfix: prefix ? null : hook);
            }
            catch (Exception e)
            {
                Logger.LogError("Jotunn could not hook " + original.DeclaringType?.Name + "." + original.Name + ": " + e.Message);
            }
        }

        /// <summary>The vanilla items exist: mods build on them, then every custom item, effect, conversion and piece lands.</summary>
        private static void AfterObjectDBAwake(ObjectDB __instance)
        {
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            AfterObjectDBCopy(__instance);
        }

        /// <summary>ObjectDB took another's lists: the custom things land again.</summary>
        private static void AfterObjectDBCopy(ObjectDB __instance)
        {
            ItemManager.Instance.RegisterAll(__instance);
            PieceManager.Instance.RegisterAll();
            CreatureManager.Instance.ResolveAll();
            LocalizationManager.Instance.ApplyAll();
        }

        /// <summary>The vanilla prefabs are in the scene: creatures first, then every custom prefab is registered there.</summary>
        private static void AfterZNetSceneAwake(ZNetScene __instance)
        {
            CreatureManager.InvokeOnVanillaCreaturesAvailable();
            PrefabManager.Instance.RegisterAll(__instance);
            PieceManager.Instance.RegisterAll();
            CreatureManager.Instance.ResolveAll();
            LocalizationManager.Instance.ApplyAll();
        }

        /// <summary>A player's skills know the custom skills' descriptions and steps.</summary>
        private static void AfterSkillsAwake(Skills __instance)
        {
            SkillManager.Instance.AddDefinitions(__instance);
        }

        /// <summary>Calls each handler on its own, so one failing mod does not stop the rest.</summary>
        internal static void SafeInvoke(Action handlers, string what)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError("Exception in " + what + ": " + e);
                }
            }
        }
    }
}

/// <summary>Settings flags read by the ConfigurationManager plug-in, passed as a ConfigDescription tag.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
