/*
 * Entry point of the Rift Magic plugin. Awake binds the settings, registers networking, commands,
 * English text, skills and effects, then defers item, piece and creature registration to Jotunn's
 * vanilla-prefab and vanilla-creature events, each handled once. It also applies every Harmony
 * patch class in this assembly on its own, so one failure cannot block the rest. Every frame,
 * Update ticks the gameplay subsystems in a fixed order, and OnGUI draws the serpent-fight HUD and
 * a progress bar for an active rift channel. The bar's textures and label style are static and
 * built lazily on the first draw. OnDestroy removes this plugin's patches and resets the sigil and
 * delivery state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RiftMagic.Companion;
using RiftMagic.Config;
using RiftMagic.Creatures;
using RiftMagic.Effects;
using RiftMagic.Garden;
using RiftMagic.Items;
using RiftMagic.Net;
using RiftMagic.Spells;
using RiftMagic.Storage;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic
{
    // Rift Magic - a Jotunn mod adding rift staves, rift companions and the gear that goes with them.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class RiftMagicPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the BepInEx plugin id and the Harmony instance id, and OnDestroy
        /// passes that id to UnpatchAll, so changing it changes all three at once.
        /// </summary>
        public const string PluginGuid = "beldelin.riftmagic";
        public const string PluginName = "Rift Magic";
        /// <summary>
        /// Shown in the load log line, and checked by Jotunn's network compatibility attribute at
        /// Minor strictness, so joining peers must agree on at least the major and minor parts.
        /// </summary>
        public const string PluginVersion = "1.6.8";

        /// <summary>
        /// Stays null if Awake throws before the Harmony instance is created, which is why
        /// OnDestroy uses a null-conditional call.
        /// </summary>
        private Harmony _harmony;

        // The channeled-cast bar, drawn in the bottom-centre third, above the hotbar.
        private const float BarWidthFraction = 0.18f;
        /// <summary>
        /// A fixed height in pixels. Width and vertical position scale with the screen, so on a
        /// very small window the bar keeps its 14 px height while it shrinks sideways.
        /// </summary>
        private const float BarHeightPixels = 14f;
        /// <summary>
        /// Distance of the bar's top edge from the bottom of the screen, as a fraction of screen
        /// height. At 1080 px tall, y = 1080 * (1 - 0.26) = 799.2.
        /// </summary>
        private const float BarBottomFraction = 0.26f;

        /// <summary>
        /// These three statics are shared by every instance and created only inside OnGUI, because
        /// GUI.skin can only be read from OnGUI.
        /// </summary>
        private static GUIStyle _labelStyle;
        private static Texture2D _fillTex;
        private static Texture2D _backTex;

        /// <summary>
        /// Settings are bound first, so they already exist when the SettingChanged handler is
        /// attached and when any later registration runs.
        /// </summary>
        private void Awake()
        {
            RiftConfig.Bind(Config);
            // A changed setting is applied to the staves again.
            Config.SettingChanged += delegate
            {
                StaffFactory.ApplyConfig();
                GnarledStaffFactory.ApplyConfig();
            };
            RiftNetwork.Register();
            CompanionCommands.Register();

            // The text tokens are registered here in Awake, before the items and pieces that use
            // them are created in OnVanillaPrefabsAvailable.
            AddLocalization();

            RiftSkills.Register();
            EffectRegistry.Register();

            // Items and creatures are registered once the vanilla prefabs they build on exist.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            CreatureManager.OnVanillaCreaturesAvailable += OnVanillaCreaturesAvailable;

            // OnDestroy passes this id back to UnpatchAll, so only patches made under this id are
            // removed.
            _harmony = new Harmony(PluginGuid);

            // A patch that fails to apply on one game version should not take the rest of the mod
            // with it, so each patch class is applied on its own and each failure is logged.
            int patchFailures = 0;
            // Does by hand what PatchAll would do, one class at a time. Only types that carry
            // [HarmonyPatch] themselves are picked (inherit is false), and types without it are
            // skipped.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(RiftMagicPlugin).Assembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    // Applies every patch method declared in this one class. If it throws, the
                    // catch counts it and the loop goes on to the next type.
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    // This tally is used only to decide the wording of the summary line below.
                    patchFailures++;
                    Jotunn.Logger.LogError("Patch " + type.FullName + " failed, the rest still apply: " +
                                           e.Message);
                }
            }

            // With two failures this prints "Rift Magic 1.6.8 loaded (2 patch(es) failed, see
            // above)."; with none it ends in a plain full stop.
            Jotunn.Logger.LogInfo(PluginName + " " + PluginVersion + " loaded" +
                                  (patchFailures > 0 ? " (" + patchFailures + " patch(es) failed, see above)." : "."));
        }

        /// <summary>
        /// The handler unsubscribes first, so the Riftling is registered at most once even if
        /// Jotunn raises the event again. A registration error is logged with its full exception
        /// rather than passed on.
        /// </summary>
        private void OnVanillaCreaturesAvailable()
        {
            CreatureManager.OnVanillaCreaturesAvailable -= OnVanillaCreaturesAvailable;
            try
            {
                Riftling.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Riftling: " + e);
            }
        }

        /// <summary>
        /// Unsubscribes first so this runs at most once. Each registration then gets its own
        /// try/catch: one that throws logs its full exception, and the next still runs, in the
        /// order written here. EffectRegistry.BorrowIcon comes last and is outside any try, so an
        /// exception from it is not caught in this method.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            try
            {
                RiftAnchorMarker.RegisterPrefab();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the rift anchor marker: " + e);
            }
            try
            {
                RiftCoreItem.EnsureRegistered();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Core: " + e);
            }
            try
            {
                StaffFactory.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Riftwalker's Staff: " + e);
            }
            try
            {
                GnarledStaffFactory.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Staff of the Gnarled Root: " + e);
            }
            try
            {
                SerpentPearlItem.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Serpent's Pearl: " + e);
            }
            try
            {
                BearPieItem.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the bear pies: " + e);
            }
            try
            {
                RiftStableBeacon.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Stable Beacon: " + e);
            }
            try
            {
                SaddleFactory.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Saddle: " + e);
            }
            try
            {
                RiftTether.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Tether: " + e);
            }
            try
            {
                RiftSorterPiece.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Sorting Chest: " + e);
            }
            try
            {
                GardenBedPiece.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Garden Beds: " + e);
            }
            try
            {
                RiftAegis.Register();
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("Failed to register the Rift Aegis: " + e);
            }
            // Runs only after every registration above has been tried, and only once vanilla
            // prefabs are available. Unlike the calls above it has no guard of its own.
            EffectRegistry.BorrowIcon();
        }

        /// <summary>
        /// Unity calls this every frame, and the subsystems tick in this fixed order. Only
        /// CompanionFollow and SerpentFightHud get the frame's delta time; the others get no
        /// arguments.
        /// </summary>
        private void Update()
        {
            RiftChannel.Tick();
            RiftStableBeacon.Tick();
            SaddleUnlocks.Tick();
            RiftAnchorMarker.Tick();
            RiftCastSigil.TickRemotes();
            RiftDelivery.Tick();
            CompanionRiding.RiderTick();
            CompanionFollow.Tick(Time.deltaTime);
            MountedCombat.Tick();
            CompanionPins.Tick();
            RiftMastery.Tick();
            SerpentFightHud.Tick(Time.deltaTime);
        }

        /// <summary>
        /// Unity can call OnGUI more than once per frame, once for each GUI event, so these draws
        /// repeat for each call. The serpent HUD is drawn before both early returns, so it is drawn
        /// whether or not a channel is active and whether or not the HUD is hidden.
        /// </summary>
        private void OnGUI()
        {
            SerpentFightHud.Draw();
            if (!RiftChannel.Active)
            {
                return;
            }
            // Hidden along with the rest of the HUD.
            if (Hud.IsUserHidden())
            {
                return;
            }
            // Only does work on the first draw, or after Unity has destroyed one of the textures.
            EnsureStyles();

            // At 1920x1080: width = 345.6, x = (1920 - 345.6) / 2 = 787.2, and y = 799.2, so the
            // bar is centred horizontally.
            float width = Screen.width * BarWidthFraction;
            float x = (Screen.width - width) * 0.5f;
            float y = Screen.height * (1f - BarBottomFraction);
            // The fill width is the full width times this value. For example, a Progress of 0.5 at
            // 1920 wide fills 172.8 px of the 345.6 px background.
            float progress = RiftChannel.Progress;

            // The background is drawn first so the fill is painted over it. Both use the same
            // rectangle origin.
            GUI.DrawTexture(new Rect(x, y, width, BarHeightPixels), _backTex);
            GUI.DrawTexture(new Rect(x, y, width * progress, BarHeightPixels), _fillTex);
            // The label box sits 22 px above the bar's top edge and is 20 px tall, leaving a 2 px
            // gap. It is centred over the bar by the style's MiddleCenter alignment.
            GUI.Label(new Rect(x, y - 22f, width, 20f), RiftChannel.Label, _labelStyle);
        }

        /// <summary>
        /// Rebuilds all three whenever any one is missing. Unity's overloaded null check also
        /// treats destroyed textures as null, so a texture lost on unload gets recreated.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_fillTex != null && _backTex != null && _labelStyle != null)
            {
                return;
            }
            _fillTex = SolidTexture(new Color(0.62f, 0.35f, 0.95f, 0.95f));
            _backTex = SolidTexture(new Color(0f, 0f, 0f, 0.55f));
            // Copies the current skin's label style, so font and size follow that skin. Only
            // alignment, weight and text colour are overridden.
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };
            _labelStyle.normal.textColor = new Color(0.85f, 0.75f, 1f);
        }

        /// <summary>
        /// A 1x1 texture that DrawTexture stretches over any rectangle. Apply uploads the pixel set
        /// by SetPixel. HideAndDontSave keeps the texture out of the hierarchy and out of saved
        /// scenes, and stops it from being unloaded as unused.
        /// </summary>
        private static Texture2D SolidTexture(Color color)
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// Removes only the patches made under this plugin's Harmony id, then resets the cast-sigil
        /// and delivery state. The null-conditional call covers an Awake that never created the
        /// Harmony instance.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            RiftCastSigil.Reset();
            RiftDelivery.Reset();
        }

        /// <summary>
        /// Builds a single English table that maps tokens to text. Entries are set through the
        /// indexer, so a key set twice keeps its last value rather than throwing.
        /// </summary>
        private static void AddLocalization()
        {
            var config = new LocalizationConfig("English");

            // The skill's display name reuses the plugin name constant, so renaming the plugin
            // renames the skill too.
            config.Translations["riftmagic_skill_name"] = PluginName;
            config.Translations["riftmagic_skill_desc"] =
                "Bending distance. Raises the reach and reliability of blinks and rifts.";

            config.Translations["riftmagic_item_riftwalker"] = "Riftwalker's Staff";
            config.Translations["riftmagic_item_riftwalker_desc"] =
                "Primary folds the space ahead of you and steps through it, throwing aside anything " +
                "caught in the fold.\n" +
                "Hold secondary to plant a rift anchor, or to unmake a cube of the world and deliver " +
                "everything it was worth to the anchor you already planted. Consumes Surtling Cores.\n" +
                "Hold both to clear the anchor. Bosses are too heavy to move.";

            // Three labels for the channel bar that OnGUI draws via RiftChannel.Label, one for
            // each held-input action in the staff description above.
            config.Translations["riftmagic_hud_anchor"] = "Planting rift anchor";
            config.Translations["riftmagic_hud_rift"] = "Opening rift";
            config.Translations["riftmagic_hud_cancel"] = "Clearing rift anchor";

            config.Translations["riftmagic_msg_blinkblocked"] = "No room to step.";
            // Several entries here and below are fragments: some end in a colon, others start
            // lower-case or mid-sentence ("already wears a rift saddle."). Each reads properly
            // only when joined with other text, so rewording one can break the sentence it forms.
            config.Translations["riftmagic_msg_anchorset"] = "Rift anchor set:";
            config.Translations["riftmagic_msg_anchorcleared"] = "Rift anchor cleared.";
            config.Translations["riftmagic_msg_nocores"] = "Not enough Surtling Cores. Need:";
            config.Translations["riftmagic_msg_noeitr"] = "Not enough Eitr to open the rift.";
            config.Translations["riftmagic_msg_interrupted"] = "The rift collapsed.";
            config.Translations["riftmagic_msg_nothing"] = "Nothing in the rift worth taking.";
            config.Translations["riftmagic_msg_failed"] = "The rift tore open wrong and closed.";
            config.Translations["riftmagic_msg_sent"] = "Sent through the rift:";

            // The second staff, the Gnarled Root.
            config.Translations["riftmagic_item_gnarledroot"] = "Staff of the Gnarled Root";
            config.Translations["riftmagic_item_gnarledroot_desc"] =
                "Primary spits a bolt of rot. Where it lands, foes take root-poison and allies are " +
                "knit back together.\n" +
                "Secondary calls up a shaman's cloud that does the same, over and over, for as long as " +
                "it hangs in the air.";
            config.Translations["riftmagic_se_regrowth"] = "Regrowth";
            config.Translations["riftmagic_se_regrowth_tooltip"] =
                "Root-sap is closing your wounds. Heals over time.";

            // The Rift Saddle, and the saddles cut to particular creatures.
            config.Translations["riftmagic_item_riftsaddle"] = "Rift Saddle";
            config.Translations["riftmagic_item_riftsaddle_desc"] =
                "The rift's own saddle, and it fits anything alive that has been tamed and named - a " +
                "creature no other saddle was cut for included. It grows larger, its eyes burn with " +
                "rift-light, and it hits harder, lasts longer and shrugs off more. It can be ridden, told " +
                "to follow or stay, and fed like a person - health foods mend it, stamina foods carry you " +
                "further, eitr foods make it fiercer and tougher. Travel, fight and eat together and the " +
                "bond deepens into stars. If it falls, the rift catches it and carries it home to recover.";

            // The species saddles follow a key pattern: riftmagic_item_saddle_<animal> for the
            // name, with _desc added for the description.
            config.Translations["riftmagic_item_saddle_boar"] = "Bronzebound Rift Saddle";
            config.Translations["riftmagic_item_saddle_boar_desc"] =
                "Deer hide and bronze over rift-stained leather, cut for a boar. Binds a tamed, named " +
                "boar as a rift companion: larger, fiercer, rideable, and yours. Upgrade it and it carries " +
                "more of the rift with it.";
            config.Translations["riftmagic_item_saddle_bjorn"] = "Berrybound Rift Saddle";
            config.Translations["riftmagic_item_saddle_bjorn_desc"] =
                "Bronze, brute-bone and old seed-wood over berry-stained leather, cut for a bear. A tamed " +
                "bear does not stay tamed for long - bind a named one with this before it goes wild again, " +
                "and it is a rift companion, and yours to keep.";
            config.Translations["riftmagic_item_saddle_wolf"] = "Silverbound Rift Saddle";
            config.Translations["riftmagic_item_saddle_wolf_desc"] =
                "Wolf pelt and mountain silver over rift-stained leather, cut for a wolf. Binds a tamed, " +
                "named wolf as a rift companion.";
            config.Translations["riftmagic_item_saddle_lox"] = "Blackmetal Rift Saddle";
            config.Translations["riftmagic_item_saddle_lox_desc"] =
                "Lox pelt, black metal and plains jute, cut for a lox. Binds a tamed, named lox as a rift " +
                "companion.";
            config.Translations["riftmagic_item_saddle_asksvin"] = "Flameforged Rift Saddle";
            config.Translations["riftmagic_item_saddle_asksvin_desc"] =
                "Ash-hide, flametal and charred bone, cut for an asksvin. Binds a tamed, named asksvin as a " +
                "rift companion.";
            config.Translations["riftmagic_item_saddle_moose"] = "Auroral Rift Saddle";
            // The moose saddle's description is set further down, after the serpent entries. Order
            // here does not matter, since each key is independent.
            config.Translations["riftmagic_item_saddle_serpent"] = "Tidebound Rift Saddle";
            config.Translations["riftmagic_item_saddle_serpent_desc"] =
                "Serpent scale and chitin over rift-stained leather, cut for a serpent. Binds a tamed, named " +
                "serpent as a rift companion.";
            config.Translations["riftmagic_tether_nowater"] =
                "There is no open water here for a serpent to come through.";
            config.Translations["riftmagic_item_saddle_moose_desc"] =
                "Moose hide and sinew bound with celestial feathers, cut for a moose. Binds a tamed, named " +
                "moose as a rift companion.";
            config.Translations["riftmagic_saddle_wrongspecies"] =
                "That animal cannot wear this:";
            config.Translations["riftmagic_saddle_learned"] =
                "You could cut a saddle for this animal now:";
            // Messages and labels for binding and managing a companion. Many are sentence
            // fragments, as noted above.
            config.Translations["riftmagic_pet_needtame"] = "Tame it first.";
            config.Translations["riftmagic_pet_needname"] =
                "Give it a name before binding it with a rift saddle.";
            config.Translations["riftmagic_pet_cannot"] = "This creature cannot bear a rift saddle.";
            config.Translations["riftmagic_pet_already"] = "already wears a rift saddle.";
            config.Translations["riftmagic_pet_removesaddle"] = "Take its saddle off first.";
            config.Translations["riftmagic_pet_bound"] = "is bound to you through the rift, and becomes";
            config.Translations["riftmagic_pet_tooyoung"] = "is not ready to carry a rider yet.";
            config.Translations["riftmagic_pet_ride"] = "Ride";
            config.Translations["riftmagic_pet_ride_notyet"] = "Ride (not ready yet)";
            config.Translations["riftmagic_pet_unsaddle"] = "Remove saddle";
            config.Translations["riftmagic_pet_the"] = "the";
            config.Translations["riftmagic_pet_command"] = "Follow / Stay";
            config.Translations["riftmagic_pet_hold"] = "Hold";
            config.Translations["riftmagic_pet_stance"] = "Stance";
            config.Translations["riftmagic_pet_stance_now"] = "is now";
            config.Translations["riftmagic_pet_aggressive"] = "Aggressive";
            config.Translations["riftmagic_pet_defensive"] = "Defensive";
            config.Translations["riftmagic_pet_health"] = "Health";
            config.Translations["riftmagic_pet_resting"] = "Resting at home";
            config.Translations["riftmagic_pet_attack"] = "Attack";
            config.Translations["riftmagic_pet_riding"] = "Riding stamina";
            config.Translations["riftmagic_pet_defense"] = "Defense";
            config.Translations["riftmagic_pet_bond"] = "Bond";
            config.Translations["riftmagic_pet_stars"] = "stars";
            config.Translations["riftmagic_pet_tonext"] = "to the next";
            config.Translations["riftmagic_pet_max"] = "- as close as can be";
            config.Translations["riftmagic_pet_fed"] = "Fed";
            config.Translations["riftmagic_pet_unfed"] =
                "Hungry - feed it your own foods to grant buffs!";
            config.Translations["riftmagic_pet_ate"] = "ate";
            config.Translations["riftmagic_pet_full"] = "is too full to eat";
            config.Translations["riftmagic_pet_notyet"] = "isn't ready for more";
            config.Translations["riftmagic_pet_rescued"] = "was caught by the rift and carried home to recover.";
            config.Translations["riftmagic_pet_recalled"] = "is pulled through the rift to your side.";
            config.Translations["riftmagic_pet_notyours"] = "answers only to";
            config.Translations["riftmagic_pet_regen"] = "regen";

            // Riftling, Rift Core, pearl, pie and serpent-fight text. Most of the serpent strings
            // are short status or bar labels.
            config.Translations["riftmagic_enemy_riftling"] = "Riftling";
            config.Translations["riftmagic_item_riftcore"] = "Rift Core";
            config.Translations["riftmagic_item_riftcore_desc"] =
                "A Surtling Core the rift got into: heavier, colder, and never quite still. What the " +
                "rift's own things are made with. Taken from a Riftling, or forged from ten Surtling " +
                "Cores at the Black Forge.";
            config.Translations["riftmagic_item_serpentpearl"] = "Serpent's Pearl";
            config.Translations["riftmagic_item_blueberrypie"] = "Blueberry Pie";
            config.Translations["riftmagic_item_blueberrypie_desc"] =
                "Hot, sweet and dripping. Hold it out and every bear in the forest wants to be your " +
                "friend. Drop it, and one will be.";
            config.Translations["riftmagic_item_blueberrypie_uncooked"] = "Uncooked Blueberry Pie";
            config.Translations["riftmagic_item_blueberrypie_uncooked_desc"] = "Bake it in a stone oven.";
            config.Translations["riftmagic_item_rottenpie"] = "Rotten Meat Pie";
            config.Translations["riftmagic_item_rottenpie_desc"] =
                "It smells exactly as you would fear. A Vile Bear will eat nothing else - hold it out to " +
                "calm one, drop it to feed it.";
            config.Translations["riftmagic_item_rottenpie_uncooked"] = "Uncooked Rotten Meat Pie";
            config.Translations["riftmagic_item_rottenpie_uncooked_desc"] = "Bake it in a stone oven. Try not to breathe.";
            config.Translations["riftmagic_pie_eat"] = "Hold it out to tame bears. Secondary attack: eat it.";
            config.Translations["riftmagic_bear_calm"] = "Calm";
            config.Translations["riftmagic_bear_wildsoon"] = "Goes wild without a Rift Saddle in";
            config.Translations["riftmagic_bear_wild"] = "goes wild again!";
            config.Translations["riftmagic_item_serpentpearl_desc"] =
                "Cold as the deep, and heavier than it looks. Something vast swallowed this once. It would again.";
            config.Translations["riftmagic_serpent_hooked"] = "Something vast takes the pearl!";
            config.Translations["riftmagic_serpent_thrash"] = "It thrashes! Let it run.";
            config.Translations["riftmagic_serpent_rest"] = "It slows. Reel it in!";
            config.Translations["riftmagic_serpent_strain"] = "The line strains!";
            config.Translations["riftmagic_serpent_bar_thrash"] = "Thrashing";
            config.Translations["riftmagic_serpent_bar_rest"] = "Tiring";
            config.Translations["riftmagic_serpent_bar_harpooned"] = "harpooned";
            config.Translations["riftmagic_serpent_helm"] = "A hooked serpent has the ship - the helm will not answer!";
            config.Translations["riftmagic_serpent_offboat"] = "Without a ship beneath you, the line tears from your hands.";
            config.Translations["riftmagic_pet_rested"] = "Rested";
            config.Translations["riftmagic_serpent_offboat_warn"] = "Get back aboard - the line is slipping!";
            config.Translations["riftmagic_serpent_pearlbroke"] = "The Serpent's Pearl shattered.";
            config.Translations["riftmagic_serpent_pearlback"] = "The Serpent's Pearl comes back on the line.";
            config.Translations["riftmagic_item_trophy_riftling"] = "Riftling trophy";
            config.Translations["riftmagic_item_trophy_riftling_desc"] =
                "A Surtling the rift got into. It still flickers, as if about to be somewhere else.";

            // The mastery window.
            config.Translations["riftmagic_mastery_blink"] = "Blink";
            config.Translations["riftmagic_mastery_cast"] = "cast speed";
            config.Translations["riftmagic_mastery_eitr"] = "Eitr";
            config.Translations["riftmagic_mastery_blinkcost"] = "blink";
            config.Translations["riftmagic_mastery_riftcost"] = "rift";
            config.Translations["riftmagic_mastery_channel"] = "Rift channel";

            // The Rift Tether.
            config.Translations["riftmagic_item_tether"] = "Rift Tether";
            config.Translations["riftmagic_item_tether_desc"] =
                "A bronze charm strung on a thread of the rift. Put it on and one of your rift companions is " +
                "pulled through to your side, if it is well enough to come, and follows you; the others go home. " +
                "Middle-click it in your inventory to choose which one answers.";
            // Tether messages. Like the pet strings, several are fragments, such as "Ready in" and
            // "your".
            config.Translations["riftmagic_tether_cooldown"] = "The Rift Tether has not recovered yet. Ready in";
            config.Translations["riftmagic_tether_noground"] = "There is no ground here for a companion to land on.";
            config.Translations["riftmagic_tether_none"] = "You have no rift companion to call.";
            config.Translations["riftmagic_tether_nonekind"] = "You have no rift-bound";
            config.Translations["riftmagic_tether_recovering"] = "is still recovering from the rift, and cannot come yet.";
            config.Translations["riftmagic_tether_hurt"] = "is too badly hurt to come through the rift:";
            config.Translations["riftmagic_tether_now"] = "The Rift Tether now calls";
            config.Translations["riftmagic_tether_your"] = "your";
            config.Translations["riftmagic_tether_calls"] = "Calls";
            config.Translations["riftmagic_tether_first"] = "your first rift companion";
            config.Translations["riftmagic_tether_readyin"] = "Ready in";
            config.Translations["riftmagic_tether_ready"] = "Ready";
            config.Translations["riftmagic_tether_cycle"] = "Middle-click to choose which companion it calls";

            config.Translations["riftmagic_pet_notyours_anyone"] =
                "answers only to the one it is bound to.";
            config.Translations["riftmagic_pet_boundto"] = "Bound to";
            config.Translations["riftmagic_piece_beacon"] = "Rift Stable Beacon";
            config.Translations["riftmagic_piece_beacon_desc"] =
                "A Dvergr wisp lamp gone rift-purple. While it stands, your rift companions come home here - " +
                "sent home, or carried off by the rift when they fall - instead of to the world's spawn. So " +
                "make it somewhere nice: build them a proper stable, with room to roam, a roof against the " +
                "rain, and your friends' companions for company. One per player.";
            config.Translations["riftmagic_beacon_already"] =
                "Your Rift Stable Beacon already stands. Take it down first, to build it somewhere else";
            config.Translations["riftmagic_beacon_placed"] =
                "Your rift companions will come home here.";
            config.Translations["riftmagic_pet_senthome"] =
                "Only one rift companion follows you at a time. Sent home through the rift to wait for you:";
            config.Translations["riftmagic_pet_haveone"] =
                "Only one of each kind of animal can be bound to you through the rift, and you already have";
            config.Translations["riftmagic_pet_bond_grows"] = "The bond between you and your pet grows.";
            config.Translations["riftmagic_pet_loves_you"] = "loves you very much!";
            config.Translations["riftmagic_notice_bossresisted"] = "Something in there was far too heavy to move.";
            config.Translations["riftmagic_notice_playerstripped"] = "You pulled the belongings of another soul through.";

            // The three piece classes provide their own English tables. These are copied after all
            // the inline entries, so a key they share with the inline text overwrites it.
            foreach (KeyValuePair<string, string> pair in RiftSorterPiece.English)
            {
                config.Translations[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, string> pair in RiftAegis.English)
            {
                config.Translations[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<string, string> pair in GardenBedPiece.English)
            {
                config.Translations[pair.Key] = pair.Value;
            }

            // The finished table is handed to Jotunn's LocalizationManager in a single call, once
            // per Awake.
            LocalizationManager.Instance.AddLocalization(config);
        }
    }
}
