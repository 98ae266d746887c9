/*
 * Holds the mod's gameplay, presentation and network settings as static BepInEx ConfigEntry
 * fields, which stay null until Bind assigns them from a ConfigFile. Bind works through the
 * sections in a fixed order, hands the relic sections to BindRelics, and ends by passing the same
 * file to CompanionSpecies.Init. Every entry is created through one of two helpers. Admin tags the
 * description with IsAdminOnly for ConfigurationManager, and Local adds no tag. Reading a field
 * before Bind has run gives a null reference, so Bind must come first.
 */
using BepInEx.Configuration;

namespace RiftMagic.Config
{
    /// <summary>
    /// Static and internal, so there is one set of entries per process, shared by every caller in
    /// the assembly. Assigning a field again replaces the reference that all later reads see.
    /// </summary>
    internal static class RiftConfig
    {
        /// <summary>
        /// The file stores what the key string in Bind says, not the field name. Field and key
        /// often differ: RiftlingBlinkPlayerMin is saved as "BoltBlinkMin". A field can be renamed
        /// freely. Changing a section or key string means the values saved in existing files no
        /// longer match, and the default comes back.
        /// </summary>
        internal static ConfigEntry<float> BlinkRange, BlinkEitrCost, BlinkClearanceRadius,
                                           BlinkEnemyPushDistance, BlinkEnemyPushSpread;
        internal static ConfigEntry<bool>  BlinkDisplaceEnemies;

        // Scaling the Rift Magic skill and the Riftwalker's Staff upgrades add to a blink.
        internal static ConfigEntry<float> MasteryRangePerSkill, MasteryRangePerUpgrade,
                                           MasteryCastSpeed, MasteryCastSpeedPerSkill,
                                           MasteryCastSpeedPerUpgrade,
                                           MasteryEitrSaving, MasteryChannelSaving;

        // The Riftling.
        internal static ConfigEntry<float> RiftlingHealth, RiftlingBoltBlunt, RiftlingBoltLightning,
                                           RiftlingBoltInterval, RiftlingBlinkInterval,
                                           RiftlingBlinkPlayerMin, RiftlingBlinkPlayerMax,
                                           RiftlingSpawnChance, RiftlingSpawnInterval;
        /// <summary>
        /// An int, unlike the other Riftling settings, because it counts creatures. The default of
        /// 1 allows one Riftling per spawn area.
        /// </summary>
        internal static ConfigEntry<int>   RiftlingMaxSpawned;

        /// <summary>
        /// Both are whole numbers. CubeSize is metres along one edge, and CoreCost is Surtling
        /// Cores per cast.
        /// </summary>
        internal static ConfigEntry<int>   RiftCubeSize, RiftCoreCost;
        internal static ConfigEntry<float> RiftEitrCost, RiftChannelSeconds,
                                           AnchorCancelSeconds, RiftMaxCastDistance,
                                           RiftCreatureDropMultiplier, RiftBossDamage;
        internal static ConfigEntry<bool>  RiftGuaranteeTrophy, RiftHarvestPieces,
                                           RiftHarvestPlayers;

        // Gnarled staff. Costs are per bolt: the staff fires in quick volleys like the
        // Staff of Frost, so its Eitr is paid fast rather than in one large sum.
        internal static ConfigEntry<float> GnarledBoltEitrCost, GnarledBoltPoison, GnarledBoltHeal,
                                           GnarledBurstRadius,
                                           GnarledCloudEitrCost, GnarledCloudRadius, GnarledCloudDuration,
                                           GnarledCloudInterval, GnarledCloudPoison, GnarledCloudHeal;

        // Regrowth status effect.
        internal static ConfigEntry<float> RegrowthBaseTTL, RegrowthTTLPerHeal;

        // Rift Companion saddle & Serpent pearl.
        internal static ConfigEntry<bool>  ShareServer;
        internal static ConfigEntry<bool>  SharePlayerNames;
        /// <summary>
        /// A string whose default is read from ServerBeacon.DefaultEndpoint when Bind runs. Once
        /// the file holds a value under this key, the entry starts with that value instead.
        /// </summary>
        internal static ConfigEntry<string> ServerListEndpoint;
        internal static ConfigEntry<float> MountSpecialEitr;
        internal static ConfigEntry<float> MountSpecialDamage;
        internal static ConfigEntry<float> SaddleShade;
        internal static ConfigEntry<float> SaddleMotes;
        internal static ConfigEntry<float> PillarShake;
        internal static ConfigEntry<float> PillarShakeRange;
        internal static ConfigEntry<bool>  CompanionMapPins;
        internal static ConfigEntry<bool>  PetSingleFollower;
        internal static ConfigEntry<float> PetRecallDistance;

