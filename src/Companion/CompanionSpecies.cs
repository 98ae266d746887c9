using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// What a bonded companion of one species can do, and how it looks ridden.
    /// Everything here is built before LoadAllPrefabs and before ConfigurationManager
    /// scans, so its config entries stay editable in a running game too.
    /// </summary>
    internal class CompanionSpecies
    {
        /// <summary>The wolf's capsule radius the guessed eye numbers were tuned on.</summary>
        private const float ReferenceRadius = 0.4f;
        /// <summary>
        /// Set by Init. Until then Bind registers species without entries, and DiscoverAll returns
        /// at once.
        /// </summary>
        private static ConfigFile _config;
        internal readonly string Prefab;
        internal readonly bool UsesRiftSaddle;
        /// <summary>
        /// What it is called once bound: "Kori the war wolf". Shown on its
        /// own nameplate.
        /// </summary>
        internal ConfigEntry<string> Title;
        /// <summary>Shown under its details, and when it is first bound.</summary>
        internal ConfigEntry<string> Flavor;
        internal string TitleText { get { return Title == null ? "" : Title.Value; } }
        internal string FlavorText { get { return Flavor == null ? "" : Flavor.Value; } }
        /// <summary>
        /// Where the glowing eyes sit, in metres at natural size, measured from
        /// the model's eye bones or else its head bone; they turn with the head.
        /// </summary>
        internal ConfigEntry<float> EyeForward;
        internal ConfigEntry<float> EyeUp;
        internal ConfigEntry<float> EyeSpacing;
        internal ConfigEntry<float> EyeSize;
        /// <summary>Sideways shift of both glows, in metres at natural size; positive is to its right.</summary>
        internal ConfigEntry<float> EyeYaw;
        /// <summary>Turns both glows round the head, in degrees; positive is to its right.</summary>
        internal ConfigEntry<float> EyeRotate;
        /// <summary>
        /// Bone the eyes ride on, by name, for a model whose head bone isn't
        /// where its eyes are. Empty uses eye bones if the model has any,
        /// otherwise its head.
        /// </summary>
        internal ConfigEntry<string> EyeBone;
        /// <summary>
        /// Up to three further eye pairs, so one creature can glow in several
        /// places at once. Each is "forward | up | spacing | size | bone" in
        /// metres at natural size, the same measurements as the first pair's,
        /// with a spacing of 0 making it a single eye. Empty is no pair.
        /// </summary>
        internal ConfigEntry<string>[] ExtraEyes;
        internal const int ExtraEyePairs = 3;
        /// <summary>
        /// Size with no stars, in multiples of the creature's own scale. 0 keeps
        /// the general rule, which is MountSizeMultiplier for a creature with its
        /// own saddle and SizeMultiplier for one without.
        /// </summary>
        internal ConfigEntry<float> Size;
        /// <summary>
        /// How much bigger it grows with each bond star to earn, in the same
        /// multiples. Takes over from vanilla's 10% per star: 3 and this 2
        /// make it 3, 5, 7, 9, 11. 0 keeps vanilla's own star growth.
        /// </summary>
        internal ConfigEntry<float> SizePerStar;
        /// <summary>Fire damage of its breath, 0 for none. Before its bond and food bonuses.</summary>
        internal ConfigEntry<float> BreathDamage;
        /// <summary>Seconds between breaths.</summary>
        internal ConfigEntry<float> BreathCooldown;
        /// <summary>
        /// Flat blunt damage its sprint deals to every enemy it runs through,
        /// with vanilla's knockback, before its bond and food bonuses. 0 leaves
        /// its run damage as vanilla has it.
        /// </summary>
        internal ConfigEntry<float> TrampleDamage;
        /// <summary>
        /// Multiplier on the fitted saddle size.
        /// </summary>
        internal ConfigEntry<float> SaddleScale;
        /// <summary>
        /// Raises (positive) or lowers the saddle model and its rider from the
        /// fitted height, in metres at natural size. Scaled with the creature.
        /// </summary>
        internal ConfigEntry<float> SaddleHeight;
        /// <summary>
        /// Moves the saddle model forward (positive) or back (negative) along
        /// the back, in metres at natural size. Scaled with the creature.
        /// </summary>
        internal ConfigEntry<float> SaddleForward;
        /// <summary>
        /// Yaws the saddle model so its cloth hangs flat if it sits sideways, in
        /// degrees, positive to its right. The rider is unaffected.
        /// </summary>
        internal ConfigEntry<float> SaddleYaw;
        /// <summary>
        /// Bone the saddle follows, by name, so it rises and falls with the
        /// back as the mount walks. Empty picks the spine bone nearest the
        /// saddle itself.
        /// </summary>
        internal ConfigEntry<string> SaddleBone;
        /// <summary>
        /// The speeds, in metres per second, a bound creature is ridden at.
        /// Both are admin-only. 0 leaves the creature's own.
        /// </summary>
        internal ConfigEntry<float> RideRunSpeed;
        internal ConfigEntry<float> RideSprintSpeed;
        /// <summary>
        /// Ride: how high it jumps, relative to your own jump: 1 is as high
        /// as you jump, 0 cannot jump. Spends riding stamina.
        /// </summary>
        internal ConfigEntry<float> RideJumpHeight;
        /// <summary>Riding stamina spent by a jump from the ground.</summary>
        internal ConfigEntry<float> RideJumpStamina;
        /// <summary>Extra jumps it can make mid-air before touching down again.</summary>
        internal ConfigEntry<int> RideAirJumps;
        /// <summary>Riding stamina spent by each mid-air jump.</summary>
        internal ConfigEntry<float> RideAirJumpStamina;
        /// <summary>
        /// Falls as gently as a Feather Cape while ridden, and so does its
        /// rider.
        /// </summary>
        internal ConfigEntry<bool> RideFeatherFall;
        /// <summary>
        /// Metres its head - and the saddle, if it is ridden there - is
        /// raised while ridden, the neck curving up to it, while the body
        /// keeps its own height. Lifts a swimming mount's rider out of the
        /// water.
        /// </summary>
        internal ConfigEntry<float> RideHeadLift;
        /// <summary>
        /// Pierce damage of its peck, 0 for none. Before its bond and food
        /// bonuses. For creatures with no attack of their own (the hen): it
        /// pecks whatever it is fighting, once it is in reach.
        /// </summary>
        internal ConfigEntry<float> PeckDamage;
        internal int RideMinStars { get; private set; }
        internal int BreathMinStars { get; private set; }

        /// <summary>
        /// What its saddle rider is sitting on, as its shipped defaults name it.
        /// Empty for the built-in cloth, and for creatures with their own saddle.
        /// </summary>
        internal string SaddleModelSource { get; private set; } = "";
        /// <summary>
        /// This revision is written once discovery finishes. NamesRevision and LooksRevision are
        /// the thresholds older configs are migrated from.
        /// </summary>
        private const int SettingsRevision = 4;
        private const int NamesRevision = 4;
        private const string GuessedTitlePrefix = "Rift-Bound ";
        private const string GuessedFlavor = "Bound to you across the rift.";
        private const int LooksRevision = 3;

        private static void ResetGuessedNames(string prefab, ConfigEntry<string> title, ConfigEntry<string> flavor)
        {
            // Without a revision entry nothing is migrated, and _revisionAtStart stays -1.
            if (RiftConfig.SettingsRevision == null)
            {
                return;
            }
            // The saved revision is read only once, by whichever of the three migration steps runs
            // first. It must be read before MarkSettingsCurrent raises the saved value, or every
            // later check would see the new revision and never migrate anything.
            if (_revisionAtStart < 0)
            {
                _revisionAtStart = RiftConfig.SettingsRevision.Value;
            }
            // Guessed names are replaced only from configs older than NamesRevision, and only for
            // creatures that now have shipped defaults.
            if (_revisionAtStart >= NamesRevision || !CompanionDefaults.TryGet(prefab, out SpeciesDefaults d))
            {
                return;
            }
            // The title is replaced only while it still carries the guessed prefix. A title the
            // player wrote themselves is kept.
            if (title != null && title.Value.StartsWith(GuessedTitlePrefix) && !string.IsNullOrEmpty(d.Title) && title.Value != d.Title)
            {
                Jotunn.Logger.LogInfo("[Rift Companion: " + prefab + "] Title '" + title.Value + "' was a guess; now '" + d.Title + "'.");
                title.Value = d.Title;
            }
            // The flavour is replaced only when it is still exactly the guessed line.
            if (flavor != null && flavor.Value == GuessedFlavor && !string.IsNullOrEmpty(d.Flavor))
            {
                flavor.Value = d.Flavor;
            }
        }

        #region Defaults that moved

        /// <summary>
        /// When the saved settings predate the shipped looks of this creature,
        /// every eye and saddle entry that differs from its shipped default is
        /// set back to it.
        /// </summary>
        private static void ResetLooks(string prefab, params ConfigEntryBase[] entries)
        {
            if (RiftConfig.SettingsRevision == null)
            {
                return;
            }
            // Shares the one-time read with ResetGuessedNames and UpdateRetired, so all three
            // compare against the same revision from before this session.
            if (_revisionAtStart < 0)
            {
                _revisionAtStart = RiftConfig.SettingsRevision.Value;
            }
            int needs = LooksChanged.TryGetValue(prefab, out int version) ? version : 0;
            // The threshold is the larger of LooksRevision and this creature's own entry. Bjorn's
            // 4 resets a config saved at revision 3, while creatures with no entry need a revision
            // below 3. SettingsRevision is 4, so once it is marked current none of them reset
            // again.
            if (_revisionAtStart >= System.Math.Max(LooksRevision, needs) ||
                !CompanionDefaults.TryGet(prefab, out SpeciesDefaults d))
            {
                return;
            }
            int moved = 0;
            foreach (ConfigEntryBase entry in entries)
            {
                // Null entries are skipped; these are the saddle entries of a creature with its
                // own saddle. Any value a player changed here is also set back.
                if (entry != null && !Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    entry.BoxedValue = entry.DefaultValue;
                    moved++;
                }
            }
            if (moved > 0)
            {
                Jotunn.Logger.LogInfo(string.Format(
                    "[Rift Companion: {0}] {1} saved look(s) set back to the shipped defaults.",
                    prefab, moved));
            }
        }

        /// <summary>
        /// Old default numbers, by the settings revision that retired them. A
        /// config still holding the old number from an older revision is moved
        /// to the current default.
        /// </summary>
        private struct Retired
        {
            internal readonly int Revision;
            internal readonly string Prefab;
            internal readonly string Key;
            internal readonly float Old;
            internal Retired(int revision, string prefab, string key, float old)
            {
                Revision = revision;
                Prefab = prefab;
                Key = key;
                Old = old;
            }
        }

        private static readonly Retired[] RetiredDefaults =
        {
            new Retired(1, "Lox", "Size", 0f),
            new Retired(1, "Lox", "SizePerStar", 0f),
            new Retired(1, "Moose", "Size", 0f),
            new Retired(1, "Moose", "SizePerStar", 0f),
            new Retired(2, "Hen", "Size", 3f),
            new Retired(2, "Hen", "SizePerStar", 2f),
        };

        private static void UpdateRetired(string prefab, ConfigEntry<float> entry)
        {
            if (entry == null || RiftConfig.SettingsRevision == null)
            {
                return;
            }
            if (_revisionAtStart < 0)
            {
                _revisionAtStart = RiftConfig.SettingsRevision.Value;
            }
            // The unboxing cast holds because only ConfigEntry<float> entries are passed in.
            float shipped = (float)entry.DefaultValue;
            foreach (Retired r in RetiredDefaults)
            {
                // Only a retirement newer than the saved revision applies, and only while the
                // value still equals the old default. A value the player changed, or one already
                // at the shipped default, is left alone. Floats are compared approximately, since
                // they round-trip through the file.
                if (r.Revision > _revisionAtStart && r.Prefab == prefab && r.Key == entry.Definition.Key &&
                    !Mathf.Approximately(entry.Value, shipped) && Mathf.Approximately(entry.Value, r.Old))
                {
                    Jotunn.Logger.LogInfo(string.Format(
                        "[Rift Companion: {0}] {1} was an old default ({2}); now {3}.",
                        prefab, entry.Definition.Key, entry.Value, shipped));
                    entry.Value = shipped;
                    // One match is enough, because the value has now moved to the shipped default.
                    return;
                }
            }
        }

        private static void MarkSettingsCurrent()
        {
            // This only ever raises the saved revision, so a config saved at a newer revision
            // keeps its number.
            if (RiftConfig.SettingsRevision != null && RiftConfig.SettingsRevision.Value < SettingsRevision)
            {
                RiftConfig.SettingsRevision.Value = SettingsRevision;
            }
        }

        #endregion
        /// <summary>
        /// The settings revision saved before this session moved any
        /// defaults: a default is replaced only from an older revision, so
        /// players who already have the newer one keep theirs.
        /// -1: not read yet.
        /// </summary>
        private static int _revisionAtStart = -1;

        /// <summary>
        /// Other names the bear species can be looked up by.
        /// </summary>
        internal static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "bear", "Bjorn" },
                { "vile", "Unbjorn" },
                { "vilebear", "Unbjorn" },
            };

        /// <summary>Creatures whose final look the installed defaults file knows of, by the
        /// LooksRevision it ships them at: they reset on an update from before.</summary>
        private static readonly Dictionary<string, int> LooksChanged =
            new Dictionary<string, int>
            {
                { "Bjorn", 4 },
                { "Unbjorn", 4 },
            };

        private static readonly Dictionary<string, CompanionSpecies> All =
            new Dictionary<string, CompanionSpecies>();

        private CompanionSpecies(string prefab, bool usesRiftSaddle)
        {
            Prefab = prefab;
            UsesRiftSaddle = usesRiftSaddle;
        }

        /// <summary>
        /// Begins any creature's shipped defaults loading afresh, and reads the
        /// always-present ones so their entries are editable before LoadAllPrefabs
        /// and ConfigurationManager scans.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            _config = config;
            CompanionDefaults.Load();
            foreach (string prefab in CompanionDefaults.Prebound)
            {
                // The result of TryGet is not checked: with no shipped entry, d is null and Bind
                // gives the species a bare guessed title.
                CompanionDefaults.TryGet(prefab, out SpeciesDefaults d);
                Bind(prefab, d, usesRiftSaddle: !KnownOwnSaddle(prefab));
            }
        }

        private static bool KnownOwnSaddle(string prefab)
        {
            return prefab == "Lox" || prefab == "Asksvin" || prefab == "Moose";
        }

        /// <summary>
        /// The species a bonded creature rides as. Known prefabs get their
        /// shipped defaults bound as ConfigEntries, written back to the config
        /// so they can be read and edited there; anything else - a modded
        /// Tameable - gets the same entries guessed from its own name and
        /// capsule.
        /// </summary>
        internal static CompanionSpecies For(GameObject creature)
        {
            string prefab = Utils.GetPrefabName(creature);
            // Species are cached by prefab name. The first build fixes the defaults and the saddle
            // choice, and later calls get the same object.
            if (All.TryGetValue(prefab, out CompanionSpecies species))
            {
                return species;
            }
            // A model with its own saddle - the lox, the moose - keeps it
            Tameable tameable = creature.GetComponent<Tameable>();
            // Init has no GameObject to look for m_saddle on, so KnownOwnSaddle names those
            // prefabs by hand. Here the creature's own Tameable decides.
            bool ownSaddle = tameable != null && tameable.m_saddle != null;
            if (!CompanionDefaults.TryGet(prefab, out SpeciesDefaults d))
            {
                // No shipped numbers for this prefab: guess its title and eyes
                // from its own body.
                d = Derive(creature);
            }
            return Bind(prefab, d, usesRiftSaddle: !ownSaddle);
        }

        /// <summary>Finds a built species by prefab name or alias, ignoring case.</summary>
        internal static bool TryFind(string name, out CompanionSpecies species)
        {
            if (name != null && Aliases.TryGetValue(name, out string canonical))
            {
                name = canonical;
            }
            // The cache is keyed case-sensitively, so a case-insensitive name is found by scanning
            // every species. Aliases are resolved first.
            species = All.Values.FirstOrDefault(
                s => string.Equals(s.Prefab, name, StringComparison.OrdinalIgnoreCase));
            return species != null;
        }

        internal static IEnumerable<string> Names => All.Keys.OrderBy(k => k);
        internal static HashSet<int> PrefabHashes() =>
            new HashSet<int>(All.Keys.Select(k => k.GetStableHashCode()));

        /// <summary>
        /// Builds every Tameable in the game's own prefabs that can bond, so
        /// whatever the install holds is editable in the config, and logs
        /// their names. Runs once every prefab is loaded.
        /// </summary>
        internal static void DiscoverAll()
        {
            // Called before Init or before the scene exists, this does nothing and logs nothing.
            if (_config == null || ZNetScene.instance == null)
            {
                return;
            }
            // One generated block of entries per species: written once, at the
            // end, together with the file's settings
            bool writeBack = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            List<string> names = new List<string>();
            try
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    Tameable t = prefab.GetComponent<Tameable>();
                    if (t == null || !RiftCompanion.IsEligible(t))
                    {
                        continue;
                    }
                    names.Add(For(prefab).Prefab);
                }
            }
            finally
            {
                MarkSettingsCurrent();
                _config.SaveOnConfigSet = writeBack;
                _config.Save();
            }
            // Distinct drops repeats, since For returns the same species for every prefab of one
            // name.
            Jotunn.Logger.LogInfo(
                "Rift companions available: " + string.Join(", ", names.Distinct().OrderBy(n => n).ToArray()) + ".");
        }

        /// <summary>
        /// Guessed defaults for an animal with no shipped entry: its localized
        /// name as its title, and eyes scaled from its capsule against the
        /// wolf's.
        /// </summary>
        private static SpeciesDefaults Derive(GameObject creature)
        {
            var character = creature.GetComponent<Character>();
            // Localization may not exist yet when this runs; the prefab name stands in for the
            // title then.
            string title = character != null && Localization.instance != null
                ? Localization.instance.Localize(character.m_name)
                : Utils.GetPrefabName(creature);
            var capsule = creature.GetComponent<CapsuleCollider>();
            // Every eye measurement below is for the wolf's capsule; a creature
            // of another size gets the same judgment scaled with it, since
            // their heads and eyes are on the same scale.
            float size = Mathf.Clamp((capsule != null ? capsule.radius : ReferenceRadius) / ReferenceRadius, 0.5f, 4f);
            bool hasEyeBones = CompanionEyes.HasEyeBones(creature);
            return new SpeciesDefaults
            {
                Title = GuessedTitlePrefix + title,
                Flavor = GuessedFlavor,
                // Measured from the head, except where there are eye bones:
                // they already carry the model's own height and spacing, so
                // only the forward push and the size apply.
                EyeForward = (hasEyeBones ? 0.02f : 0.2f) * size,
                EyeUp = (hasEyeBones ? 0f : 0.03f) * size,
                EyeSpacing = (hasEyeBones ? 0f : 0.15f) * size,
                EyeSize = 0.11f * size,
            };
        }

        /// <summary>Builds (or retrieves) one species' entries under its own
        /// config section; d carries its shipped or guessed defaults, and null
        /// gives it a bare guessed title.</summary>
        private static CompanionSpecies Bind(string prefab, SpeciesDefaults d, bool usesRiftSaddle)
        {
            // Binding twice returns the first species; BepInEx would also reject a second Bind of
            // the same keys with other defaults.
            if (All.TryGetValue(prefab, out CompanionSpecies existing))
            {
                return existing;
            }
            if (d == null)
            {
                d = new SpeciesDefaults { Title = GuessedTitlePrefix + prefab };
            }
            var s = new CompanionSpecies(prefab, usesRiftSaddle);
            s.SaddleModelSource = (d.SaddleModel ?? "").Trim();
            s.RideMinStars = Mathf.Max(0, d.RideMinStars);
            s.BreathMinStars = Mathf.Max(0, d.BreathMinStars);
            s.BindMessage = d.BindMessage ?? "";
            s.FlavorNoStars = d.FlavorNoStars ?? "";
            // The species is registered before the config check, so it still exists without a
            // config file. All its entries then stay null, and the Text, Value and Name accessors
            // fall back to their defaults.
            All[prefab] = s;
            if (_config == null)
            {
                return s;
            }

            string section = "Rift Companion: " + prefab;
            // Numbers are rounded to three decimal places before they are
            // written; that is as precise as any of these are meant.
            s.Title = _config.Bind(
                section, "Title", d.Title,
                "What a bound " + prefab + " is called. Shown on its nameplate as \"<name> the <title>\".");
            s.Flavor = _config.Bind(
                section, "Flavor", d.Flavor,
                "A line of flavour shown under its details, and when it is first bound.");
            s.EyeForward = Admin(section, "EyeForward", Round(d.EyeForward),
                "How far forward the glowing eyes sit, in metres at the creature's natural size: " +
                "from its own eye bones where the model has them (boar, wolf), otherwise from its head " +
                "bone. Turns with the head.");
            s.EyeUp = Admin(section, "EyeUp", Round(d.EyeUp),
                "How far up the eyes sit, from the eye bones or head bone as above.");
            s.EyeSpacing = Admin(section, "EyeSpacing", Round(d.EyeSpacing),
                "On eye bones: how much further apart than the model's own eyes (0 = exactly on them). " +
                "On a head bone: the distance between the two eyes.");
            s.EyeSize = Admin(section, "EyeSize", Round(d.EyeSize), "Size of each eye's glow.");
            s.EyeYaw = Admin(section, "EyeYaw", Round(d.EyeYaw),
                "Slides both eyes sideways, in metres at the creature's natural size; positive is to its " +
                "right. For eyes that sit off-centre.");
            s.EyeRotate = Admin(section, "EyeRotate", Round(d.EyeRotate),
                "Turns both eyes round the head (or round the point between its own eye bones), in degrees; " +
                "positive turns them to its right.");
            s.Size = Admin(section, "Size", Round(d.Size),
                "How big a bound " + prefab + " is with no stars, as a multiple of its natural size. " +
                "0 uses the general SizeMultiplier (MountSizeMultiplier for mounts with their own saddle).");
            s.SizePerStar = Admin(section, "SizePerStar", Round(d.SizePerStar),
                "How much bigger it grows with each bond star, in the same multiples: " +
                "Size 3 with 2 per star is 3x, 5x, 7x. 0 keeps vanilla's own star growth (10% a star) instead.");
            // These migrations run before the SettingChanged handlers below are attached, so
            // moving a retired default does not bump FitVersion.
            UpdateRetired(prefab, s.Size);
            UpdateRetired(prefab, s.SizePerStar);
            // A size change bumps FitVersion, so a creature that is already built is refitted now.
            s.Size.SettingChanged += (o, e) => s.FitVersion++;
            s.SizePerStar.SettingChanged += (o, e) => s.FitVersion++;
            s.BreathDamage = Admin(section, "BreathDamage", Round(d.BreathDamage),
                "Fire damage of its breath, before its bond and food bonuses; 0 for no breath. " +
                "It breathes the Cultist's flames at whatever it is fighting, or where its rider " +
                "looks when they press secondary attack. They burn for three hits over a " +
                "second and a half.");
            s.BreathCooldown = Admin(section, "BreathCooldown", Round(d.BreathCooldown), "Seconds between breaths.");
            s.PeckDamage = Admin(section, "PeckDamage", Round(d.PeckDamage),
                "Pierce damage of its peck, before its bond and food bonuses; 0 for none. For creatures " +
                "with no attack of their own (the hen): it pecks whatever it is fighting once it is in " +
                "reach.");
            s.TrampleDamage = Admin(section, "TrampleDamage", Round(d.TrampleDamage),
                "Blunt damage its sprint deals to every enemy it runs over, before its bond and food " +
                "bonuses, with vanilla's knockback; 0 leaves its run damage as vanilla has it. Only " +
                "creatures that already charge through things (Moose, Lox) can trample.");
            s.EyeBone = Admin(section, "EyeBone", d.EyeBone ?? "",
                "Bone the eyes ride on, by name. Empty: the model's own eye bones if it has them, else " +
                "its head.");
            // Index i is written as key Eyes(i+2), so the extra pairs are Eyes2 to Eyes4; the
            // first pair is the unnumbered eye entries.
            string[] eyes = { d.Eyes2 ?? "", d.Eyes3 ?? "", d.Eyes4 ?? "" };
            s.ExtraEyes = new ConfigEntry<string>[ExtraEyePairs];
            for (int i = 0; i < ExtraEyePairs; i++)
            {
                int number = i + 2;
                s.ExtraEyes[i] = Admin(section, "Eyes" + number, eyes[i],
                    "An extra pair of glowing eyes, as \"forward | up | spacing | size | bone\" - measured " +
                    "like the first pair's, from the bone given or else the head; spacing 0 makes a single " +
                    "eye. Empty for none.");
            }
            // Saddle entries exist only for creatures that wear the rift saddle. Otherwise they
            // stay null, and the accessors below give scale 1, offsets 0 and no bone.
            if (usesRiftSaddle)
            {
                s.SaddleScale = Admin(section, "SaddleScale", Round(d.SaddleScale),
                    "Multiplier on the automatically fitted saddle size.");
                s.SaddleHeight = Admin(section, "SaddleHeight", Round(d.SaddleHeight),
                    "Raises (positive) or lowers the saddle and its rider, in metres at natural size.");
                s.SaddleForward = Admin(section, "SaddleForward", Round(d.SaddleForward),
                    "Moves the saddle toward the head (positive) or tail (negative), in metres at natural size.");
                s.SaddleYaw = Admin(section, "SaddleYaw", Round(d.SaddleYaw), "Turns the saddle model, in degrees, if it sits sideways. The rider always faces forward.");
                s.SaddleBone = Admin(section, "SaddleBone", d.SaddleBone ?? "",
                    "Bone the saddle rides on, so it moves with the back as the creature walks, " +
                    "runs and breathes. Empty: the spine bone nearest the saddle.");
                s.SaddleScale.SettingChanged += (o, e) => s.FitVersion++;
                s.SaddleBone.SettingChanged += (o, e) => s.FitVersion++;
                s.SaddleHeight.SettingChanged += (o, e) => s.FitVersion++;
                s.SaddleForward.SettingChanged += (o, e) => s.FitVersion++;
                s.SaddleYaw.SettingChanged += (o, e) => s.FitVersion++;
            }
            ResetGuessedNames(prefab, s.Title, s.Flavor);
            // A creature's look moves when one of these numbers does: from older
            // saved settings, all of them go back to the shipped defaults
            ResetLooks(prefab, s.EyeForward, s.EyeUp, s.EyeSpacing, s.EyeSize, s.EyeYaw, s.EyeRotate,
                s.EyeBone, s.ExtraEyes[0], s.ExtraEyes[1], s.ExtraEyes[2], s.SaddleScale,
                s.SaddleHeight, s.SaddleForward, s.SaddleYaw, s.SaddleBone);
            // A shipped number is used as given, even 0. With none, rift-saddle creatures get 4.2
            // and 7.2, and creatures with their own saddle get 0, which keeps their own speed.
            float runSpeed = d.RideRunSpeed ?? (usesRiftSaddle ? 4.2f : 0f);
            float sprintSpeed = d.RideSprintSpeed ?? (usesRiftSaddle ? 7.2f : 0f);
            s.RideRunSpeed = Admin(section, "RideRunSpeed", Round(runSpeed),
                "Speed ridden at a run (forward), in metres per second; 0 keeps its own. A player jogs at 4.");
            s.RideSprintSpeed = Admin(section, "RideSprintSpeed", Round(sprintSpeed),
                "Speed ridden at a sprint (run key, spends riding stamina), in metres per second; 0 keeps " +
                "its own. A player sprints at 7.");
            s.RideJumpHeight = Admin(section, "RideJumpHeight", Round(d.RideJumpHeight),
                "How high it jumps with a rider, relative to the rider's own jump: 1 is as high as you " +
                "jump, 0 cannot jump.");
            s.RideJumpStamina = Admin(section, "RideJumpStamina", Round(d.RideJumpStamina),
                "Riding stamina spent by a jump from the ground. Sprinting spends about 1 per second.");
            s.RideAirJumps = Admin(section, "RideAirJumps", d.RideAirJumps,
                "Extra jumps it can make in mid-air before touching down again.");
            s.RideAirJumpStamina = Admin(section, "RideAirJumpStamina", Round(d.RideAirJumpStamina),
                "Riding stamina spent by each mid-air jump.");
            s.RideFeatherFall = Admin(section, "RideFeatherFall", d.RideFeatherFall,
                "Falls as gently as a Feather Cape while ridden, and so does its rider.");
            s.RideHeadLift = Admin(section, "RideHeadLift", Round(d.RideHeadLift),
                "Metres its head - and the saddle, if it rides there - is raised while ridden, the neck " +
                "curving up to it; the body keeps its height. Lifts a swimming mount's rider out of the " +
                "water.");
            return s;
        }

        /// <summary>
        /// Three decimal places are as much precision as these bodies live at,
        /// and keep the files free of noise like 0.62999994.
        /// </summary>
        private static float Round(float value)
        {
            // 0.62999994 times 1000 rounds to 630, which gives 0.63.
            return Mathf.Round(value * 1000f) / 1000f;
        }

        /// <summary>
        /// An entry only an admin may change.
        /// </summary>
        private static ConfigEntry<T> Admin<T>(string section, string key, T value, string description)
        {
            return _config.Bind(section, key, value, new ConfigDescription(description,
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>How big a bound creature is, with this many bond stars: its own looks bigger with
        /// each star if it has them, else 10% each, and every creature is multiplied by the chosen
        /// general SizeMultiplier (MountSizeMultiplier finer for mounts). Its own Size, when set, is
        /// its whole size with no stars and multiplied as well.</summary>
        internal float RootScale(int level, float vanillaStarScale, bool ownSaddle)
        {
            // A Size of 0 or less, or no config at all, falls back to the general multipliers:
            // PetMountSize for a creature with its own saddle, PetSize otherwise.
            float baseSize = Size != null && Size.Value > 0f
                ? Size.Value
                : ownSaddle ? RiftConfig.PetMountSize.Value : RiftConfig.PetSize.Value;
            float perStar = SizePerStar != null ? SizePerStar.Value : 0f;
            if (perStar <= 0f)
            {
                // With no per-star growth, nothing is divided out, so vanilla's own star growth
                // stays on top of baseSize.
                return Mathf.Max(0.1f, baseSize);
            }
            // Level 1 is a creature with no stars, so it gets baseSize alone; level 0 or below is
            // clamped to no stars rather than shrinking it.
            int stars = Mathf.Max(0, level - 1);
            // The sum is divided by vanillaStarScale, so that once the vanilla star scale is
            // multiplied back in, the result is the per-star size. Size 3, SizePerStar 2 and level
            // 3 give stars 2 and a size of 7; with a vanillaStarScale of 1.2 this returns 5.833,
            // and 5.833 times 1.2 is 7 again. The 0.01 floor keeps a zero scale from dividing by
            // zero, and 0.1 is the smallest size ever returned.
            return Mathf.Max(0.1f, (baseSize + perStar * stars) / Mathf.Max(0.01f, vanillaStarScale));
        }
        /// <summary>
        /// The 0.05 floor keeps a zero or negative scale from collapsing the saddle.
        /// </summary>
        internal float SaddleScaleValue { get { return SaddleScale == null ? 1f : Mathf.Max(0.05f, SaddleScale.Value); } }
        internal float SaddleHeightValue { get { return SaddleHeight == null ? 0f : SaddleHeight.Value; } }
        internal float SaddleForwardValue { get { return SaddleForward == null ? 0f : SaddleForward.Value; } }
        internal float SaddleYawValue { get { return SaddleYaw == null ? 0f : SaddleYaw.Value; } }
        /// <summary>
        /// Trimmed so that stray spaces typed in the config don't break the bone name match.
        /// </summary>
        internal string SaddleBoneName { get { return SaddleBone == null ? "" : (SaddleBone.Value ?? "").Trim(); } }
        internal string EyeBoneName { get { return EyeBone == null ? "" : (EyeBone.Value ?? "").Trim(); } }

        /// <summary>
        /// Bumped whenever a look-shaping config value changes, so a creature
        /// whose geometry is already built knows to rebuild it now rather than
        /// at its next load.
        /// </summary>
        internal int FitVersion { get; private set; }
        /// <summary>
        /// A message from its shipped defaults, for when it is bound; empty for none.
        /// </summary>
        internal string BindMessage { get; private set; } = "";
        /// <summary>
        /// Flavour from its shipped defaults for a creature with no bond stars yet.
        /// </summary>
        internal string FlavorNoStars { get; private set; } = "";
    }
}
