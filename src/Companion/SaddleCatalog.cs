/*
 * Holds a fixed table of companion saddles and looks them up. Each entry carries a prefab name, a
 * target species, a localization token, the crafting station and level, an accent colour and its
 * crafting costs. At type initialization the table is indexed twice, by token and by prefab name.
 * Of resolves an item through its shared name, ByName resolves a prefab name and ForSpecies scans
 * for a species. Fits then decides whether a resolved entry may be used on a given species.
 */
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace RiftMagic.Companion
{
    // One saddle per species, plus the Universal Rift Saddle which fits anything.
    internal static class SaddleCatalog
    {
        internal const string UniversalPrefab = "RM_RiftSaddle";
        internal const int MaxQuality = 4;

        /// <summary>
        /// Mutable record for one saddle; every instance is created inside the All initializer
        /// below.
        /// </summary>
        internal sealed class Entry
        {
            internal string Prefab;
            /// <summary>
            /// Compared with plain string equality in ForSpecies and Fits, so matching is
            /// case-sensitive: "boar" does not match "Boar".
            /// </summary>
            internal string Species = "";   // empty: fits any companion
            /// <summary>
            /// Of matches items against this value, so it must equal the item's shared m_name
            /// exactly, and it must be unique across All.
            /// </summary>
            internal string Token;          // localization token; Token + "_desc" holds the description
            internal string Station;
            internal int StationLevel = 1;
            internal Color Accent;
            /// <summary>
            /// Each RequirementConfig gives a base Amount plus an AmountPerLevel, which Jotunn
            /// applies per quality level.
            /// </summary>
            internal RequirementConfig[] Requirements;

            internal string DescToken => Token + "_desc";
            /// <summary>
            /// True for both null and empty Species, so an entry with no species set counts as
            /// universal.
            /// </summary>
            internal bool Universal => string.IsNullOrEmpty(Species);
        }

        /// <summary>
        /// Declared above All on purpose: static field initializers run in textual order, and if
        /// this came later the universal entry's Accent would read the default all-zero colour.
        /// </summary>
        private static readonly Color Purple = new Color(0.25f, 0.02f, 0.42f);

        /// <summary>
        /// Order matters only to ForSpecies, which returns the first match. ForSpecies("") finds
        /// the universal entry because it is the only one with an empty species, while
        /// ForSpecies(null) finds nothing because "" is not equal to null.
        /// </summary>
        internal static readonly Entry[] All =
        {
            new Entry
            {
                // Prefab names must be unique across All, or building ByPrefab fails.
                Prefab = "RM_RiftSaddle_Boar", Species = "Boar", Token = "$riftmagic_item_saddle_boar",
                Station = "piece_workbench", StationLevel = 2, Accent = new Color(0.45f, 0.28f, 0.12f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "LeatherScraps", Amount = 25, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "DeerHide", Amount = 12, AmountPerLevel = 6 },
                    new RequirementConfig { Item = "Bronze", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 8, AmountPerLevel = 4 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Bjorn", Species = "Bjorn", Token = "$riftmagic_item_saddle_bjorn",
                Station = "forge", StationLevel = 1, Accent = new Color(0.2f, 0.22f, 0.52f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Blueberries", Amount = 30, AmountPerLevel = 15 },
                    new RequirementConfig { Item = "AncientSeed", Amount = 6, AmountPerLevel = 3 },
                    new RequirementConfig { Item = "TrophyGreydwarfBrute", Amount = 1, AmountPerLevel = 1 },
                    new RequirementConfig { Item = "Bronze", Amount = 12, AmountPerLevel = 6 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Wolf", Species = "Wolf", Token = "$riftmagic_item_saddle_wolf",
                Station = "forge", StationLevel = 2, Accent = new Color(0.55f, 0.62f, 0.78f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "WolfPelt", Amount = 12, AmountPerLevel = 6 },
                    new RequirementConfig { Item = "Silver", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "Iron", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 12, AmountPerLevel = 6 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Serpent", Species = "Serpent", Token = "$riftmagic_item_saddle_serpent",
                Station = "forge", StationLevel = 2, Accent = new Color(0.2f, 0.55f, 0.6f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "SerpentScale", Amount = 12, AmountPerLevel = 6 },
                    new RequirementConfig { Item = "Chitin", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "Iron", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 12, AmountPerLevel = 6 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Lox", Species = "Lox", Token = "$riftmagic_item_saddle_lox",
                Station = "forge", StationLevel = 3, Accent = new Color(0.18f, 0.18f, 0.2f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "LoxPelt", Amount = 12, AmountPerLevel = 6 },
                    new RequirementConfig { Item = "BlackMetal", Amount = 25, AmountPerLevel = 12 },
                    new RequirementConfig { Item = "JuteRed", Amount = 8, AmountPerLevel = 4 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 16, AmountPerLevel = 8 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Asksvin", Species = "Asksvin", Token = "$riftmagic_item_saddle_asksvin",
                Station = "blackforge", StationLevel = 2, Accent = new Color(0.62f, 0.2f, 0.1f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "AskHide", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "FlametalNew", Amount = 15, AmountPerLevel = 8 },
                    new RequirementConfig { Item = "CharredBone", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "RM_RiftCore", Amount = 2, AmountPerLevel = 1 },
                }
            },
            new Entry
            {
                Prefab = "RM_RiftSaddle_Moose", Species = "Moose", Token = "$riftmagic_item_saddle_moose",
                Station = "blackforge", StationLevel = 3, Accent = new Color(0.55f, 0.78f, 0.85f),
                Requirements = new[]
                {
                    new RequirementConfig { Item = "MooseHide", Amount = 15, AmountPerLevel = 8 },
                    new RequirementConfig { Item = "MooseSinew", Amount = 12, AmountPerLevel = 6 },
                    new RequirementConfig { Item = "CelestialFeather", Amount = 8, AmountPerLevel = 4 },
                    new RequirementConfig { Item = "RM_RiftCore", Amount = 3, AmountPerLevel = 2 },
                }
            },
            new Entry
            {
                Prefab = UniversalPrefab, Species = "", Token = "$riftmagic_item_riftsaddle",
                Station = "piece_magetable", StationLevel = 3, Accent = Purple,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "YggdrasilWood", Amount = 20, AmountPerLevel = 10 },
                    new RequirementConfig { Item = "Eitr", Amount = 30, AmountPerLevel = 15 },
                    new RequirementConfig { Item = "Iron", Amount = 10, AmountPerLevel = 5 },
                    new RequirementConfig { Item = "MoltenCore", Amount = 2, AmountPerLevel = 1 },
                }
            },
        };

        /// <summary>
        /// Both indexes depend on All already being assigned, so they must stay below it.
        /// ToDictionary throws on a duplicate key, which would make the whole class fail to
        /// initialize and leave every member of it unusable.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Entry> ByToken = All.ToDictionary(e => e.Token, e => e);
        private static readonly System.Collections.Generic.Dictionary<string, Entry> ByPrefab = All.ToDictionary(e => e.Prefab, e => e);

        /// <summary>
        /// Uses the indexer rather than TryGetValue, so removing the UniversalPrefab entry from All
        /// makes this throw KeyNotFoundException instead of returning null.
        /// </summary>
        internal static Entry Universal => ByPrefab[UniversalPrefab];

        internal static Entry Of(ItemDrop.ItemData item)
        {
            // Looks up by the item's shared name, which is the localization token, not the prefab
            // name. A null item, null shared data or an unknown name all give null.
            return item != null && item.m_shared != null && ByToken.TryGetValue(item.m_shared.m_name, out var entry)
                ? entry
                : null;
        }

        internal static Entry ByName(string prefab)
        {
            // The null check is required because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key; unknown names give null.
            return prefab != null && ByPrefab.TryGetValue(prefab, out var entry) ? entry : null;
        }

        internal static Entry ForSpecies(string species)
        {
            // Linear scan over All that returns null when no entry matches; an unknown species
            // such as "Troll" gives null.
            return All.FirstOrDefault(e => e.Species == species);
        }

        // Universal saddles fit anything; species-specific ones fit only their own species.
        internal static bool Fits(Entry entry, string species)
        {
            // A null entry never fits. A universal entry fits any species, null included, and a
            // species entry needs an exact match: the Boar saddle with "Wolf" returns false.
            return entry != null && (entry.Universal || entry.Species == species);
        }
    }
}