        // Bond-built stars.
        internal static ConfigEntry<float> BondXpPerMeter, BondXpPerKill, BondXpPerKillHealth,
                                           BondXpPerMeal, BondXpPerMealValue;
        /// <summary>
        /// Both thresholds use the same bond units as the XP fields above. By their descriptions
        /// the second is counted after the first, so with the defaults a companion reaches two
        /// stars at 20000 + 80000 = 100000 bond.
        /// </summary>
        internal static ConfigEntry<float> BondXpFirstStar, BondXpSecondStar;
        /// <summary>
        /// An int cap with a default of 2, matching the two stars the description says vanilla
        /// creatures show.
        /// </summary>
        internal static ConfigEntry<int>   BondMaxStars;
        internal static ConfigEntry<float> StaffGlowScale;
        internal static ConfigEntry<bool>  PetRequireName;
        internal static ConfigEntry<float> PetSize;
        internal static ConfigEntry<float> PetMountSize;
        internal static ConfigEntry<float> PetHealth;
        internal static ConfigEntry<float> PetQualityHealth;
        internal static ConfigEntry<float> PetQualityAttack;
        internal static ConfigEntry<float> PetQualityDefense;
        internal static ConfigEntry<float> PetQualityStamina;
        internal static ConfigEntry<float> PetQualityRiding;
        internal static ConfigEntry<float> PetStarRidingSpeed;
        internal static ConfigEntry<float> PetAttack;
        internal static ConfigEntry<float> PetDamageTaken;
        internal static ConfigEntry<float> PetFoodHealthScale;
        internal static ConfigEntry<float> PetFoodStaminaToRiding;
        internal static ConfigEntry<float> PetFoodStaminaToRegen;
        internal static ConfigEntry<float> PetStaminaPerStar;
        internal static ConfigEntry<float> PetFoodEitrToAttack;
        internal static ConfigEntry<float> PetFoodEitrToDefense;
        internal static ConfigEntry<float> PetRestHealPerMinute;
        internal static ConfigEntry<float> PetRestedHealMultiplier;
        internal static ConfigEntry<float> PetRestedHomeRange;
        internal static ConfigEntry<float> SerpentRestedAfterMinutes;
        internal static ConfigEntry<float> PearlLeviathanChance;
        internal static ConfigEntry<float> PearlFishingChance;
        internal static ConfigEntry<float> PearlBreakChance;
        internal static ConfigEntry<float> SerpentLureRange;
        internal static ConfigEntry<float> SerpentFightDifficulty;

        // Rift Bears.
        internal static ConfigEntry<float> BearTamingMinutes;
        internal static ConfigEntry<float> BearFedSeconds;
        internal static ConfigEntry<float> BearPieTamingSpeed;
        internal static ConfigEntry<float> BearLureRange;
        internal static ConfigEntry<float> BearFoodSearchRange;
        internal static ConfigEntry<float> BearWildMinutes;
        internal static ConfigEntry<bool>  GardenBedUnderRoof;

        /// <summary>
        /// Admin-flagged like the other gameplay toggles. Its description says turning it off moves
        /// the staffs onto vanilla Elemental Magic.
        /// </summary>
        internal static ConfigEntry<bool>  UseCustomSkill;
        // Which of the mod's one-time settings updates this file has had.
        internal static ConfigEntry<int>   SettingsRevision;

        // Relics.
        internal static ConfigEntry<float>                         SorterRange;
        /// <summary>
        /// An int because it counts Molten Cores. The default is 2.
        /// </summary>
        internal static ConfigEntry<int>                           SorterMoltenCores;
        /// <summary>
        /// All five eye and glow values are bound through Local, unlike Range and MoltenCoreCost,
        /// so each player tunes how the chest looks in their own file.
        /// </summary>
        internal static ConfigEntry<float>                         SorterEyeForward, SorterEyeUp,
                                                                   SorterEyeSpacing, SorterEyeSize,
                                                                   SorterSeamGlow;
        internal static ConfigEntry<float>                         AegisArmor;
        internal static ConfigEntry<float>                         AegisCooldownMinutes;

        /// <summary>
        /// Assigns every field above, so it has to run before any of them is read. It also passes
        /// the same ConfigFile on to BindRelics and CompanionSpecies.Init, so all of their entries
        /// share one file.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // With the defaults and the Rift Mastery shares below, the descriptions work out to 16
            // m at skill 0 and 16 + 0.5 × 16 = 24 m at Rift Magic 100, before any staff upgrade.
            BlinkRange              = Admin<float>(cfg, "Blink", "Range", 16f,
                "How far the blink carries you, in metres, before Rift Magic skill and staff " +
                "upgrades lengthen it (see Rift Mastery).");
            // Going by the EitrSavingAtMaxSkill description, the default saving of 0.5 brings this
            // 8 Eitr blink down to 4 at Rift Magic 100.
            BlinkEitrCost           = Admin<float>(cfg, "Blink", "EitrCost", 8f,
                "Eitr consumed per blink, before the Rift Magic skill discount (see Rift Mastery).");

            // A radius in metres. The default of 0.45 sweeps a sphere 0.9 m across, so a gap
            // narrower than that is refused.
            BlinkClearanceRadius    = Admin<float>(cfg, "Blink", "ClearanceRadius", 0.45f,
                "Radius of the sphere swept along your aim. Larger values refuse to squeeze " +
                "you through tight gaps.");
            BlinkDisplaceEnemies    = Admin<bool>(cfg, "Blink", "DisplaceEnemies", true,
                "Whether creatures caught in the blink path are flung aside.");
            BlinkEnemyPushDistance  = Admin<float>(cfg, "Blink", "EnemyPushDistance", 8f,
                "How far a creature caught in the blink path is displaced.");
            // A half-angle, so the default of 75 degrees spans a cone 150 degrees wide in all.
            BlinkEnemyPushSpread    = Admin<float>(cfg, "Blink", "EnemyPushSpread", 75f,
                "Half-angle, in degrees, of the random cone the creature is thrown into. The " +
                "cone always points away from you.");

