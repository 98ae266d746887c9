// Stand-in for Valheim's vanilla prefabs: the build pieces (crafting stations, chests, beams), the hammer's table, recipes.
using System.Linq;
using UnityEngine;
using Category = Piece.PieceCategory;
using WoodType = WearNTear.MaterialType;

public static partial class Vanilla
{
    private static readonly Color Timber = new Color(0.55f, 0.4f, 0.25f);
    private static readonly Color Rock = new Color(0.5f, 0.5f, 0.52f);

    private static void MakePieces()
    {
        // The workbench is made first because every later piece looks it up by name as its
        // station. Find gives null for an unmade name, so a piece made before its station would
        // need none.
        Station("piece_workbench", Category.Crafting, null, WoodType.Wood, new Vector3(2f, 1f, 1f), ("Wood", 10));
        Station("forge", Category.Crafting, "piece_workbench", WoodType.Stone, new Vector3(2f, 1.5f, 1.5f), ("Stone", 4), ("Coal", 4), ("Wood", 10), ("Copper", 6));
        Station("blackforge", Category.Crafting, "piece_workbench", WoodType.Stone, new Vector3(2f, 1.8f, 1.5f), ("Stone", 10), ("Copper", 10), ("YggdrasilWood", 5));
        Station("piece_magetable", Category.Crafting, "piece_workbench", WoodType.Wood, new Vector3(2f, 1f, 1f), ("YggdrasilWood", 15), ("BlackCore", 2), ("Sap", 5));
        Station("piece_preptable", Category.Crafting, "piece_workbench", WoodType.Wood, new Vector3(2f, 1f, 1f), ("FineWood", 10), ("Bronze", 2));

        // The oven bakes what is made at the preparation table.
        Piece oven = Build("piece_oven", Category.Food, "piece_workbench", WoodType.Stone, 400f, new Vector3(2f, 2f, 2f), Rock, ("Stone", 15), ("Copper", 3));
        CookingStation cooking = oven.gameObject.AddComponent<CookingStation>();
        cooking.m_name = "$piece_oven";
        cooking.m_conversion.Add(Conversion("LoxPieUncooked", "LoxPie", 50f));
        cooking.m_conversion.Add(Conversion("BreadDough", "Bread", 50f));
        oven.gameObject.AddComponent<Fireplace>();
        Glow(oven.transform, Fire, 4f, 1f);

        Chest("piece_chest_wood", WoodType.Wood, 5, 2, ("Wood", 10));
        Chest("piece_chest", WoodType.Wood, 6, 2, ("FineWood", 10), ("Iron", 2));
        Chest("piece_chest_grausten", WoodType.Ashstone, 6, 3, ("Grausten", 15), ("Blackwood", 5));

        Beam("wood_beam", WoodType.Wood, ("Wood", 2));
        Beam("woodiron_beam", WoodType.Iron, ("Wood", 2), ("Iron", 1));
        Beam("darkwood_beam", WoodType.HardWood, ("FineWood", 2), ("Tar", 1));
        Beam("ashwood_beam_2m", WoodType.Ashstone, ("Blackwood", 2));
        Beam("stave_beam_2m", WoodType.HardWood, ("FineWood", 2));

        PieceTable table = Find("_HammerPieceTable").GetComponent<PieceTable>();
        // Only pieces made before this line join the hammer's table, so the carrot sapling made
        // below stays out.
        table.m_pieces.AddRange(s_prefabs.Values.Where(p => p.GetComponent<Piece>() != null));

        // A seed the cultivator sows: it needs cultivated ground, and grows into a carrot to pick.
        GameObject carrot = Prefab("Pickable_Carrot", "piece_nonsolid");
        carrot.AddComponent<Pickable>();
        carrot.AddComponent<SphereCollider>().radius = 0.2f;
        Model(carrot.transform, "carrot", new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f), new Color(0.9f, 0.5f, 0.1f));
        GameObject seed = Prefab("sapling_carrot", "piece_nonsolid");
        seed.AddComponent<SphereCollider>().radius = 0.2f;
        Piece sown = seed.AddComponent<Piece>();
        sown.m_name = "$piece_sapling_carrot";
        sown.m_cultivatedGroundOnly = true;
        Plant plant = seed.AddComponent<Plant>();
        plant.m_name = sown.m_name;
        plant.m_growTime = 4000f;
        plant.m_growRadius = 0.5f;
        plant.m_needCultivatedGround = true;
        plant.m_grownPrefabs = new[] { carrot };

