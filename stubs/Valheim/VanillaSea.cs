// Stand-in for Valheim's vanilla prefabs: the sea: fishing rod and float, a fish, the Karve, the Leviathan, the harpoon.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using AnimationState = ItemDrop.ItemData.AnimationState;

public static partial class Vanilla
{
    private static void MakeSea()
    {
        // The float the rod casts, and the rod that casts it with bait.
        GameObject bobber = Prefab("FishingFloat", "effect", true, false);
        bobber.AddComponent<Rigidbody>();
        bobber.AddComponent<FishingFloat>().m_lineBreakEffect = Effects("vfx_WaterImpact_VikingShip");
        Model(bobber.transform, "float", Vector3.zero, Vector3.one * 0.15f, new Color(0.9f, 0.2f, 0.1f));
        ItemDrop rod = Item("FishingRod", ItemType.TwoHandedWeapon, 1, 2f, Grey);
        Weapon(rod, AnimationState.FishingRod, Skills.SkillType.Fishing, default(HitData.DamageTypes), Aimed(Shoot("throw_fishing", "FishingFloat", 0f, 12f)), new Attack());
        rod.m_itemData.m_shared.m_ammoType = "$item_fishingbait";
        Find("Fish1").AddComponent<Fish>().m_name = "$animal_fish1";

        // The Abyssal Harpoon: its thrown head carries the Harpooned effect.
        StatusEffect harpooned = Effect<SE_Harpooned>("Harpooned", "$se_harpooned_name", 0f, "$se_harpooned");
        Projectile head = Projectile("spear_chitin_projectile", Grey, 3f, 2f, "vfx_hitsparks");
        head.m_statusEffectHash = harpooned.NameHash();
        ItemDrop harpoon = Item("SpearChitin", ItemType.OneHandedWeapon, 1, 1.5f, Grey);
        Weapon(harpoon, AnimationState.OneHanded, Skills.SkillType.None, new HitData.DamageTypes { m_pierce = 20f },
            Aimed(Shoot("spear_throw", "spear_chitin_projectile", 0f, 25f)), new Attack());
        harpoon.m_itemData.m_shared.m_attackStatusEffect = harpooned;
        // The Serpent swims fast with its back out of the water, and keeps to the sea.
        Character serpent = Find("Serpent").GetComponent<Character>();
        serpent.GetComponent<MonsterAI>().m_avoidLand = true;
        serpent.m_swimSpeed = 8f;
        serpent.m_swimDepth = 0.5f;

        // A boat with a deck to stand on.
        GameObject karve = Prefab("Karve", "vehicle");
        karve.AddComponent<Rigidbody>().mass = 1000f;
        karve.AddComponent<BoxCollider>().size = new Vector3(2.5f, 1f, 8f);
        karve.AddComponent<Ship>();
        Child(karve.transform, "helm", new Vector3(0f, 0.5f, -3.5f)).gameObject.AddComponent<ShipControlls>();
        Model(karve.transform, "hull", Vector3.zero, new Vector3(2.5f, 1f, 8f), Fur);

        // The Leviathan: a rock on a sea creature's back, mined area by area.
        GameObject leviathan = Prefab("Leviathan", "static_solid");
        leviathan.AddComponent<Rigidbody>().isKinematic = true;
        leviathan.AddComponent<Leviathan>();
        MineRock rock = leviathan.AddComponent<MineRock>();
        rock.m_name = "$enemy_leviathan";
        rock.m_health = 50f;
        rock.m_dropItems = Table(("Chitin", 1, 2, 1f));
        rock.m_areaRoot = Child(leviathan.transform, "areas", Vector3.zero).gameObject;
        for (int i = 0; i < 4; i++)
        {
            Child(rock.m_areaRoot.transform, "area" + i, new Vector3(i * 2f - 3f, 1f, 0f)).gameObject.AddComponent<BoxCollider>().size = Vector3.one * 2f;
        }
        Model(leviathan.transform, "back", Vector3.up, new Vector3(8f, 2f, 3f), Grey);
    }

    /// <summary>A thrown attack that flies where it is aimed.</summary>
    private static Attack Aimed(Attack attack)
    {
        attack.m_projectileAccuracy = 0f;
        attack.m_projectileAccuracyMin = 0f;
        return attack;
    }
}