            // A share, not metres. It scales with Blink Range, so raising Range also raises what
            // skill adds.
            MasteryRangePerSkill    = Admin<float>(cfg, "Rift Mastery", "BlinkRangePerSkill", 0.5f,
                "Blink range added at Rift Magic 100, as a share of Blink Range: 0.5 is half " +
                "as far again.");
            // 0.1667 is about one sixth. With the 16 m default, each upgrade level adds roughly
            // 2.7 m, and six levels add about 16 m, a full Blink Range.
            MasteryRangePerUpgrade  = Admin<float>(cfg, "Rift Mastery", "BlinkRangePerUpgrade", 0.1667f,
                "Blink range added by each upgrade level of the Riftwalker's Staff, as a share " +
                "of Blink Range.");
            // A playback rate, not a duration. 1.25 makes the animation take 1 / 1.25 = 0.8 of its
            // normal time, which is the four fifths in the description.
            MasteryCastSpeed        = Admin<float>(cfg, "Rift Mastery", "BlinkCastSpeed", 1.25f,
                "How fast the blink's cast animation plays before skill and upgrades: 1.25 " +
                "casts in four fifths of the fire staff's time.");
            // Its description makes it a share of the base rate. At Rift Magic 100 it adds 0.5 ×
            // 1.25 = 0.625, for a rate near 1.875 before staff upgrades.
            MasteryCastSpeedPerSkill   = Admin<float>(cfg, "Rift Mastery", "BlinkCastSpeedPerSkill", 0.5f,
                "Cast speed added at Rift Magic 100, as a share of the base: 0.5 is half as " +
                "fast again.");
            MasteryCastSpeedPerUpgrade = Admin<float>(cfg, "Rift Mastery", "BlinkCastSpeedPerUpgrade", 0.1f,
                "Cast speed added by each upgrade level of the Riftwalker's Staff.");
            MasteryEitrSaving       = Admin<float>(cfg, "Rift Mastery", "EitrSavingAtMaxSkill", 0.5f,
                "Share of the Eitr cost of blink and rift saved at Rift Magic 100 (vanilla " +
                "staffs save a third).");
            // Tied to RiftChannelSeconds. With both defaults, 5 s × (1 − 0.3) = 3.5 s is the
            // example its description gives.
            MasteryChannelSaving    = Admin<float>(cfg, "Rift Mastery", "ChannelSavingAtMaxSkill", 0.3f,
                "Share of the rift's channel time saved at Rift Magic 100: 0.3 turns a 5 " +
                "second hold into 3.5.");

            // The Riftling section mixes values whose descriptions say they take effect on restart
            // with BlinkInterval and the BoltBlink pair, whose descriptions carry no such note.
            RiftlingHealth          = Admin<float>(cfg, "Riftling", "Health", 700f,
                "Health of a Riftling at one star (stars multiply it as for any creature). A " +
                "Surtling has 20. Takes effect on restart.");
            RiftlingBoltBlunt       = Admin<float>(cfg, "Riftling", "BoltBluntDamage", 20f,
                "Blunt damage of a Riftling's blink bolt. Takes effect on restart.");
            RiftlingBoltLightning   = Admin<float>(cfg, "Riftling", "BoltLightningDamage", 45f,
                "Lightning damage of a Riftling's blink bolt. Takes effect on restart.");
            RiftlingBoltInterval    = Admin<float>(cfg, "Riftling", "BoltInterval", 3f,
                "Seconds between a Riftling's bolts. Takes effect on restart.");
            RiftlingBlinkInterval   = Admin<float>(cfg, "Riftling", "BlinkInterval", 7f,
                "Roughly how often a fighting Riftling blinks to a new spot near its target, " +
                "in seconds.");
            // With BoltBlinkMax below, this sets the throw distance. With the defaults it falls
            // between 4 and 7 metres.
            RiftlingBlinkPlayerMin  = Admin<float>(cfg, "Riftling", "BoltBlinkMin", 4f,
                "Shortest distance a blink bolt throws the player it hits, in metres.");
            RiftlingBlinkPlayerMax  = Admin<float>(cfg, "Riftling", "BoltBlinkMax", 7f,
                "Longest distance a blink bolt throws the player it hits, in metres.");
            // A percentage out of 100, not a fraction. 5 means one check in twenty on average, so
            // with SpawnInterval at 1000 s a spawn area gets about one Riftling chance per 20000 s
            // of checks.
            RiftlingSpawnChance     = Admin<float>(cfg, "Riftling", "SpawnChance", 5f,
                "Chance, in percent, of a Riftling appearing at each spawn check in the " +
                "Ashlands. Takes effect on restart.");
            RiftlingSpawnInterval   = Admin<float>(cfg, "Riftling", "SpawnInterval", 1000f,
                "Seconds between spawn checks. Takes effect on restart.");
            RiftlingMaxSpawned      = Admin<int>(cfg, "Riftling", "MaxSpawned", 1,
                "Most Riftlings a spawn area will hold at once. Takes effect on restart.");