        // The Dvergr's demister: a brazier whose light pushes the mist back. Not a piece of the hammer's.
        GameObject demister = Prefab("dverger_demister", "piece");
        demister.AddComponent<Demister>();
        Model(demister.transform, "brazier", new Vector3(0f, 0.6f, 0f), new Vector3(0.6f, 1.2f, 0.6f), Rock, new Color(1f, 0.6f, 0.2f));
        Model(demister.transform, "firewood", new Vector3(0f, 0.1f, 0.5f), new Vector3(0.6f, 0.2f, 0.3f), Timber);
        Glow(demister.transform, new Color(1f, 0.7f, 0.3f), 12f, 1.5f);
        Particles(demister.transform, "flames", Fire, 5f, true);
        Particles(demister.transform, "flare", new Color(1f, 0.8f, 0.4f), 5f, true);
    }

    /// <summary>
    /// A build piece: networked, with its cost, category, station and wear, and a blank model of that size in
    /// the "new" state (the worn and broken states show the same model). The hammer builds it.
    /// </summary>
    private static Piece Build(string name, Category category, string station, WoodType material, float health, Vector3 size, Color color,
        params (string item, int amount)[] cost)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<BoxCollider>().size = size;
        Transform shown = Child(go.transform, "new", Vector3.zero);
        Model(shown, name.Contains("beam") ? "beam" : "model", new Vector3(0f, size.y * 0.5f, 0f), size, color);

        Piece piece = go.AddComponent<Piece>();
        // Only the "piece_" prefix is dropped and it is put back: "piece_workbench" gives
        // "$piece_workbench", "forge" gives "$piece_forge" and "wood_beam" gives
        // "$piece_wood_beam".
        piece.m_name = "$piece_" + name.Replace("piece_", "");
        piece.m_description = piece.m_name + "_description";
        piece.m_icon = Icon(name);
        piece.m_category = category;
        // A null station name makes Find give null, so the workbench needs no station to build.
        piece.m_craftingStation = Find(station)?.GetComponent<CraftingStation>();
        // A cost whose item was never made is dropped without notice, so a piece can end up
        // cheaper than its list says.
        piece.m_resources = cost.Where(c => ItemOf(c.item) != null)
            .Select(c => new Piece.Requirement { m_resItem = ItemOf(c.item), m_amount = c.amount, m_recover = true }).ToArray();

        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_health = health;
        wear.m_new = shown.gameObject;
        wear.m_worn = shown.gameObject;
        wear.m_broken = shown.gameObject;
        wear.m_destroyedEffect = Effects("vfx_destroyed", "sfx_wood_destroyed");
        wear.m_hitEffect = Effects("vfx_hitsparks");
        return piece;
    }

    private static void Station(string name, Category category, string station, WoodType material, Vector3 size, params (string item, int amount)[] cost)
    {
        Piece piece = Build(name, category, station, material, 1000f, size, material == WoodType.Stone ? Rock : Timber, cost);
        CraftingStation crafting = piece.gameObject.AddComponent<CraftingStation>();
        crafting.m_name = piece.m_name;
        crafting.m_icon = piece.m_icon;
    }

    private static void Chest(string name, WoodType material, int width, int height, params (string item, int amount)[] cost)
    {
        Piece piece = Build(name, Category.Furniture, "piece_workbench", material, 400f, new Vector3(1.4f, 0.8f, 0.8f),
            material == WoodType.Ashstone ? Rock : Timber, cost);
        Container container = piece.gameObject.AddComponent<Container>();
        container.m_name = piece.m_name;
        container.m_width = width;
        container.m_height = height;
        container.m_bkg = Icon(name + "_bkg");
        container.m_open = Child(piece.transform, "open", Vector3.zero).gameObject;
        container.m_closed = Child(piece.transform, "closed", Vector3.zero).gameObject;
        container.m_open.SetActive(false);
        // The lid: shut on top, or swung up to stand at the back.
        Color lid = material == WoodType.Ashstone ? Rock : Timber;
        Model(container.m_closed.transform, "lid", new Vector3(0f, 0.9f, 0f), new Vector3(1.4f, 0.2f, 0.8f), lid);
        Model(container.m_open.transform, "lid", new Vector3(0f, 1.3f, -0.5f), new Vector3(1.4f, 0.2f, 0.8f), lid).transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        container.m_openEffects = Effects("sfx_club_swing");
    }

    /// <summary>A 2 m beam, lying along x, built at the workbench.</summary>
    private static void Beam(string name, WoodType material, params (string item, int amount)[] cost)
    {
        Build(name, Category.BuildingWorkbench, "piece_workbench", material, 200f, new Vector3(2f, 0.2f, 0.2f),
            material == WoodType.Ashstone ? new Color(0.3f, 0.28f, 0.27f) : Timber, cost);
    }

    private static CookingStation.ItemConversion Conversion(string from, string to, float seconds)
    {
        return new CookingStation.ItemConversion { m_from = ItemOf(from), m_to = ItemOf(to), m_cookTime = seconds };
    }

    /// <summary>The recipes of the vanilla things the mod's items and pieces stand beside.</summary>
    private static void MakeRecipes()
    {
        Recipe("Hammer", null, 1, ("Wood", 3), ("Stone", 2));
        Recipe("Club", null, 1, ("Wood", 6));
        Recipe("StaffFireball", "piece_magetable", 2, ("YggdrasilWood", 20), ("SurtlingCore", 16), ("Eitr", 16));
        Recipe("StaffIceShards", "piece_magetable", 2, ("YggdrasilWood", 20), ("Eitr", 16), ("Iron", 4));
        Recipe("StaffSkeleton", "piece_magetable", 2, ("YggdrasilWood", 20), ("Eitr", 16), ("TrophyGreydwarf", 4));
        Recipe("CapeFeather", "piece_magetable", 1, ("Feathers", 10), ("Eitr", 20), ("Silver", 5));
        Recipe("TrinketBronzeHealth", "forge", 1, ("Bronze", 8), ("LeatherScraps", 4));
        Recipe("TrinketSilverDamage", "forge", 3, ("Silver", 8), ("WolfFang", 4));
        Recipe("SaddleLox", "forge", 2, ("LoxPelt", 5), ("BlackMetal", 10));
        Recipe("LoxPieUncooked", "piece_preptable", 1, ("BarleyFlour", 4), ("Cloudberry", 2), ("LoxMeat", 2));
        Recipe("BreadDough", "piece_preptable", 1, ("BarleyFlour", 10));
        Recipe("DeerStew", "piece_preptable", 1, ("Blueberries", 1), ("DeerMeat", 1), ("Mushroom", 1));
        Recipe("FishingBait", "piece_workbench", 1, ("Entrails", 1), ("Resin", 1));
    }

    private static void Recipe(string item, string station, int level, params (string item, int amount)[] cost)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = ItemOf(item);
        recipe.m_amount = item == "FishingBait" ? 20 : 1;
        recipe.m_craftingStation = Find(station)?.GetComponent<CraftingStation>();
        recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_minStationLevel = level;
        // The per-level amount is half the base, rounded down by integer division: 15 gives 7, and
        // 1 gives 0.
        recipe.m_resources = cost.Where(c => ItemOf(c.item) != null)
            .Select(c => new Piece.Requirement { m_resItem = ItemOf(c.item), m_amount = c.amount, m_amountPerLevel = c.amount / 2, m_recover = true })
            .ToArray();
        s_db.m_recipes.Add(recipe);
    }
}
