using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn;
using Newtonsoft.Json;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The starting shape of every companion offer. These defaults ship compiled in, and
    /// a file of the same name next to the DLL overrides them entry by entry.
    /// </summary>
    internal static class CompanionDefaults
    {
        private const string FileName = "companion_defaults.json";
        private const string ResourceName = "RiftMagic.companion_defaults.json";

        private static Dictionary<string, SpeciesDefaults> _all = new Dictionary<string, SpeciesDefaults>();

        /// <summary>Reads the embedded defaults, then lays the override file over them.</summary>
        internal static void Load()
        {
            _all = ReadEmbedded();

            string path = OverridePath;
            if (path != null && File.Exists(path))
            {
                try
                {
                    foreach (KeyValuePair<string, SpeciesDefaults> kv in Parse(File.ReadAllText(path)))
                    {
                        _all[kv.Key] = kv.Value;
                    }
                    Logger.LogInfo("Companion defaults overridden from " + path + ".");
                }
                catch (System.Exception e)
                {
                    Logger.LogWarning("Ignoring unreadable " + path + ": " + e.Message);
                }
            }
        }

        internal static bool TryGet(string prefab, out SpeciesDefaults defaults) => _all.TryGetValue(prefab, out defaults);

        /// <summary>Prefabs the file marks as prebound.</summary>
        internal static IEnumerable<string> Prebound => _all.Where(kv => kv.Value.Prebind).Select(kv => kv.Key);

        private static Dictionary<string, SpeciesDefaults> ReadEmbedded()
        {
            try
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
                if (stream == null)
                {
                    Logger.LogError("Embedded " + ResourceName + " is missing; companions fall back to generic defaults.");
                    return new Dictionary<string, SpeciesDefaults>();
                }
                using StreamReader reader = new StreamReader(stream);
                return Parse(reader.ReadToEnd());
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not read embedded companion defaults: " + e.Message);
                return new Dictionary<string, SpeciesDefaults>();
            }
        }

        private static Dictionary<string, SpeciesDefaults> Parse(string json) =>
            JsonConvert.DeserializeObject<Dictionary<string, SpeciesDefaults>>(json) ?? new Dictionary<string, SpeciesDefaults>();

        /// <summary>
        /// Next to the DLL rather than under BepInEx/config: balance lives with the mod's
        /// own files.
        /// </summary>
        private static string OverridePath
        {
            get
            {
                string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, FileName);
            }
        }
    }
}