            // With an odd edge such as 9, the cube reaches (9 − 1) / 2 = 4 m each way from the
            // centre block. An even edge cannot split evenly around a single point, which is why
            // the description asks for odd numbers.
            RiftCubeSize            = Admin<int>(cfg, "Rift", "CubeSize", 9,
                "Edge length of the harvested cube, in metres. Odd numbers stay centred on the " +
                "aim point.");
            RiftCoreCost            = Admin<int>(cfg, "Rift", "SurtlingCoreCost", 1,
                "Surtling Cores consumed per rift cast.");
            // Its description says it is charged when the rift fires, so planting an anchor costs
            // no Eitr up front. At Rift Magic 100, with the default saving of 0.5, the 120 becomes
            // 60.
            RiftEitrCost            = Admin<float>(cfg, "Rift", "EitrCost", 120f,
                "Eitr consumed per rift cast. Charged when the rift fires, not when the " +
                "anchor is planted.");
            // One duration covers both planting an anchor and opening a rift. MasteryChannelSaving
            // shortens it as the skill rises.
            RiftChannelSeconds      = Admin<float>(cfg, "Rift", "ChannelSeconds", 5f,
                "How long the secondary must be held to plant an anchor or open a rift. " +
                "Releasing early cancels with no cost.");
            AnchorCancelSeconds     = Admin<float>(cfg, "Rift", "AnchorCancelSeconds", 5f,
                "How long primary and secondary must be held together to clear an existing " +
                "anchor.");
            // Measured to the cube's centre. With the default 9 m cube, blocks up to about 24 +
            // 4.5 m away along the aim can fall inside.
            RiftMaxCastDistance     = Admin<float>(cfg, "Rift", "MaxCastDistance", 24f,
                "How far from you the cube may be centred.");

            // A multiplier on drop tables. By its description, 2 doubles what a creature would
            // drop, and 1 would leave the tables as they are.
            RiftCreatureDropMultiplier  = Admin<float>(cfg, "Rift Harvest", "CreatureDropMultiplier", 2f,
                "Multiplier applied to creature drop tables pulled through the rift.");
            RiftGuaranteeTrophy         = Admin<bool>(cfg, "Rift Harvest", "GuaranteeTrophy", true,
                "Guarantee one trophy per creature pulled through, when that creature has a trophy at all.");
            RiftHarvestPieces           = Admin<bool>(cfg, "Rift Harvest", "HarvestBuildPieces", true,
                "Dismantle player-built pieces inside the cube and send their full build cost " +
                "through.");
            // Off by default, unlike GuaranteeTrophy and HarvestBuildPieces. Its description
            // states the caster is left out either way.
            RiftHarvestPlayers          = Admin<bool>(cfg, "Rift Harvest", "HarvestOtherPlayers", false,
                "Strip the inventory of OTHER players caught in the cube. Off by default: this " +
                "is a griefing vector on public servers. The caster is never stripped.");
            // A flat amount of damage, not a multiplier. Its description says bosses take this
            // instead of being moved or removed.
            RiftBossDamage              = Admin<float>(cfg, "Rift Harvest", "BossDamage", 1500f,
                "Damage dealt to a boss caught in the cube. Bosses are never teleported or " +
                "destroyed.");

            // Charged per bolt rather than per cast, so the real drain follows the fire rate. At
            // an illustrative ten bolts a second, 5 per bolt is 50 Eitr a second.
            GnarledBoltEitrCost         = Admin<float>(cfg, "Gnarled Bolt", "EitrPerShot", 5f,
                "Eitr consumed per poison bolt. The staff fires in quick volleys like the " +
                "Staff of Frost, so this is paid many times a second while held.");
            // Its description makes this the total added to the poison effect, not a per-tick
            // amount. How fast that damage lands depends on how the effect spreads it.
            GnarledBoltPoison           = Admin<float>(cfg, "Gnarled Bolt", "PoisonPerHit", 30f,
                "Poison damage added to an enemy per bolt. This feeds the vanilla poison " +
                "effect, so it is total damage over the effect's lifetime, not per tick.");
            GnarledBoltHeal             = Admin<float>(cfg, "Gnarled Bolt", "HealPerHit", 30f,
                "Regrowth healing granted to a player per bolt. Total healing over the effect's " +
                "lifetime.");
            // Everything within 1.5 m of the landing point is affected, so one bolt can poison
            // several enemies and heal several players at once.
            GnarledBurstRadius          = Admin<float>(cfg, "Gnarled Bolt", "BurstRadius", 1.5f,
                "Radius of the small puff where a bolt lands. Everything caught in it is " +
                "affected, not only whatever the bolt struck.");

            GnarledCloudEitrCost        = Admin<float>(cfg, "Gnarled Cloud", "EitrCost", 55f,
                "Eitr consumed per cloud.");
            GnarledCloudRadius          = Admin<float>(cfg, "Gnarled Cloud", "Radius", 4f,
                "Radius of the cloud.");
            GnarledCloudDuration        = Admin<float>(cfg, "Gnarled Cloud", "Duration", 8f,
                "How long the cloud lingers, in seconds.");
            // Unlike the bolt values, the cloud's damage and healing come per pulse. With the
            // defaults, an 8 s cloud pulsing every 1 s gives about 8 pulses, so an enemy that
            // stays inside gains up to 8 × 12 = 96 poison for one 55 Eitr cast.
            GnarledCloudInterval        = Admin<float>(cfg, "Gnarled Cloud", "TickInterval", 1f,
                "Seconds between cloud pulses.");
            GnarledCloudPoison          = Admin<float>(cfg, "Gnarled Cloud", "PoisonPerTick", 12f,
                "Poison damage added to each enemy per pulse.");
            GnarledCloudHeal            = Admin<float>(cfg, "Gnarled Cloud", "HealPerTick", 12f,
                "Regrowth healing granted to each player per pulse.");

