/*
 * Console commands for fitting rift companions, all added to Jotunn by Register. Each tuning
 * command resolves a species or creature from its first word, the hovered companion or the nearest
 * one. It then parses the remaining words through TryParseBone, TryParseSetting or TryParseValue,
 * writes the result to a BepInEx config entry and echoes what the entry holds. rift_bones keeps
 * the marked creature and bone index in static fields between calls and shows the bone with
 * BoneMarker.Show, while "bone this" reads it back from BoneMarker.Current. All output goes
 * through Print, to both the console and the log.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Companion;
using RiftMagic.Net;
using RiftMagic.Visuals;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// The console tools for fitting rift companions, all console-only:
    ///
    ///   rift_saddle [species] scale|height|forward|yaw|bone <value | +n | -n>
    ///       Fits the Rift Saddle to a species and saves the result in the config. The species is the
    ///       one you are looking at, else the nearest rift creature. Values work like any console
    ///       setting: rift_saddle lox yaw =33 sets 33, rift_saddle lox height +1 nudges it up.
    ///       "bone this" uses the bone last marked with rift_bones.
    ///
    ///   rift_eyes [species] [2|3|4] forward|up|spacing|size|yaw|rotate <value | +n | -n> | bone <name|this> | on | off
    ///       Places the glowing eyes. A number picks one of a creature's extra pairs, and "on" / "off"
    ///       controls whether that pair exists at all.
    ///
    ///   rift_eyes chest [forward|up|spacing|size|glow] <value | +n | -n>
    ///       The Rift Sorting Chest's eyes, which have no species: forward, up and spacing place
    ///       the two eyes on its face, size sets their size, and glow the gold light under its lid.
    ///       Saved in the config like any other setting.
    ///
    ///   rift_bones [species] [next|prev|<number>|<name>|list|off]
    ///       Marks a creature's bones one at a time, so the saddle and the eyes can be seated on the
    ///       right one.
    ///
    ///   rift_summon [species]
    ///       Pulls your companion of that kind (your first if none is named) through the rift to you.
    /// </summary>
    internal static class CompanionCommands
    {
        /// <summary>
        /// Search radius, in world units, for the nearest bound companion when no species is named;
        /// a named species uses 60 instead in ResolveCreature and TryParseBone.
        /// </summary>
        private const float NearestRange = 30f;

        /// <summary>
        /// Adds the four commands declared here plus five declared in other classes to Jotunn's
        /// command manager.
        /// </summary>
        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new SaddleCommand());
            CommandManager.Instance.AddConsoleCommand(new EyesCommand());
            CommandManager.Instance.AddConsoleCommand(new BonesCommand());
            CommandManager.Instance.AddConsoleCommand(new SummonCommand());
            CommandManager.Instance.AddConsoleCommand(new ServerRestart.Command());
            CommandManager.Instance.AddConsoleCommand(new SealRave.Command());
            CommandManager.Instance.AddConsoleCommand(new Rave.RaveMob.SpeedCommand());
            CommandManager.Instance.AddConsoleCommand(new SerpentTaming.TameCommand());
            CommandManager.Instance.AddConsoleCommand(new Items.BearPieItem.PoseCommand());
        }

        /// <summary>Picks the species a command operates on: its own word first, then the
        /// companion you are looking at, then the nearest one. Strips the word from the queue.</summary>
        private static CompanionSpecies Resolve(List<string> args)
        {
            // A recognized species word wins and is removed, so the caller then finds its
            // operation word at index 0; an unrecognized first word stays and the search falls
            // through to the hovered or nearest creature.
            if (args.Count > 0 && CompanionSpecies.TryFind(args[0], out CompanionSpecies given)) { args.RemoveAt(0); return given; }
            Player player = Player.m_localPlayer;
            if (player == null) { return null; }
            Character hover = player.GetHoverCreature();
            // Any hovered RiftCompanion counts, bound or not, unlike the nearest search below.
            if (hover != null && hover.GetComponent<RiftCompanion>() != null) { return CompanionSpecies.For(hover.gameObject); }
            Character nearest = null;
            float best = NearestRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) { continue; }
                RiftCompanion rc = c.GetComponent<RiftCompanion>();
                // Only bound companions are candidates for the nearest match.
                if (rc == null || !rc.IsBound) { continue; }
                float d = Vector3.Distance(c.transform.position, player.transform.position);
                // Strict less-than: a companion exactly NearestRange away is not picked, and among
                // equal distances the first found stays.
                if (d < best) { best = d; nearest = c; }
            }
            return nearest == null ? null : CompanionSpecies.For(nearest.gameObject);
        }

        /// <summary>"this" is the bone last marked with rift_bones (kept only when it sits on the right
        /// creature); "auto" is the blank setting; anything else must exist on the nearest such
        /// creature, so a typo is caught before it is saved as a bone the saddle can never find.</summary>
        private static bool TryParseBone(CompanionSpecies species, string text, out object value, out string problem)
        {
            value = null;
            problem = null;
            text = text.Trim();
            // Empty text or "auto" becomes the empty string, which Format shows as auto.
            if (text.Length == 0 || text.Equals("auto", StringComparison.OrdinalIgnoreCase)) { value = ""; return true; }
            if (text.Equals("this", StringComparison.OrdinalIgnoreCase))
            {
                Transform marked = BoneMarker.Current;
                if (marked == null) { problem = "No bone is marked. Step through them with rift_bones first."; return false; }
                // The root object of the marked bone names the creature it sits on, so a bone
                // marked on another species is refused instead of being saved under this one.
                string prefab = Utils.GetPrefabName(marked.root.gameObject);
                if (prefab != species.Prefab) { problem = "The marked bone belongs to a " + prefab + ", not a " + species.Prefab + "."; return false; }
                value = marked.name;
                return true;
            }
            // The name is checked against the nearest creature of this species within 60 units,
            // bound or not; with none in range the name is accepted unchecked.
            Character creature = Nearest(species.Prefab, 60f);
            if (creature != null && CompanionRig.Find(creature.transform, text) == null)
            {
                problem = species.Prefab + " has no bone '" + text + "'. rift_bones " + species.Prefab + " list shows them all.";
                return false;
            }
            value = text;
            return true;
        }

        /// <summary>
        /// Every fitting command acts on one creature: an optional species name, then the creature
        /// you are looking at, then the nearest companion within range.
        /// </summary>
        private static Character ResolveCreature(List<string> args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return null; }
            string prefab = null;
            // Same species-word rule as Resolve: a recognized word is consumed and anything else
            // is left for the caller as its operation.
            if (args.Count > 0 && CompanionSpecies.TryFind(args[0], out CompanionSpecies given))
            {
                prefab = given.Prefab;
                args.RemoveAt(0);
            }
            Character hover = player.GetHoverCreature();
            // The hovered companion is used only if it matches the named species, when one was
            // named.
            if (hover != null && hover.GetComponent<RiftCompanion>() != null && (prefab == null || Utils.GetPrefabName(hover.gameObject) == prefab)) { return hover; }
            // Named species: nearest creature of that prefab within 60, bound or not; otherwise
            // nearest bound companion within NearestRange.
            return Nearest(prefab, prefab == null ? NearestRange : 60f);
        }

        /// <summary>
        /// Linear scan of all characters for the closest RiftCompanion. With a prefab it matches by
        /// prefab name regardless of binding, and without one it takes only bound companions.
        /// Returns null when there is no local player or nothing is strictly closer than range.
        /// </summary>
        private static Character Nearest(string prefab, float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return null; }
            Character best = null;
            float bestDist = range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) { continue; }
                RiftCompanion rc = c.GetComponent<RiftCompanion>();
                if (rc == null || (prefab == null ? !rc.IsBound : Utils.GetPrefabName(c.gameObject) != prefab)) { continue; }
                float dist = Vector3.Distance(c.transform.position, player.transform.position);
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Reads 0.2 as-is, +0.05 / -0.05 as nudges, and =-0.2 for a negative value with no sign
        /// going missing in the console dispatcher's word parsing. Integers stay whole.
        /// </summary>
        private static bool TryParseSetting(ConfigEntryBase entry, string text, out object value)
        {
            // On any failure value stays null and false is returned.
            value = null;
            // Booleans take words instead of numbers; "toggle" flips whatever the entry currently
            // holds.
            if (entry.SettingType == typeof(bool))
            {
                switch (text.Trim().ToLowerInvariant())
                {
                    case "on": case "true": case "yes": case "1": value = true; return true;
                    case "off": case "false": case "no": case "0": value = false; return true;
                    case "toggle": value = !(bool)entry.BoxedValue; return true;
                    default: return false;
                }
            }
            // Every numeric entry is read as a float first, so an int entry can be nudged too:
            // current 2 with "+1.4" gives 3.4.
            if (!TryParseValue(Convert.ToSingle(entry.BoxedValue, CultureInfo.InvariantCulture), text, out float parsed)) { return false; }
            // Integer entries are rounded and floored at zero: current 2 with "-3" gives -1,
            // stored as 0. Float entries keep the parsed value.
            value = entry.SettingType == typeof(int)
                ? (object)Mathf.Max(0, Mathf.RoundToInt(parsed))
                : parsed;
            return true;
        }

        /// <summary>
        /// Renders a config value for the console: an empty string as auto, a float with at most
        /// three decimals (0.25000 shows 0.25), a bool as on or off.
        /// </summary>
        private static string Format(object value)
        {
            if (value is string s) { return s.Length == 0 ? "auto" : s; }
            if (value is float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
            if (value is bool b) { return b ? "on" : "off"; }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Applies a value or a nudge to one of a species' config settings.</summary>
        private abstract class TuneCommand : ConsoleCommand
        {
            /// <summary>
            /// Word placed in the confirmation line, such as saddle or eyes.
            /// </summary>
            protected abstract string Part { get; }
            /// <summary>
            /// Maps each operation word to the config entry it edits for a species; a null result
            /// means that species has no such entry.
            /// </summary>
            protected abstract Dictionary<string, Func<CompanionSpecies, ConfigEntryBase>> Settings { get; }
            /// <summary>What the command says when a species has no setting of this kind.</summary>
            private static string OwnSaddleMessage(CompanionSpecies s) { return s.Prefab + " wears a saddle of its own; there is no Rift Saddle to fit."; }

            /// <summary>
            /// Flags the command as a cheat to Jotunn.
            /// </summary>
            public override bool IsCheat => true;

            /// <summary>
            /// Shared flow: resolve the species, pick the entry by operation word, parse according
            /// to the entry's type, then store and echo.
            /// </summary>
            public override void Run(string[] args)
            {
                // Works on a copy so Resolve can strip the species word without touching args.
                List<string> queue = args.ToList();
                CompanionSpecies species = CompanionCommands.Resolve(queue);
                if (species == null) { CompanionCommands.Print("No species given and no companion in sight. Known: " + string.Join(", ", CompanionSpecies.Names.ToArray())); return; }
                // A species with no further words prints all its current values.
                if (queue.Count == 0) { CompanionCommands.Show(species); return; }
                // An operation word with no value after it.
                if (queue.Count < 2) { CompanionCommands.Print("Usage: " + Name + " " + Help); return; }
                string op = queue[0].ToLowerInvariant();
                if (!Settings.TryGetValue(op, out var pick)) { CompanionCommands.Print("'" + queue[0] + "' is not one of: " + string.Join(", ", Settings.Keys.ToArray()) + "."); return; }
                ConfigEntryBase entry = pick(species);
                if (entry == null) { CompanionCommands.Print(OwnSaddleMessage(species)); return; }
                // String entries (bone names) take all remaining words so names with spaces
                // survive; numeric and boolean entries read only the next word and ignore the
                // rest.
                string word = entry.SettingType == typeof(string) ? string.Join(" ", queue.Skip(1).ToArray()) : queue[1];
                object value;
                if (entry.SettingType == typeof(string))
                {
                    if (!CompanionCommands.TryParseBone(species, word, out value, out var problem)) { CompanionCommands.Print(problem); return; }
                }
                else if (!CompanionCommands.TryParseSetting(entry, word, out value))
                {
                    CompanionCommands.Print(entry.SettingType == typeof(bool)
                        ? "'" + word + "' is not on or off."
                        : "'" + word + "' is not a number. Use 0.2 to set, +0.05 / -0.05 to nudge, =-0.1 for a negative value.");
                    return;
                }
                // Assigning BoxedValue writes through the BepInEx entry, and the echo reads the
                // entry back rather than printing the parsed value.
                entry.BoxedValue = value;
                CompanionCommands.Print(species.Prefab + " " + Part + " " + op + " = " + CompanionCommands.Format(entry.BoxedValue));
            }

            /// <summary>
            /// Completion candidates: species names followed by this command's operation words.
            /// </summary>
            public override List<string> CommandOptionList() => CompanionSpecies.Names.Concat(Settings.Keys).ToList();
        }

        /// <summary>
        /// rift_saddle: the five saddle entries of a species, edited through the shared TuneCommand
        /// flow.
        /// </summary>
        private class SaddleCommand : TuneCommand
        {
            protected override string Part => "saddle";
            public override string Name => "rift_saddle";
            public override string Help => "[species] scale|height|forward|yaw <value | +n | -n>, or bone <name|this|auto> - fit the Rift Saddle, saved to the config";
            protected override Dictionary<string, Func<CompanionSpecies, ConfigEntryBase>> Settings { get; } = new Dictionary<string, Func<CompanionSpecies, ConfigEntryBase>>
            {
                ["scale"] = s => s.SaddleScale,
                ["height"] = s => s.SaddleHeight,
                ["forward"] = s => s.SaddleForward,
                ["yaw"] = s => s.SaddleYaw,
                ["bone"] = s => s.SaddleBone,
            };
        }

        /// <summary>
        /// rift_eyes: edits the first eye pair through TuneCommand, and intercepts extra pairs 2 to
        /// 4 and the sorting chest before that flow.
        /// </summary>
        private class EyesCommand : TuneCommand
        {
            protected override string Part => "eyes";
            public override string Name => "rift_eyes";
            public override string Help => "[species] [2|3|4] forward|up|spacing|size|yaw|rotate <value | +n | -n>, or bone <name|this|auto> - place the glowing eyes, saved to the config. A number picks an extra pair (on / off to add or remove it). 'chest' instead of a species tunes the Rift Sorting Chest's eyes, and 'chest glow <value>' the gold light under its lid";
            protected override Dictionary<string, Func<CompanionSpecies, ConfigEntryBase>> Settings { get; } = new Dictionary<string, Func<CompanionSpecies, ConfigEntryBase>>
            {
                ["forward"] = s => s.EyeForward,
                ["up"] = s => s.EyeUp,
                ["spacing"] = s => s.EyeSpacing,
                ["size"] = s => s.EyeSize,
                ["yaw"] = s => s.EyeYaw,
                ["rotate"] = s => s.EyeRotate,
                ["bone"] = s => s.EyeBone,
            };

            /// <summary>
            /// "chest" is not a species, so it tunes the Rift Sorting Chest's own eyes, settings
            /// with no species behind them. A number after the species picks one of an extra pair.
            /// </summary>
            public override void Run(string[] args)
            {
                List<string> queue = args.ToList();
                if (queue.Count > 0 && queue[0].Equals("chest", StringComparison.OrdinalIgnoreCase))
                {
                    // The chest has no species, so the word is dropped and the rest goes to
                    // RunChest.
                    RunChest(queue.Skip(1).ToList());
                    return;
                }
                // Position of a possible pair number: 1 when a species word leads, else 0.
                // Example: "lox 3 up 0.2" gives first 1 and pair 3.
                int first = queue.Count > 0 && CompanionSpecies.TryFind(queue[0], out _) ? 1 : 0;
                // Only 2, 3 or 4 count as a pair; any other number stays in the queue and reaches
                // base.Run as an unknown operation.
                if (queue.Count > first && int.TryParse(queue[first], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pair) && pair >= 2 && pair <= 4)
                {
                    // Drops the number but keeps the species word, which Resolve in RunPair
                    // consumes.
                    queue.RemoveAt(first);
                    RunPair(queue, pair);
                    return;
                }
                // Neither chest nor pair: the untouched args go through the shared flow for the
                // first pair.
                base.Run(args);
            }

            /// <summary>
            /// Edits one extra eye pair, held as a single string entry: the whole pair is parsed by
            /// EyePair, changed in one field and written back.
            /// </summary>
            private void RunPair(List<string> queue, int pair)
            {
                CompanionSpecies species = CompanionCommands.Resolve(queue);
                if (species == null || species.ExtraEyes == null) { CompanionCommands.Print("No species given and no companion in sight. Known: " + string.Join(", ", CompanionSpecies.Names.ToArray())); return; }
                // Pair 2 maps to index 0, pair 4 to index 2.
                ConfigEntry<string> entry = species.ExtraEyes[pair - 2];
                EyePair pairNow = EyePair.Parse(entry.Value);
                string title = species.Prefab + " eyes " + pair;
                // No operation word: shows the stored string, or how to switch the pair on.
                if (queue.Count == 0) { CompanionCommands.Print(pairNow.On ? title + ": " + entry.Value : title + ": off. rift_eyes " + species.Prefab + " " + pair + " on adds it."); return; }
                string op = queue[0].ToLowerInvariant();
                // All words after the operation are joined, so bone names with spaces pass
                // through.
                string word = string.Join(" ", queue.Skip(1).ToArray());
                // Any operation but off on a pair that is off switches it on first, replacing its
                // stored fields. Example: pair 3 off and "up +0.1" with the first pair's up at 0.5
                // seeds 0.5 and stores 0.6.
                if (!pairNow.On && op != "off")
                {
                    // Turning a pair on starts from the creature's first pair of eyes, with no bone of its own.
                    pairNow = new EyePair { On = true, Forward = species.EyeForward.Value, Up = species.EyeUp.Value,
                        Spacing = species.EyeSpacing.Value, Size = species.EyeSize.Value, Bone = "",
                        Yaw = species.EyeYaw.Value, Rotate = species.EyeRotate.Value };
                }
                switch (op)
                {
                    // on changes nothing further; the seeded or existing pair is simply saved.
                    case "on": break;
                    // off keeps the other fields in the stored string, but they are replaced by a
                    // fresh seed the next time the pair is switched on.
                    case "off": pairNow.On = false; break;
                    case "forward": case "up": case "spacing": case "size": case "yaw": case "rotate":
                        // Nudges are relative to this pair's own field; size is the last fallback
                        // of the chain.
                        if (!TryParseValue(op == "forward" ? pairNow.Forward : op == "up" ? pairNow.Up : op == "spacing" ? pairNow.Spacing : op == "yaw" ? pairNow.Yaw : op == "rotate" ? pairNow.Rotate : pairNow.Size, word, out float value))
                        { CompanionCommands.Print("'" + word + "' is not a number. Use 0.2 to set, +0.05 / -0.05 to nudge, =-0.1 for a negative value."); return; }
                        if (op == "forward") { pairNow.Forward = value; }
                        else if (op == "up") { pairNow.Up = value; }
                        else if (op == "spacing") { pairNow.Spacing = value; }
                        else if (op == "yaw") { pairNow.Yaw = value; }
                        else if (op == "rotate") { pairNow.Rotate = value; }
                        else { pairNow.Size = value; }
                        break;
                    case "bone":
                        if (!CompanionCommands.TryParseBone(species, word, out object bone, out var problem)) { CompanionCommands.Print(problem); return; }
                        pairNow.Bone = (string)bone;
                        break;
                    // An unknown word returns before saving, so a pair seeded above is not
                    // switched on.
                    default: CompanionCommands.Print("'" + queue[0] + "' is not one of: on, off, forward, up, spacing, size, yaw, rotate, bone."); return;
                }
                // Written back in full whether the pair ends up on or off.
                entry.Value = pairNow.ToString();
                CompanionCommands.Print(title + " = " + (pairNow.On ? entry.Value : "off"));
            }

            /// <summary>
            /// The sorting chest's two glowing eyes and its lid glow.
            /// </summary>
            private static void RunChest(List<string> queue)
            {
                // Rebuilt on every call from the RiftConfig entries; the keys are the operation
                // words.
                Dictionary<string, ConfigEntry<float>> settings = new Dictionary<string, ConfigEntry<float>>
                {
                    ["forward"] = RiftConfig.SorterEyeForward, ["up"] = RiftConfig.SorterEyeUp, ["spacing"] = RiftConfig.SorterEyeSpacing,
                    ["size"] = RiftConfig.SorterEyeSize, ["glow"] = RiftConfig.SorterSeamGlow,
                };
                string F(ConfigEntry<float> e) => e.Value.ToString("0.###", CultureInfo.InvariantCulture);
                // No word, or an unknown one, prints all five current values, after an error line
                // for the unknown word.
                if (queue.Count == 0 || !settings.TryGetValue(queue[0].ToLowerInvariant(), out ConfigEntry<float> entry))
                {
                    if (queue.Count > 0) { CompanionCommands.Print("'" + queue[0] + "' is not one of: forward, up, spacing, size, glow."); }
                    CompanionCommands.Print("chest eyes: forward " + F(settings["forward"]) + ", up " + F(settings["up"]) + ", spacing " + F(settings["spacing"]) + ", size " + F(settings["size"]) + ", lid glow " + F(settings["glow"]));
                    return;
                }
                // Words after the operation are joined, so a missing value becomes an empty string
                // and fails as not a number.
                string word = string.Join(" ", queue.Skip(1).ToArray());
                if (!TryParseValue(entry.Value, word, out float value))
                { CompanionCommands.Print("'" + word + "' is not a number. Use 0.2 to set, +0.05 / -0.05 to nudge, =-0.1 for a negative value."); return; }
                entry.Value = value;
                CompanionCommands.Print("chest eyes " + queue[0].ToLowerInvariant() + " = " + F(entry));
            }

            /// <summary>
            /// Adds the pair numbers, on, off and chest to the base completion list.
            /// </summary>
            public override List<string> CommandOptionList()
            {
                return base.CommandOptionList().Concat(new[] { "2", "3", "4", "on", "off", "chest" }).ToList();
            }
        }

        /// <summary>
        /// Marks bones on a companion one at a time, so the saddle's perch and the eyes can be aimed
        /// at the right one.
        /// </summary>
        private class BonesCommand : ConsoleCommand
        {
            /// <summary>
            /// Position in the bone list, shared across calls; -1 means none is marked yet, so the
            /// first next lands on index 0.
            /// </summary>
            private static int _index = -1;
            /// <summary>
            /// Creature the index belongs to; a different creature resets the index to -1.
            /// </summary>
            private static Character _creature;

            public override string Name => "rift_bones";
            public override string Help => "[species] [next|prev|<number>|<name>|list|off] - mark a companion's bones one by one; then rift_saddle bone this / rift_eyes bone this";
            public override bool IsCheat => true;

            /// <summary>
            /// Marks one bone per call; ResolveCreature consumes a leading species word, and the
            /// remaining words form the operation.
            /// </summary>
            public override void Run(string[] args)
            {
                List<string> queue = args.ToList();
                // off is read from the last word, so both "rift_bones off" and "rift_bones lox
                // off" hide the marker without resolving a creature.
                if (queue.Count > 0 && queue[queue.Count - 1].Equals("off", StringComparison.OrdinalIgnoreCase))
                {
                    BoneMarker.Hide();
                    CompanionCommands.Print("Bone marker off.");
                    return;
                }
                Character creature = CompanionCommands.ResolveCreature(queue);
                if (creature == null) { CompanionCommands.Print("No companion in sight. Look at one, or name a species that is nearby."); return; }
                // The order of this list is what numbers, next and prev walk through.
                List<Transform> bones = CompanionRig.Bones(creature.transform);
                if (bones.Count == 0) { CompanionCommands.Print(Utils.GetPrefabName(creature.gameObject) + " has no skinned bones."); return; }
                if (creature != _creature) { _creature = creature; _index = -1; }
                // With no words left the operation defaults to next.
                string op = queue.Count > 0 ? string.Join(" ", queue.ToArray()).Trim() : "next";
                if (op.Equals("list", StringComparison.OrdinalIgnoreCase))
                {
                    // One-based numbers, matching what a numeric operation selects, with each
                    // bone's parent name or "-".
                    for (int i = 0; i < bones.Count; i++)
                    {
                        CompanionCommands.Print($"  {i + 1,3}  {bones[i].name}  <- {(bones[i].parent != null ? bones[i].parent.name : "-")}");
                    }
                    return;
                }
                // next wraps from the last bone to the first. prev from none or the first goes to
                // the last: with 10 bones, index 0 gives (0-1+10)%10 = 9. A number is one-based
                // and clamped, so 0 selects the first bone and 99 with 40 bones the fortieth.
                if (op.Equals("next", StringComparison.OrdinalIgnoreCase)) { _index = (_index + 1) % bones.Count; }
                else if (op.Equals("prev", StringComparison.OrdinalIgnoreCase)) { _index = (Math.Max(_index, 0) - 1 + bones.Count) % bones.Count; }
                else if (int.TryParse(op, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) { _index = Mathf.Clamp(number - 1, 0, bones.Count - 1); }
                else
                {
                    // An exact name match, ignoring case, beats the first substring match, so an
                    // exact Spine wins over an earlier Spine1. The words next, prev, list and
                    // plain integers are tested first and never reach name matching.
                    int hit = bones.FindIndex(b => b.name.Equals(op, StringComparison.OrdinalIgnoreCase));
                    if (hit < 0) { hit = bones.FindIndex(b => b.name.IndexOf(op, StringComparison.OrdinalIgnoreCase) >= 0); }
                    if (hit < 0) { CompanionCommands.Print("No bone matching '" + op + "'. rift_bones list shows them all."); return; }
                    _index = hit;
                }
                Transform bone = bones[_index];
                // Marks the bone so "bone this" in the saddle and eye commands can read it from
                // BoneMarker.Current.
                BoneMarker.Show(bone);
                // Position in the creature's local space, so the reported numbers do not change as
                // the creature moves or turns.
                Vector3 local = creature.transform.InverseTransformPoint(bone.position);
                CompanionCommands.Print($"{Utils.GetPrefabName(creature.gameObject)} bone {_index + 1}/{bones.Count}: '{bone.name}' " +
                    $"at ({local.x:0.00}, {local.y:0.00}, {local.z:0.00}), parent '{(bone.parent != null ? bone.parent.name : "-")}'. " +
                    "Use it with: rift_saddle bone this / rift_eyes bone this");
            }

            public override List<string> CommandOptionList() => CompanionSpecies.Names.Concat(new[] { "next", "prev", "list", "off" }).ToList();
        }

        /// <summary>
        /// Pulls your rift companion of a kind through the rift to you.
        /// </summary>
        private class SummonCommand : ConsoleCommand
        {
            public override string Name => "rift_summon";
            public override string Help => "[species] - pull your rift companion of that kind (or your first) through the rift to you, and make it your follower";
            public override bool IsCheat => true;

            /// <summary>
            /// Only the first argument is read; any further words are ignored.
            /// </summary>
            public override void Run(string[] args)
            {
                Player player = Player.m_localPlayer;
                if (player == null) { return; }
                // An empty prefab is passed when no species is named; the message below calls that
                // your first companion.
                string prefab = "";
                if (args.Length > 0)
                {
                    // An unknown word aborts here, unlike the tuning commands, which fall back to
                    // the creature in sight.
                    if (!CompanionSpecies.TryFind(args[0], out CompanionSpecies species))
                    {
                        CompanionCommands.Print("'" + args[0] + "' is not a known species. Known: " + string.Join(", ", CompanionSpecies.Names.ToArray()));
                        return;
                    }
                    prefab = species.Prefab;
                }
                RiftTether.Summon(player, prefab, false);
                // Printed without checking any result from Summon.
                CompanionCommands.Print(prefab.Length > 0 ? "Calling your " + prefab + " through the rift..." : "Calling your first rift companion through the rift...");
            }

            /// <summary>
            /// Aliases are offered alongside the species names.
            /// </summary>
            public override List<string> CommandOptionList() => CompanionSpecies.Names.Concat(CompanionSpecies.Aliases.Keys).ToList();
        }

        /// <summary>
        /// Reads one number, absolute or relative to current. "0.2" sets 0.2, "+0.05" or "-0.05"
        /// adds to current (0.3 becomes 0.35 or 0.25), and "=-0.1" sets -0.1. On failure value
        /// stays at current and false is returned.
        /// </summary>
        private static bool TryParseValue(float current, string text, out float value)
        {
            value = current;
            text = text.Trim();
            // A bare leading minus always means a nudge, which is why a negative value needs the
            // equals form.
            bool relative = text.StartsWith("+") || text.StartsWith("-");
            // A leading equals sign clears the relative flag even when a sign follows it.
            if (text.StartsWith("=")) { text = text.Substring(1); relative = false; }
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) { return false; }
            value = relative ? current + number : number;
            return true;
        }

        /// <summary>
        /// Prints every fitting value of a species: F shows "-" for a missing entry, and Format
        /// shows an empty bone as auto.
        /// </summary>
        private static void Show(CompanionSpecies s)
        {
            string F(ConfigEntry<float> e) => e == null ? "-" : e.Value.ToString("0.###", CultureInfo.InvariantCulture);
            Print(s.Prefab + " (" + s.TitleText + ")");
            // Species that wear their own saddle get no saddle numbers.
            Print(s.UsesRiftSaddle
                ? "  saddle: scale " + F(s.SaddleScale) + ", height " + F(s.SaddleHeight) + ", forward " + F(s.SaddleForward) + ", yaw " + F(s.SaddleYaw) + ", bone " + Format(s.SaddleBoneName)
                : "  saddle: wears its own");
            Print("  eyes:   forward " + F(s.EyeForward) + ", up " + F(s.EyeUp) + ", spacing " + F(s.EyeSpacing) + ", size " + F(s.EyeSize) + ", yaw " + F(s.EyeYaw) + ", rotate " + F(s.EyeRotate) + ", bone " + Format(s.EyeBoneName));
            if (s.ExtraEyes != null)
            {
                for (int i = 0; i < s.ExtraEyes.Length; i++)
                {
                    // Only extra pairs that are switched on are listed, numbered from 2.
                    if (!EyePair.Parse(s.ExtraEyes[i].Value).On) { continue; }
                    Print($"  eyes {i + 2}: {s.ExtraEyes[i].Value}");
                }
            }
        }

        /// <summary>
        /// Writes to the console only when one exists, but always adds a log line prefixed
        /// "[command]".
        /// </summary>
        private static void Print(string text) { if (Console.instance != null) { Console.instance.Print(text); } Jotunn.Logger.LogInfo("[command] " + text); }
    }
}
