// Stand-in for Valheim's vanilla prefabs: the items (materials, food, trophies, tools, weapons, creature attacks).
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using AnimationState = ItemDrop.ItemData.AnimationState;

public static partial class Vanilla
{
    /// <summary>Clubs, by its number in the game's skill list.</summary>
    private const Skills.SkillType ClubsSkill = (Skills.SkillType)3;

    private static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);

    private static void MakeItems()
    {
        // Materials: name, stack, weight.
        foreach ((string name, int stack, float weight) in new[]
        {
            ("Wood", 50, 2f), ("FineWood", 50, 2f), ("Blackwood", 50, 2f), ("YggdrasilWood", 50, 2f), ("Stone", 50, 2f),
            ("Grausten", 50, 2f), ("Coal", 50, 2f), ("Copper", 30, 1f), ("Bronze", 30, 1f), ("Iron", 30, 1f),
            ("Silver", 30, 1f), ("BlackMetal", 30, 1f), ("FlametalNew", 30, 1f), ("SurtlingCore", 50, 1f),
            ("MoltenCore", 20, 2f), ("BlackCore", 50, 1f), ("Resin", 50, 0.3f), ("Tar", 50, 1f), ("GreydwarfEye", 50, 0.2f),
            ("Sap", 50, 0.1f), ("Eitr", 50, 0.5f), ("LeatherScraps", 50, 0.5f), ("DeerHide", 50, 1f), ("WolfPelt", 50, 1f),
            ("WolfFang", 50, 0.1f), ("LoxPelt", 50, 1f), ("AskHide", 50, 1f), ("MooseHide", 50, 1f), ("MooseSinew", 50, 0.3f),
            ("BjornHide", 50, 1f), ("Feathers", 50, 0.1f), ("CelestialFeather", 50, 0.1f), ("CharredBone", 50, 0.5f),
            ("Chitin", 50, 0.5f), ("SerpentScale", 50, 0.5f), ("JuteRed", 50, 0.5f), ("AncientSeed", 50, 1f),
            ("BarleyFlour", 20, 0.5f), ("Barley", 50, 0.2f), ("Entrails", 50, 0.2f), ("Bloodbag", 50, 0.1f),
            ("RottenMeat", 20, 0.5f), ("RawMeat", 20, 1f), ("DeerMeat", 20, 1f), ("LoxMeat", 20, 1f), ("AsksvinMeat", 20, 1f),
            ("SerpentMeat", 20, 1f), ("ChickenMeat", 20, 1f), ("ChickenEgg", 20, 0.5f), ("BreadDough", 20, 0.5f),
            ("LoxPieUncooked", 10, 1f),
        })
        {
            Item(name, ItemType.Material, stack, weight, Grey);
        }
        Item("AmberPearl", ItemType.Material, 50, 0.1f, new Color(1f, 0.75f, 0.3f)).m_itemData.m_shared.m_value = 10;

        // Food: name, health, stamina, eitr, seconds, regen.
        foreach ((string name, float health, float stamina, float eitr, float burn, float regen) in new[]
        {
            ("Blueberries", 8f, 25f, 0f, 600f, 1f), ("Raspberry", 7f, 20f, 0f, 600f, 1f), ("Cloudberry", 13f, 40f, 0f, 900f, 1f),
            ("Vineberry", 30f, 30f, 30f, 900f, 3f), ("Mushroom", 15f, 15f, 0f, 900f, 1f), ("Honey", 8f, 35f, 0f, 900f, 1f),
            ("DeerStew", 45f, 15f, 0f, 1500f, 2f), ("LoxPie", 75f, 24f, 0f, 1800f, 4f), ("Bread", 23f, 70f, 0f, 1200f, 2f),
        })
        {
            ItemDrop.ItemData.SharedData food = Item(name, ItemType.Consumable, 10, 0.5f, new Color(0.8f, 0.5f, 0.3f)).m_itemData.m_shared;
            food.m_food = health;
            food.m_foodStamina = stamina;
            food.m_foodEitr = eitr;
            food.m_foodBurnTime = burn;
            food.m_foodRegen = regen;
        }

        foreach (string fish in new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" })
        {
            Item(fish, ItemType.Fish, 1, 1f, Water).m_itemData.m_shared.m_maxQuality = 4;
        }

        foreach (string trophy in new[]
        {
            "TrophySurtling", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyTheElder", "TrophyWolf", "TrophyBoar", "TrophyLox",
            "TrophyAsksvin", "TrophySerpent", "TrophyBjorn", "TrophyBjornUndead", "TrophyFrostTroll",
        })
        {
            Item(trophy, ItemType.Trophy, 20, 2f, new Color(0.8f, 0.75f, 0.6f));
        }

        ItemDrop bait = Item("FishingBait", ItemType.AmmoNonEquipable, 100, 0.1f, Grey);
        bait.m_itemData.m_shared.m_ammoType = "$item_fishingbait";

        MakeEquipment();
        MakeCreatureAttacks();
    }

    private static void MakeEquipment()
    {
        // The hammer builds from its piece table (filled once the pieces exist).
        ItemDrop hammer = Item("Hammer", ItemType.Tool, 1, 2f, Grey);
        ItemDrop.ItemData.SharedData tool = hammer.m_itemData.m_shared;
        tool.m_useDurability = true;
        tool.m_animationState = AnimationState.OneHanded;
        GameObject table = Prefab("_HammerPieceTable", "Default", false);
        tool.m_buildPieces = table.AddComponent<PieceTable>();

        ItemDrop club = Item("Club", ItemType.OneHandedWeapon, 1, 2f, new Color(0.5f, 0.35f, 0.2f));
        Weapon(club, AnimationState.OneHanded, ClubsSkill, new HitData.DamageTypes { m_blunt = 12f },
            Swing("swing_axe", 6f, 3), Swing("mace_secondary", 12f, 0));
        ItemDrop.ItemData.SharedData clubData = club.m_itemData.m_shared;
        clubData.m_hitEffect = Effects("vfx_clubhit", "sfx_club_hit");
        clubData.m_hitTerrainEffect = Effects("vfx_hitsparks", "sfx_club_hit");
        clubData.m_triggerEffect = Effects("sfx_club_swing");
        clubData.m_trailStartEffect = Effects("fx_swing_trail");
        clubData.m_blockPower = 10f;
        clubData.m_deflectionForce = 20f;

        ItemDrop fireStaff = Item("StaffFireball", ItemType.TwoHandedWeapon, 1, 3f, new Color(0.7f, 0.3f, 0.1f));
        Weapon(fireStaff, AnimationState.Staves, Skills.SkillType.ElementalMagic, new HitData.DamageTypes { m_blunt = 20f, m_fire = 70f },
            Shoot("staff_fireball", "staff_fireball_projectile", 35f, 20f), new Attack());
        fireStaff.m_itemData.m_shared.m_attackStatusEffect = Status("Burning");

        ItemDrop iceStaff = Item("StaffIceShards", ItemType.TwoHandedWeapon, 1, 3f, Ice);
        Weapon(iceStaff, AnimationState.Staves, Skills.SkillType.ElementalMagic, new HitData.DamageTypes { m_pierce = 4f, m_frost = 14f },
            Shoot("staff_rapidfire", "staff_iceshard_projectile", 5f, 40f), new Attack());

        ItemDrop summonStaff = Item("StaffSkeleton", ItemType.TwoHandedWeapon, 1, 3f, new Color(0.8f, 0.8f, 0.75f));
        Weapon(summonStaff, AnimationState.Staves, Skills.SkillType.ElementalMagic, default(HitData.DamageTypes),
            Shoot("staff_summon", null, 100f, 1f), new Attack());

        ItemDrop wisplight = Item("Demister", ItemType.Utility, 1, 0.5f, Color.white);
        wisplight.m_itemData.m_shared.m_equipStatusEffect = Status("Demister");

        ItemDrop cape = Item("CapeFeather", ItemType.Shoulder, 1, 1f, new Color(0.9f, 0.9f, 1f));
        cape.m_itemData.m_shared.m_equipStatusEffect = Status("SlowFall");
        cape.m_itemData.m_shared.m_useDurability = true;

        foreach ((string name, Color color) in new[] { ("TrinketBronzeHealth", new Color(0.8f, 0.5f, 0.2f)), ("TrinketSilverDamage", new Color(0.8f, 0.85f, 0.9f)) })
        {
            ItemDrop.ItemData.SharedData trinket = Item(name, ItemType.Trinket, 1, 0.3f, color).m_itemData.m_shared;
            trinket.m_equipStatusEffect = Status(name);
            trinket.m_fullAdrenalineSE = Status(name.Replace("Trinket", "Adrenaline_"));
            trinket.m_maxAdrenaline = 30f;
        }

        foreach (string saddle in new[] { "SaddleLox", "SaddleAsksvin", "SaddleMoose" })
        {
            ItemDrop item = Item(saddle, ItemType.Misc, 1, 10f, new Color(0.45f, 0.3f, 0.2f));
            Model(item.transform, "straps", new Vector3(0f, 0.1f, 0f), new Vector3(0.9f, 0.1f, 1.1f), new Color(0.3f, 0.2f, 0.15f));
        }
    }

    /// <summary>The weapons creatures fight with: each an item in the creature's default items.</summary>
    private static void MakeCreatureAttacks()
    {
        CreatureAttack("PlayerUnarmed", Swing("punch", 6f, 2), 1.5f, 1f, new HitData.DamageTypes { m_blunt = 3f });
        CreatureAttack("imp_fireball_attack", Shoot("imp_fireball", "Imp_fireball_projectile", 0f, 15f), 14f, 4f, new HitData.DamageTypes { m_blunt = 10f, m_fire = 15f });
        CreatureAttack("Wolf_Attack1", Swing("attack_bite", 0f, 0), 2f, 2f, new HitData.DamageTypes { m_slash = 20f });
        CreatureAttack("Wolf_Attack2", Swing("attack_claw", 0f, 0), 2f, 2f, new HitData.DamageTypes { m_slash = 25f });
        CreatureAttack("Wolf_Attack3", Swing("attack_jump", 0f, 0), 6f, 8f, new HitData.DamageTypes { m_slash = 30f });
        CreatureAttack("boar_base_attack", Swing("attack", 0f, 0), 1.5f, 2f, new HitData.DamageTypes { m_pierce = 10f });
        CreatureAttack("lox_bite", Swing("attack_bite", 0f, 0), 3f, 3f, new HitData.DamageTypes { m_blunt = 60f });
        CreatureAttack("lox_stomp", Swing("attack_stomp", 0f, 0), 5f, 8f, new HitData.DamageTypes { m_blunt = 80f });
        CreatureAttack("Asksvin_Bite", Swing("attack_bite", 0f, 0), 2.5f, 2f, new HitData.DamageTypes { m_pierce = 70f });
        CreatureAttack("moose_horns", Swing("attack_horns", 0f, 0), 3f, 3f, new HitData.DamageTypes { m_pierce = 90f });
        CreatureAttack("Serpent_attack", Swing("attack", 0f, 0), 4f, 3f, new HitData.DamageTypes { m_slash = 70f });
        CreatureAttack("Greydwarf_attack", Swing("attack", 0f, 0), 2f, 2f, new HitData.DamageTypes { m_slash = 10f });
        CreatureAttack("Greydwarf_throw", Shoot("throw", "Greydwarf_throw_projectile", 0f, 20f), 15f, 6f, new HitData.DamageTypes { m_blunt = 8f });
        CreatureAttack("bjorn_claw", Swing("attack_claw", 0f, 0), 3f, 3f, new HitData.DamageTypes { m_slash = 45f });
        CreatureAttack("JotunWarrior_swing", Swing("attack_swing", 0f, 0), 3f, 3f, new HitData.DamageTypes { m_blunt = 90f });
        CreatureAttack("Elaking_jump", Swing("jump_attack", 0f, 0), 6f, 6f, new HitData.DamageTypes { m_blunt = 60f });
        CreatureAttack("TrollFrost_punch", Swing("attack_punch", 0f, 0), 4f, 4f, new HitData.DamageTypes { m_blunt = 100f, m_frost = 30f });
        CreatureAttack("JotunWitch_spin", Swing("spin_attack", 0f, 0), 3f, 4f, new HitData.DamageTypes { m_slash = 70f });
    }

    /// <summary>An item prefab: a blank box model, a collider, a body, and its shared data; it goes to the object database.</summary>
    private static ItemDrop Item(string name, ItemType type, int stack, float weight, Color color)
    {
        // Every item here is the same 0.3-unit box in one flat color, where the game's items each
        // have their own model; the name tokens are derived, so "Wood" gets "$item_wood" and
        // "$item_wood_description".
        GameObject go = Prefab(name, "item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Model(go.transform, "model", new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.3f, 0.3f), color);

        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_description = shared.m_name + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        shared.m_icons = new[] { Icon(name) };
        shared.m_useDurability = false;
        s_db.m_items.Add(go);
        return drop;
    }

    /// <summary>
    /// Every weapon here gets the same 200 durability and a quality cap of 4, where the game's
    /// weapons each carry their own values.
    /// </summary>
    private static void Weapon(ItemDrop item, AnimationState animation, Skills.SkillType skill, HitData.DamageTypes damages, Attack primary, Attack secondary)
    {
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_animationState = animation;
        shared.m_skillType = skill;
        shared.m_damages = damages;
        shared.m_attack = primary;
        shared.m_secondaryAttack = secondary;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        shared.m_maxQuality = 4;
    }

    /// <summary>A melee swing, chained over that many animations.</summary>
    private static Attack Swing(string animation, float stamina, int chain)
    {
        return new Attack
        {
            m_attackType = Attack.AttackType.Horizontal,
            m_attackAnimation = animation,
            m_attackChainLevels = chain,
            m_attackStamina = stamina,
        };
    }

    /// <summary>A ranged attack releasing the projectile of that name; a staff's costs eitr.</summary>
    private static Attack Shoot(string animation, string projectile, float eitr, float velocity)
    {
        return new Attack
        {
            m_attackType = Attack.AttackType.Projectile,
            m_attackAnimation = animation,
            m_attackProjectile = Find(projectile),
            m_attackEitr = eitr,
            m_attackStamina = 0f,
            m_projectileVel = velocity,
            m_projectileVelMin = velocity,
        };
    }

    private static void CreatureAttack(string name, Attack attack, float range, float interval, HitData.DamageTypes damages)
    {
        // Every creature attack here is a one-handed weapon item weighing 1 with an empty
        // secondary attack, and a melee swing reaches exactly its AI range, so lox_stomp hits out
        // to 5.
        ItemDrop item = Item(name, ItemType.OneHandedWeapon, 1, 1f, Grey);
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_attack = attack;
        shared.m_secondaryAttack = new Attack();
        shared.m_damages = damages;
        shared.m_aiAttackRange = range;
        shared.m_aiAttackInterval = interval;
        if (attack.m_attackType == Attack.AttackType.Horizontal)
        {
            attack.m_attackRange = range;
        }
        shared.m_animationState = AnimationState.OneHanded;
    }
}