            RegrowthBaseTTL         = Admin<float>(cfg, "Regrowth", "BaseDuration", 2f,
                "Minimum duration of the Regrowth effect, mirroring SE_Poison's m_baseTTL.");
            // With the description's formula and the defaults, a 30-point heal lasts 2 + (30 ×
            // 2)^0.5 ≈ 9.7 seconds. A 120-point heal lasts 2 + 240^0.5 ≈ 17.5 seconds, so duration
            // grows far more slowly than the amount.
            RegrowthTTLPerHeal      = Admin<float>(cfg, "Regrowth", "DurationPerHeal", 2f,
                "Duration scaling per point of stored healing, mirroring SE_Poison's " +
                "m_TTLPerDamage. Duration is base + (heal * this) ^ 0.5.");

            PetRequireName =
                Admin<bool>(cfg, "Rift Companion", "RequireName", true,
                    "Only a tamed creature that has been given a name will accept a rift saddle.");
            PetSize =
                Admin<float>(cfg, "Rift Companion", "SizeMultiplier", 1.5f,
                    "How much bigger a rift-saddled creature grows.");
            // There are two size factors: SizeMultiplier for ordinary companions, and this one for
            // creatures that bring their own saddle. Both default to 1.5.
            PetMountSize =
                Admin<float>(cfg, "Rift Companion", "MountSizeMultiplier", 1.5f,
                    "Size multiplier for creatures that already have a saddle of their own (Lox, " +
                    "Asksvin, Moose). A Lox at 1.5x stands about six metres tall; give it a Size " +
                    "of its own in [Rift Companion: Lox] to keep it smaller.");
            PetHealth =
                Admin<float>(cfg, "Rift Companion", "HealthMultiplier", 2.5f,
                    "Multiplier on the creature's normal maximum health, before food.");
            // Read as an addition on top of HealthMultiplier. With the defaults, three saddle
            // levels give 2.5 + 3 × 0.5 = 4 times normal health, before food.
            PetQualityHealth =
                Admin<float>(cfg, "Rift Companion", "SaddleLevelHealth", 0.5f,
                    "Health multiplier added by each saddle upgrade level, on top of " +
                    "HealthMultiplier.");
            // Same pattern as SaddleLevelHealth. Three levels add 0.75 to AttackMultiplier's 1.75,
            // giving 2.5 before food.
            PetQualityAttack =
                Admin<float>(cfg, "Rift Companion", "SaddleLevelAttack", 0.25f,
                    "Damage multiplier added by each saddle upgrade level, on top of " +
                    "AttackMultiplier.");
            PetQualityDefense =
                Admin<float>(cfg, "Rift Companion", "SaddleLevelDefense", 0.05f,
                    "Share of the damage it would take removed by each saddle upgrade level.");
            PetQualityStamina =
                Admin<float>(cfg, "Rift Companion", "SaddleLevelStamina", 0.25f,
                    "Share of the saddle's base riding stamina added by each saddle upgrade level.");
            PetQualityRiding =
                Admin<float>(cfg, "Rift Companion", "SaddleLevelRiding", 0.05f,
                    "Share added to ridden run speed, sprint speed and jump height by each " +
                    "saddle upgrade level.");
            PetStarRidingSpeed =
                Admin<float>(cfg, "Rift Companion", "StarRidingSpeed", 0.1f,
                    "Share added to ridden run and sprint speed (and a Serpent's swimming) by " +
                    "each bond star, on top of the saddle's upgrades.");
            PetAttack =
                Admin<float>(cfg, "Rift Companion", "AttackMultiplier", 1.75f,
                    "Multiplier on the damage the creature deals, before food.");
            // A multiplier on incoming damage, so smaller means tougher: 0.6 keeps 60% of each
            // hit.
            PetDamageTaken =
                Admin<float>(cfg, "Rift Companion", "DamageTakenMultiplier", 0.6f,
                    "Multiplier on damage the creature takes, before food. 0.6 means it takes 40% less.");
            PetFoodHealthScale =
                Admin<float>(cfg, "Rift Companion", "FoodHealthScale", 1f,
                    "Health foods: scales the maximum health they grant (1 = what a player would " +
                    "get). Every food's regen value also heals the companion every 10 seconds, " +
                    "as it does a player.");
            PetFoodStaminaToRiding =
                Admin<float>(cfg, "Rift Companion", "FoodStaminaToRiding", 1f,
                    "Stamina foods: riding stamina gained per point of the food's stamina. 1 adds " +
                    "the same stamina the food would give a player.");
            // By its description, 0.04 × 100 stamina gives 4, which on top of the mount's own rate
            // is the 5× regen the text names.
            PetFoodStaminaToRegen =
                Admin<float>(cfg, "Rift Companion", "FoodStaminaToRegen", 0.04f,
                    "Stamina foods: riding stamina regen gained per point of the food's stamina. " +
                    "0.04 turns 100 stamina of food into 5x regen. A mount only regenerates about " +
                    "0.2-0.4 a second on its own, while sprinting costs 1.");
            // At the default MaxStars of 2, 0.25 × 2 = +50% of the saddle's base riding stamina.
            PetStaminaPerStar =
                Admin<float>(cfg, "Rift Companion", "RidingStaminaPerStar", 0.25f,
                    "Each bond star raises riding stamina by this fraction of the saddle's base. " +
                    "0.25 is +25% per star.");
            // 100 eitr of food × 0.004 = 0.4, the +40% damage in the description.
            PetFoodEitrToAttack =
                Admin<float>(cfg, "Rift Companion", "FoodEitrToAttack", 0.004f,
                    "Eitr foods: extra damage per point of the food's eitr. 0.004 turns 100 eitr " +
                    "of food into +40% damage.");
            // With the 50% cap in its description, 0.003 per point reaches the cap at about 0.5 /
            // 0.003 ≈ 167 eitr of food. More eitr adds no defence.
            PetFoodEitrToDefense =
                Admin<float>(cfg, "Rift Companion", "FoodEitrToDefense", 0.003f,
                    "Eitr foods: damage reduction per point of the food's eitr, capped at 50%. " +
                    "0.003 turns 100 eitr into 30% less damage taken.");
            PetSingleFollower =
                Admin<bool>(cfg, "Rift Companion", "SingleFollower", true,
                    "Only one rift companion follows a player at a time. Telling one to follow " +
                    "sends all of that player's others home through the rift - to their Rift " +
                    "Stable Beacon, or the world's spawn - to stay there.");
            // Its description makes 0 the off switch. Any positive value is a distance in metres,
            // 100 by default.
            PetRecallDistance =
                Admin<float>(cfg, "Rift Companion", "RecallDistance", 100f,
                    "A following rift companion that falls this far behind - left on the far " +
                    "side of a portal, or outrun - is pulled through the rift to its player. 0 " +
                    "turns this off.");
            PetRestHealPerMinute =
                Admin<float>(cfg, "Rift Companion", "RestHealPerMinute", 0.2f,
                    "Fraction of maximum health recovered per minute while resting at home after " +
                    "a rift rescue. Recovery continues while the area is unloaded.");
            // With the defaults, a Rested companion heals 0.2 × 3 = 0.6 of its maximum health per
            // minute, going from empty to full in under two minutes.
            PetRestedHealMultiplier =
                Admin<float>(cfg, "Rift Companion", "RestedHealMultiplier", 3f,
                    "A companion staying at its home (your Rift Stable Beacon, or the world's " +
                    "spawn) is Rested: it heals at RestHealPerMinute times this, whether " +
                    "recovering from a rescue or only hurt. A Serpent, which cannot come ashore, " +
                    "is Rested once left alone for SerpentRestedAfterMinutes.");
            PetRestedHomeRange =
                Admin<float>(cfg, "Rift Companion", "RestedHomeRange", 20f,
                    "How close to its home, in metres, a staying companion must be to count as " +
                    "Rested.");
            SerpentRestedAfterMinutes =
                Admin<float>(cfg, "Rift Companion", "SerpentRestedAfterMinutes", 5f,
                    "Minutes a Serpent must be left alone - not ridden, not following anyone - " +
                    "before it is Rested and heals faster.");
            BondXpPerMeter =
                Admin<float>(cfg, "Rift Bond", "XpPerMeter", 1f,
                    "Bond gained per metre travelled together - while following a nearby player, " +
                    "or while ridden.");
            BondXpPerKill =
                Admin<float>(cfg, "Rift Bond", "XpPerKill", 15f,
                    "Bond gained for each kill the companion took part in (it damaged the creature " +
                    "in the last 30 seconds).");
            // A kill on a creature with 300 maximum health gives 15 + 0.1 × 300 = 45 bond with the
            // defaults.
            BondXpPerKillHealth =
                Admin<float>(cfg, "Rift Bond", "XpPerKillHealth", 0.1f,
                    "Extra bond per point of the slain creature's maximum health, so a troll is " +
                    "worth more than a neck.");
            BondXpPerMeal =
                Admin<float>(cfg, "Rift Bond", "XpPerMeal", 25f,
                    "Bond gained for each meal fed by hand.");
            // A meal worth 100 in combined health, stamina and eitr gives 25 + 0.5 × 100 = 75 bond
            // with the defaults.
            BondXpPerMealValue =
                Admin<float>(cfg, "Rift Bond", "XpPerMealValue", 0.5f,
                    "Extra bond per point of the meal's health, stamina and eitr combined, so a " +
                    "feast is worth more than a berry.");
            // From travel alone at XpPerMeter 1, the first star takes 20000 metres together.
            BondXpFirstStar =
                Admin<float>(cfg, "Rift Bond", "XpForFirstStar", 20000f,
                    "Bond needed to earn the first star. Tuned for roughly three hours of ordinary " +
                    "play together.");
            BondXpSecondStar =
                Admin<float>(cfg, "Rift Bond", "XpForSecondStar", 80000f,
                    "Bond needed, after the first star, to earn the second. Tuned for roughly a " +
                    "dozen hours more. Later stars (if MaxStars allows) each cost this much again, " +
                    "times four.");
            BondMaxStars =
                Admin<int>(cfg, "Rift Bond", "MaxStars", 2,
                    "Highest star level the bond can raise a companion to. Vanilla creatures show " +
                    "at most two.");
            // Its description charges the rider, not the companion, and requires one star. A
            // companion therefore unlocks its special only after earning XpForFirstStar bond.
            MountSpecialEitr =
                Admin<float>(cfg, "Mount Attacks", "SpecialEitrCost", 30f,
                    "Eitr the rider spends when a mount of one star or more uses its special " +
                    "(lightning, fireball, quake, charge, pounce, wave, great breath) with the " +
                    "secondary attack. Without enough, it makes its plain attack.");
            MountSpecialDamage =
                Admin<float>(cfg, "Mount Attacks", "SpecialDamage", 1f,
                    "Multiplies the damage of every mount special. The companion's own attack " +
                    "bonus applies on top.");
            // Admin-flagged even though it sits under Presentation, unlike the Local settings that
            // follow in that section.
            StaffGlowScale =
                Admin<float>(cfg, "Presentation", "StaffGlowScale", 0.35f,
                    "Scales the equipped staff's coloured glow - both the light it casts and its " +
                    "emissive brightness. 1 keeps the full effect the tint originally produced.");
            SaddleShade =
                Local<float>(cfg, "Presentation", "SaddleShade", 0.08f,
                    "How far the Rift Saddle's leather and wood are shaded toward dark purple: " +
                    "0 leaves the Lox saddle's own colours, 0.05-0.1 is a faint cast, 1 is solid " +
                    "purple. Takes effect on restart.");
            PillarShake =
                Local<float>(cfg, "Presentation", "PillarShake", 1f,
                    "How hard a rift's pillar of light shakes the ground - the spell's and a " +
                    "companion's alike. 1 is the intended jolt, 0 turns it off. Vanilla's camera " +
                    "shake setting still applies.");
            // With the default 80 m and the even fade in its description, a player 40 m from a
            // pillar feels half of PillarShake.
            PillarShakeRange =
                Local<float>(cfg, "Presentation", "PillarShakeRange", 80f,
                    "How far from a pillar of light it can still be felt, in metres. It fades " +
                    "evenly to nothing at this distance.");
            CompanionMapPins =
                Local<bool>(cfg, "Presentation", "CompanionMapPins", true,
                    "Show your rift companions on the map with their trophy as the icon - where " +
                    "they are, or for one nobody is near, where it was last.");
            SaddleMotes =
                Local<float>(cfg, "Presentation", "SaddleMotes", 1f,
                    "How many purple motes drift off a Rift Saddle, like the sparks trailing a " +
                    "Wisplight. 1 is the intended trickle, 2 twice as many, 0 none. Takes effect " +
                    "on restart.");
            // A percentage out of 100, like the other pearl chances: 3 means about one chunk in 33
            // on average.
            PearlLeviathanChance =
                Admin<float>(cfg, "Serpent Pearl", "LeviathanChance", 3f,
                    "Chance, in percent, that a chunk of a Leviathan's back holds a Serpent's " +
                    "Pearl when it breaks away.");
            PearlFishingChance =
                Admin<float>(cfg, "Serpent Pearl", "OceanFishingChance", 3f,
                    "Chance, in percent, that a fish landed in the Ocean comes up with a Serpent's " +
                    "Pearl as well.");
            // A percentage of snapped or released hooks. With 20, about four pearls in five come
            // back.
            PearlBreakChance =
                Admin<float>(cfg, "Serpent Pearl", "BreakChance", 20f,
                    "Chance, in percent, that the pearl breaks when a hooked Serpent snaps the " +
                    "line or is let go. Otherwise it comes back to you.");
            SerpentLureRange =
                Admin<float>(cfg, "Serpent Pearl", "LureRange", 60f,
                    "How far, in metres, a pearl cast from a boat onto the Ocean draws a wild " +
                    "Serpent from.");
            // A multiplier on tiring time, with 1 as the baseline. Its description adds a further
            // third per star.
            SerpentFightDifficulty =
                Admin<float>(cfg, "Serpent Pearl", "FightDifficulty", 1f,
                    "How long a hooked Serpent takes to tire out. 2 is twice as long; each star " +
                    "adds a third more on top.");
            BearTamingMinutes =
                Admin<float>(cfg, "Rift Bears", "TamingMinutes", 30f,
                    "Minutes a bear must spend fed, and calm, to be tamed. Its pie counts faster " +
                    "(PieTamingSpeed).");
            BearFedSeconds =
                Admin<float>(cfg, "Rift Bears", "FedSeconds", 300f,
                    "Seconds one meal keeps a bear fed while it is being tamed.");
            // If every meal is the bear's pie, the 30 minute taming halves to 15. At FedSeconds
            // 300, that is at least three meals with pie, against six without.
            BearPieTamingSpeed =
                Admin<float>(cfg, "Rift Bears", "PieTamingSpeed", 2f,
                    "How many times faster a bear tames while its last meal was its pie " +
                    "(Blueberry Pie for a Bjorn, Rotten Meat Pie for a Vile Bear).");
            BearLureRange =
                Admin<float>(cfg, "Rift Bears", "LureRange", 30f,
                    "How far, in metres, a pie held in hand draws its bear in and keeps it calm.");
            BearFoodSearchRange =
                Admin<float>(cfg, "Rift Bears", "FoodSearchRange", 10f,
                    "How far, in metres, a bear notices food dropped on the ground.");
            // Its description says a bear bound with a Rift Saddle stays tamed regardless of this
            // timer.
            BearWildMinutes =
                Admin<float>(cfg, "Rift Bears", "WildAfterMinutes", 20f,
                    "Minutes a tamed bear stays tamed without a Rift Saddle. Then it goes wild " +
                    "again. Bound with a Rift Saddle, it stays.");
            GardenBedUnderRoof =
                Admin<bool>(cfg, "Garden Bed", "GrowsUnderRoof", true,
                    "Let crops in a garden bed grow under a roof, so a bed can go indoors. Off: " +
                    "like any crop, they need open sky.");

