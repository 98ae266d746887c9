// Stand-in for Valheim's vanilla prefabs: the visual and sound effects, projectiles, areas and status effects.
using UnityEngine;

public static partial class Vanilla
{
    private static readonly Color Violet = new Color(0.6f, 0.4f, 1f);
    private static readonly Color Fire = new Color(1f, 0.5f, 0.1f);
    private static readonly Color Ice = new Color(0.6f, 0.85f, 1f);
    private static readonly Color Poison = new Color(0.4f, 0.8f, 0.2f);
    private static readonly Color Dust = new Color(0.6f, 0.55f, 0.5f);
    private static readonly Color Water = new Color(0.3f, 0.5f, 0.8f);
    private static readonly Color Heal = new Color(0.5f, 1f, 0.5f);

    private static void MakeEffects()
    {
        Vfx("vfx_spawn_small", Violet, 2f, true);
        Vfx("vfx_spawn", Violet, 3f, true);
        Vfx("vfx_spawn_large", Violet, 4f, true);
        Vfx("vfx_skilllevelup", new Color(1f, 0.9f, 0.5f), 3f, true);
        Vfx("vfx_poisonarrow_hit", Poison, 2f);
        Vfx("vfx_BombBlob_explode_poison", Poison, 4f);
        Vfx("vfx_corpse_destruction_small", Dust, 2f);
        Vfx("vfx_RockDestroyed", Dust, 3f);
        Vfx("vfx_RockDestroyed_large", Dust, 4f);
        Vfx("vfx_lox_groundslam", Dust, 3f);
        Vfx("vfx_gdking_stomp", Heal, 3f);
        Vfx("vfx_WaterImpact_VikingShip", Water, 3f);
        Vfx("vfx_creature_love", new Color(1f, 0.4f, 0.6f), 2f);
        Vfx("vfx_creature_soothed", new Color(1f, 0.7f, 0.8f), 2f);
        Vfx("vfx_clubhit", Dust, 1f);
        Vfx("vfx_hitsparks", new Color(1f, 0.9f, 0.6f), 1f);
        Vfx("vfx_fireball_hit", Fire, 2f, true);
        Vfx("vfx_iceshard_hit", Ice, 1f);
        Vfx("vfx_adrenaline_full", new Color(1f, 0.3f, 0.2f), 2f, true);
        Vfx("vfx_destroyed", Dust, 2f);
        Sfx("sfx_levelup", 2f);
        Sfx("sfx_seal_idle", 1.5f);
        Sfx("sfx_wolf_love", 1f);
        Sfx("sfx_creature_tamed", 2f);
        Sfx("sfx_club_hit", 0.5f);
        Sfx("sfx_club_swing", 0.5f);
        Sfx("sfx_fireball_hit", 1f);
        Sfx("sfx_adrenaline_full", 1.5f);
        Sfx("sfx_eat", 1f);
        Sfx("sfx_wood_destroyed", 1f);
        Fx("fx_creature_tamed", new Color(1f, 0.4f, 0.6f), 3f);
        Fx("fx_frozenking_punch_aoe", Ice, 2f);
        Fx("fx_eikthyr_forwardshockwave", new Color(0.6f, 0.8f, 1f), 2f);
        Fx("fx_WaterImpact_Big", Water, 3f);
        Fx("fx_swing_trail", Dust, 0.5f);

        // The steam over fresh food loops for as long as the food is there.
        GameObject steam = Prefab("fx_FoodSteam", "effect", true, false);
        Particles(steam.transform, "steam", new Color(1f, 1f, 1f, 0.4f), 5f, true);

        Projectile("staff_fireball_projectile", Fire, 5f, 0f, "vfx_fireball_hit", "sfx_fireball_hit");
        Projectile("staff_iceshard_projectile", Ice, 2f, 0f, "vfx_iceshard_hit");
        Projectile("Imp_fireball_projectile", Fire, 4f, 1f, "vfx_fireball_hit", "sfx_fireball_hit");
        Projectile("Greydwarf_throw_projectile", Dust, 4f, 9.81f, "vfx_RockDestroyed");

        // The shaman's healing cloud: an area that hits friends, over and over, with a looping cloud.
        Aoe heal = Area("shaman_heal_aoe", Heal, 6f, 10f, default(HitData.DamageTypes));
        heal.m_hitEnemy = false;
        heal.m_hitFriendly = true;

        // The fenring's flame breath, with its flames on a child of their own; it spares the breather's friends.
        Area("Fenring_attack_flames_aoe", Fire, 3f, 1f, new HitData.DamageTypes { m_fire = 30f, m_slash = 10f }).m_hitFriendly = false;
    }

    /// <summary>
    /// Unlike the game's effect prefabs, which carry their own particle art, each one here is only
    /// a particle system tinted with the given color, with an optional light, and its
    /// TimedDestruction removes it after the given seconds.
    /// </summary>
    private static GameObject Vfx(string name, Color color, float seconds, bool light = false)
    {
        GameObject go = Prefab(name, "effect", true, false);
        Particles(go.transform, "particles", color, seconds, false);
        if (light)
        {
            Glow(go.transform, color, 6f, 1.5f);
        }
        Expire(go, seconds);
        return go;
    }