            // inGameHints is false here, so the relic descriptions written through Bind carry no
            // "In game:" command suffix.
            BindRelics(cfg, inGameHints: false);

            // The telemetry settings are Local, so each host's own file decides. ShareServer
            // defaults to true.
            ShareServer =
                Local<bool>(cfg, "Telemetry", "ShareServer", true,
                    "Dev telemetry: when you host or run a server, send the mod's author basic " +
                    "server info every 5 minutes (server name, how to join, player count, " +
                    "versions; never the password). Off: nothing is sent. Single player and " +
                    "clients never send anything.");
            // By its description, this has effect only while ShareServer is on.
            SharePlayerNames =
                Local<bool>(cfg, "Telemetry", "SharePlayerNames", true,
                    "With ShareServer on, include the character names of the players on your " +
                    "server. Off: only how many there are.");
            ServerListEndpoint =
                Local<string>(cfg, "Telemetry", "ServerListEndpoint", RiftMagic.Net.ServerBeacon.DefaultEndpoint,
                    "With ShareServer on, where the server list reports are posted.");

            UseCustomSkill =
                Admin<bool>(cfg, "General", "UseCustomSkill", true,
                    "Level a dedicated 'Rift Magic' skill. Turn off to use vanilla Elemental " +
                    "Magic instead, which makes these staffs benefit from existing magic gear.");
            // Local with a default of 0, so a file that never held this key starts at revision 0.
            SettingsRevision =
                Local<int>(cfg, "General", "SettingsRevision", 0,
                    "Which of the mod's one-time settings updates this file has had. Managed by " +
                    "the mod; leave it alone.");
            // Runs last and receives the same ConfigFile, so any entries it binds land in the same
            // file as these. If it reads any field above, that field is already assigned.
            RiftMagic.Companion.CompanionSpecies.Init(cfg);
        }