    private static GameObject Sfx(string name, float seconds)
    {
        GameObject go = Prefab(name, "effect", true, false);
        Sound(go, seconds);
        Expire(go, seconds);
        return go;
    }

    /// <summary>An effect with both: particles and a sound.</summary>
    private static GameObject Fx(string name, Color color, float seconds)
    {
        GameObject go = Vfx(name, color, seconds);
        Sound(Child(go.transform, "sfx", Vector3.zero).gameObject, seconds);
        return go;
    }

    private static void Expire(GameObject go, float seconds)
    {
        TimedDestruction timed = go.AddComponent<TimedDestruction>();
        timed.m_timeout = seconds;
        timed.m_triggerOnAwake = true;
    }

    private static Projectile Projectile(string name, Color color, float ttl, float gravity, params string[] hitEffects)
    {
        // The game's projectiles each have their own model and size, but every one here is the
        // same 0.3-scale ball with a 0.2 collider radius, tinted by color.
        GameObject go = Prefab(name, "Default", true, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<SphereCollider>().radius = 0.2f;
        Projectile projectile = go.AddComponent<Projectile>();
        projectile.m_ttl = ttl;
        projectile.m_gravity = gravity;
        projectile.m_hitEffects = Effects(hitEffects);
        projectile.m_hitWaterEffects = Effects("vfx_WaterImpact_VikingShip");
        Model(go.transform, "ball", Vector3.zero, Vector3.one * 0.3f, color, color);
        Particles(go.transform, "trail", color, ttl, true);
        Glow(go.transform, color, 5f, 1.5f);
        return projectile;
    }

    /// <summary>An area of effect: its damage in a radius for a while, with a looping particle cloud.</summary>
    private static Aoe Area(string name, Color color, float radius, float ttl, HitData.DamageTypes damage)
    {
        GameObject go = Prefab(name, "effect", true, false);
        Aoe aoe = go.AddComponent<Aoe>();
        aoe.m_radius = radius;
        aoe.m_ttl = ttl;
        aoe.m_damage = damage;
        Particles(go.transform, name.StartsWith("Fenring") ? "vfx_fenring_flames" : "cloud", color, Mathf.Min(ttl, 5f), true);
        Glow(go.transform, color, radius * 2f, 1f);
        Expire(go, ttl);
        return aoe;
    }

    /// <summary>The status effects the game holds, by name, each with its icon.</summary>
    private static void MakeStatusEffects()
    {
        Effect<StatusEffect>("Rested", "$se_rested_name", 480f, "$se_rested");
        Effect<StatusEffect>("Poison", "$se_poison_name", 10f, "$se_poison");
        Effect<StatusEffect>("Burning", "$se_burning_name", 5f, "$se_burning");
        Effect<StatusEffect>("Wet", "$se_wet_name", 120f, "$se_wet");
        Effect<StatusEffect>("SlowFall", "$se_slowfall_name", 0f, "$se_slowfall");
        Effect<StatusEffect>("TrinketBronzeHealth", "$se_trinketbronzehealth_name", 0f, "$se_trinketbronzehealth");
        Effect<StatusEffect>("TrinketSilverDamage", "$se_trinketsilverdamage_name", 0f, "$se_trinketsilverdamage");
        foreach (string trinket in new[] { "Adrenaline_BronzeHealth", "Adrenaline_SilverDamage" })
        {
            StatusEffect rush = Effect<StatusEffect>(trinket, "$se_adrenaline_name", 20f, "$se_adrenaline");
            rush.m_startEffects = Effects("vfx_adrenaline_full", "sfx_adrenaline_full");
        }
        // The Wisplight's light ball, with the ember and spark systems its glow is made of.
        GameObject ball = Prefab("demister_ball", "effect", true, false);
        ball.AddComponent<Demister>();
        ball.AddComponent<ZSyncTransform>();
        Model(ball.transform, "ball", Vector3.zero, Vector3.one * 0.2f, Color.white, new Color(0.8f, 0.9f, 1f));
        Glow(ball.transform, new Color(0.8f, 0.9f, 1f), 8f, 1f);
        Particles(ball.transform, "embers", new Color(0.7f, 0.85f, 1f), 5f, true);
        Particles(ball.transform, "sparcs_front", new Color(0.9f, 0.95f, 1f), 5f, true);
        Particles(ball.transform, "mist_clear", new Color(1f, 1f, 1f, 0.2f), 5f, true);
        Effect<SE_Demister>("Demister", "$se_demister_name", 0f, "$se_demister").m_ballPrefab = ball;
    }

    private static T Effect<T>(string name, string token, float ttl, string tooltip) where T : StatusEffect
    {
        T effect = ScriptableObject.CreateInstance<T>();
        effect.name = name;
        effect.m_name = token;
        effect.m_tooltip = tooltip;
        effect.m_ttl = ttl;
        effect.m_icon = Icon(name);
        s_db.m_StatusEffects.Add(effect);
        return effect;
    }
}