        /// <summary>
        /// Binds only the Rift Sorting Chest and Rift Aegis entries, so it can run on its own.
        /// inGameHints changes only description text, never a section, key or default.
        /// </summary>
        internal static void BindRelics(ConfigFile cfg, bool inGameHints)
        {
            // With inGameHints true, Hint("rift_eyes chest up <value>") returns " In game:
            // rift_eyes chest up <value>.". With false it returns "", leaving the description
            // unchanged.
            string Hint(string command) => inGameHints ? " In game: " + command + "." : "";

            SorterRange =
                Admin<float>(cfg, "Rift Sorting Chest", "Range", 50f,
                    "How far, in metres, a Rift Sorting Chest reaches for chests to sort into.");
            // An int count of Molten Cores added on top of the Grausten chest's own cost.
            SorterMoltenCores =
                Admin<int>(cfg, "Rift Sorting Chest", "MoltenCoreCost", 2,
                    "Molten Cores it takes to build a Rift Sorting Chest, on top of a Grausten " +
                    "chest's own cost. Takes effect on restart.");
            // A signed offset from the chest's base: positive moves the eyes toward the front,
            // negative toward the back.
            SorterEyeForward =
                Local<float>(cfg, "Rift Sorting Chest", "EyeForward", 0.4f,
                    "Where the chest's glowing eyes sit, in metres from its base: toward its " +
                    "front (negative: its back)." + Hint("rift_eyes chest forward <value>"));
            SorterEyeUp =
                Local<float>(cfg, "Rift Sorting Chest", "EyeUp", 1.02f,
                    "Height of the chest's glowing eyes above its base, in metres." +
                    Hint("rift_eyes chest up <value>"));
            SorterEyeSpacing =
                Local<float>(cfg, "Rift Sorting Chest", "EyeSpacing", 0.11f,
                    "Distance between the chest's two glowing eyes, in metres." +
                    Hint("rift_eyes chest spacing <value>"));
            // Its description makes 0 hide the eyes, so this size also serves as their off switch.
            SorterEyeSize =
                Local<float>(cfg, "Rift Sorting Chest", "EyeSize", 0.06f,
                    "Size of the chest's glowing eyes, in metres; 0 hides them." +
                    Hint("rift_eyes chest size <value>"));
            SorterSeamGlow =
                Local<float>(cfg, "Rift Sorting Chest", "SeamGlow", 1f,
                    "Brightness of the golden light leaking from under the chest's lid, " +
                    "brighter while it is open; 0 turns it off." +
                    Hint("rift_eyes chest glow <value>"));
            AegisArmor =
                Admin<float>(cfg, "Rift Aegis", "Armor", 50f,
                    "Armor the Rift Aegis trinket adds while worn.");
            // Counted in minutes from the moment the trinket turns aside a killing blow, 5 by
            // default.
            AegisCooldownMinutes =
                Admin<float>(cfg, "Rift Aegis", "CooldownMinutes", 5f,
                    "Minutes after the Rift Aegis turns aside a killing blow before it can do " +
                    "so again.");
        }

        // A setting kept in your own file.
        private static ConfigEntry<T> Local<T>(ConfigFile cfg, string section, string key, T def, string desc)
        {
            // BepInEx looks the section and key up in the file. If a value is saved there, the
            // entry starts with it; otherwise it starts at def.
            return cfg.Bind(section, key, def, new ConfigDescription(desc));
        }

        // A setting flagged admin-only for ConfigurationManager.
        private static ConfigEntry<T> Admin<T>(ConfigFile cfg, string section, string key, T def, string desc)
        {
            // The null passed as the acceptable-value argument sets no range or list, so any value
            // of type T in the file is accepted as typed. The IsAdminOnly tag is the only
            // difference from Local.
            return cfg.Bind(section, key, def,
                new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
