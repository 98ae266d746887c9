// Stand-in for Valheim's vanilla prefabs: the creatures and the player, each a blank body on a named skeleton.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Faction = Character.Faction;

public static partial class Vanilla
{
    /// <summary>The bones a body is built on, found by name once it is made.</summary>
    private sealed class Skeleton
    {
        public Transform Visual;
        public Transform Spine;
        public Transform Neck;
        public Transform Head;
        public Transform Eye;
        public Transform RightHand;
        public Transform LeftHand;
    }

    private static readonly Color Fur = new Color(0.45f, 0.38f, 0.3f);

    private static readonly string[] Emotes =
    {
        "wave", "cheer", "laugh", "flex", "bow", "kneel", "despair", "point", "toast", "thumbsup", "blowkiss", "headbang",
        "nonono", "challenge", "comehere", "shrug", "roar", "cower",
    };

    private static readonly string[] HeldEmotes = { "sit", "dance", "vibe", "rest", "relax" };

    private static void MakeCreatures()
    {
        // Tameable animals, each eating its own foods.
        Tame(Creature("Wolf", Faction.MountainMonsters, 80f, 1f, 1.5f, true, true, new[] { "Wolf_Attack1", "Wolf_Attack2", "Wolf_Attack3" },
            new[] { "RawMeat", "DeerMeat", "LoxMeat", "SerpentMeat" }, ("WolfPelt", 1, 2, 1f), ("WolfFang", 1, 1, 0.5f), ("TrophyWolf", 1, 1, 0.1f)), 1800f);
        Tame(Creature("Boar", Faction.ForestMonsters, 10f, 0.8f, 1.1f, true, true, new[] { "boar_base_attack" },
            new[] { "Raspberry", "Blueberries", "Mushroom" }, ("RawMeat", 1, 1, 1f), ("LeatherScraps", 1, 1, 1f), ("TrophyBoar", 1, 1, 0.15f)), 1800f);
        Saddle(Tame(Creature("Lox", Faction.PlainsMonsters, 1000f, 2.8f, 4f, true, true, new[] { "lox_bite", "lox_stomp" },
            new[] { "Cloudberry", "Barley" }, ("LoxMeat", 4, 6, 1f), ("LoxPelt", 2, 3, 1f), ("TrophyLox", 1, 1, 0.1f)), 3000f), "SaddleLox");
        Saddle(Tame(Creature("Asksvin", Faction.Demon, 700f, 1.8f, 3f, true, true, new[] { "Asksvin_Bite" },
            new[] { "Vineberry" }, ("AsksvinMeat", 2, 3, 1f), ("AskHide", 1, 2, 1f), ("TrophyAsksvin", 1, 1, 0.1f)), 2000f), "SaddleAsksvin");
        Saddle(Tame(Creature("Moose", Faction.MountainMonsters, 900f, 2.4f, 3f, true, true, new[] { "moose_horns" },
            new[] { "Cloudberry" }, ("MooseHide", 2, 3, 1f), ("MooseSinew", 1, 2, 1f)), 2400f), "SaddleMoose");
        // The Lox tramples what it runs through: a run-hit area it switches on while it runs.
        Transform trample = Child(Find("Lox").transform, "RunDamage", Vector3.zero);
        trample.gameObject.SetActive(false);
        Aoe runHit = trample.gameObject.AddComponent<Aoe>();
        (runHit.m_radius, runHit.m_ttl, runHit.m_hitInterval, runHit.m_damage.m_blunt) = (1.5f, 0f, 0.5f, 30f);
        Find("Lox").AddComponent<MovementDamage>().m_runDamageObject = trample.gameObject;
        Tame(Creature("Hen", Faction.AnimalsVeg, 20f, 0.5f, 0.5f, false, true, new string[0],
            new[] { "Barley" }, ("ChickenMeat", 1, 1, 1f), ("Feathers", 1, 2, 1f)), 600f);
        // A cub grows into a wolf: tame, but not yet a companion.
        Tame(Creature("Wolf_cub", Faction.MountainMonsters, 40f, 0.5f, 0.8f, false, true, new string[0],
            new[] { "RawMeat" }), 1f).AddComponent<Growup>();

        // Creatures the mod makes tameable or rides itself.
        Creature("Bjorn", Faction.ForestMonsters, 400f, 1.8f, 2.4f, true, true, new[] { "bjorn_claw" },
            new string[0], ("BjornHide", 2, 3, 1f), ("TrophyBjorn", 1, 1, 0.1f));
        Creature("Unbjorn", Faction.PlainsMonsters, 800f, 2f, 2.6f, true, true, new[] { "bjorn_claw" },
            new string[0], ("BjornHide", 2, 3, 1f), ("RottenMeat", 1, 2, 0.5f), ("TrophyBjornUndead", 1, 1, 0.1f));
        Creature("Serpent", Faction.SeaMonsters, 800f, 1.5f, 8f, true, true, new[] { "Serpent_attack" },
            new string[0], ("SerpentMeat", 2, 3, 1f), ("SerpentScale", 4, 6, 1f), ("TrophySerpent", 1, 1, 0.33f));
        Creature("Seal", Faction.AnimalsVeg, 60f, 0.7f, 1.6f, false, false, new string[0], new string[0], ("RawMeat", 1, 2, 1f));
        Creature("Seal_Pup", Faction.AnimalsVeg, 20f, 0.35f, 0.8f, false, false, new string[0], new string[0]).AddComponent<Growup>();

        // The Surtling, with its flames (plain, blue and purple) and the warmth around it.
        GameObject surtling = Creature("Surtling", Faction.Demon, 20f, 1f, 0.8f, true, true, new[] { "imp_fireball_attack" },
            new string[0], ("Coal", 1, 2, 1f), ("SurtlingCore", 1, 1, 0.75f), ("TrophySurtling", 1, 1, 0.05f));
        Transform flames = Particles(surtling.transform.Find("Visual"), "flames", Fire, 5f, true).transform;
        Particles(flames, "flames_world", Fire, 5f, true);
        Particles(flames, "flames_world_BLUE", new Color(0.3f, 0.5f, 1f), 5f, true).gameObject.SetActive(false);
        Particles(flames, "flames_world_Purple", Violet, 5f, true).gameObject.SetActive(false);
        Glow(surtling.transform, Fire, 6f, 1.5f);
        Child(surtling.transform, "FireWarmth", Vector3.zero);

        // The crowd of a rave.
        Creature("Greydwarf", Faction.ForestMonsters, 40f, 1.5f, 0.6f, true, true, new[] { "Greydwarf_attack", "Greydwarf_throw" },
            new string[0], ("Wood", 1, 1, 0.5f), ("Stone", 1, 1, 0.5f), ("Resin", 1, 1, 0.5f), ("GreydwarfEye", 1, 1, 0.5f), ("TrophyGreydwarf", 1, 1, 0.05f));
        Creature("JotunWarrior", Faction.MountainMonsters, 1500f, 4f, 1.5f, true, true, new[] { "JotunWarrior_swing" }, new string[0]);
        Creature("Elaking", Faction.PlainsMonsters, 1200f, 3f, 4f, true, true, new[] { "Elaking_jump" }, new string[0]);
        Creature("TrollFrost", Faction.MountainMonsters, 1600f, 5f, 2f, true, true, new[] { "TrollFrost_punch" }, new string[0], ("TrophyFrostTroll", 1, 1, 0.5f));
        Creature("JotunWitch", Faction.MountainMonsters, 900f, 3f, 1f, true, true, new[] { "JotunWitch_spin" }, new string[0]);

        // Something drops the rotten meat the rotten pie is made of: the sunken crypts' chests.
        GameObject chest = Prefab("TreasureChest_sunkencrypt", "piece");
        Container loot = chest.AddComponent<Container>();
        loot.m_name = "$piece_chest";
        loot.m_defaultItems = Table(("RottenMeat", 1, 3, 1f), ("Entrails", 1, 3, 1f), ("Bloodbag", 1, 2, 0.5f), ("Iron", 1, 2, 0.3f));
        Model(chest.transform, "model", new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f), Fur);
    }

    /// <summary>
    /// A creature: networked body with collider and animation sync, a Character (a Humanoid if it fights
    /// with items), its brain (a MonsterAI, or an AnimalAI that only flees), its drops, and a blank skinned
    /// body on a named skeleton under "Visual".
    /// </summary>
    private static GameObject Creature(string name, Faction faction, float health, float height, float length, bool humanoid, bool monster,
        string[] attacks, string[] foods, params (string item, int min, int max, float chance)[] drops)
    {
        GameObject go = Prefab(name, "character");
        go.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = Mathf.Min(height, length) * 0.4f;
        capsule.height = Mathf.Max(height, length);
        capsule.center = new Vector3(0f, height * 0.5f, 0f);
        capsule.direction = length > height ? 2 : 1;

        Skeleton bones = Body(go, height, length, humanoid && height > length, Fur,
            attacks.Select(a => ItemOf(a)?.m_itemData.m_shared.m_attack.m_attackAnimation).Where(a => !string.IsNullOrEmpty(a)));

        Character character = humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_faction = faction;
        character.m_health = health;
        // Walk and run speeds follow from body length here rather than from per-creature values as
        // in the game's prefabs. For example, a Lox of length 4 walks at 2 + 4 = 6 and runs at 4 +
        // 2·4 = 12.
        character.m_speed = 2f + length;
        character.m_runSpeed = 4f + 2f * length;
        character.m_head = bones.Head;
        character.m_eye = bones.Eye;
        character.m_hitEffects = Effects("vfx_hitsparks");
        character.m_deathEffects = Effects("vfx_corpse_destruction_small");
        if (character is Humanoid fighter)
        {
            fighter.m_defaultItems = attacks.Select(Find).Where(a => a != null).ToArray();
            fighter.m_consumeItemEffects = Effects("sfx_eat");
        }

        if (monster)
        {
            MonsterAI ai = go.AddComponent<MonsterAI>();
            ai.m_enableHuntPlayer = faction != Faction.AnimalsVeg;
            ai.m_consumeItems = foods.Select(ItemOf).Where(f => f != null).ToList();
        }
        else
        {
            go.AddComponent<AnimalAI>();
        }

        CharacterDrop characterDrop = go.AddComponent<CharacterDrop>();
        characterDrop.m_drops = drops.Where(d => Find(d.item) != null).Select(d => new CharacterDrop.Drop
        {
            m_prefab = Find(d.item),
            m_amountMin = d.min,
            m_amountMax = d.max,
            m_chance = d.chance,
        }).ToList();
        return go;
    }

    /// <summary>A tameable animal: the wolf's taming effects, its taming time, fed for a while after a meal.</summary>
    private static GameObject Tame(GameObject creature, float tamingTime)
    {
        Tameable tameable = creature.AddComponent<Tameable>();
        tameable.m_tamingTime = tamingTime;
        tameable.m_fedDuration = 600f;
        tameable.m_commandable = true;
        tameable.m_petEffect = Effects("vfx_creature_love", "sfx_wolf_love");
        tameable.m_tamedEffect = Effects("fx_creature_tamed");
        tameable.m_sootheEffect = Effects("vfx_creature_soothed", "sfx_eat");
        return creature;
    }

    /// <summary>
    /// A mount's saddle: a Sadle on an inactive "saddle" child (shown once saddled), with the rider's attach
    /// point, and a skinned mesh on the mount's own bones: the seat on the spine, the bridle on the head.
    /// </summary>
    private static void Saddle(GameObject creature, string saddleItem)
    {
        Tameable tameable = creature.GetComponent<Tameable>();
        Character character = creature.GetComponent<Character>();
        CapsuleCollider capsule = creature.GetComponent<CapsuleCollider>();
        float height = capsule.center.y * 2f;

        Transform saddle = Child(creature.transform, "saddle", Vector3.zero);
        saddle.gameObject.SetActive(false);
        Sadle sadle = saddle.gameObject.AddComponent<Sadle>();
        sadle.m_hoverText = "$hud_saddle";
        sadle.m_attachPoint = Child(saddle, "attach", new Vector3(0f, height * 1.05f, 0f));
        sadle.m_mountIcon = Icon(creature.name + "_mount");
        sadle.m_drownEffects = Effects("vfx_WaterImpact_VikingShip");

        Transform spine = creature.transform.Find("Visual/Armature/Root/Hips/Spine");
        Transform neck = character.m_head.parent;
        Transform head = character.m_head;
        Transform skin = Child(saddle, "saddle_mesh", Vector3.zero);
        Transform[] bones = { spine, neck, head };
        Vector3 seat = creature.transform.InverseTransformPoint(spine.position) + new Vector3(0f, height * 0.1f, 0f);
        Vector3 bridle = creature.transform.InverseTransformPoint(head.position);
        SkinnedMeshRenderer renderer = Skin(skin, "SaddleMesh", bones,
            Corners(seat, new Vector3(height * 0.5f, height * 0.1f, height * 0.4f)).Concat(Corners(bridle, Vector3.one * height * 0.15f)).ToArray(),
            v => v < 8 ? 0 : 2, new Color(0.4f, 0.28f, 0.18f));
        renderer.rootBone = spine;

        tameable.m_saddle = sadle;
        tameable.m_saddleItem = ItemOf(saddleItem);
        tameable.m_dropSaddleOffset = new Vector3(0f, height, 0f);
    }

    /// <summary>
    /// The blank body: "Visual" holds the animator (with the given attack triggers), the level scaler and the
    /// armature: Root/Hips/Spine/Spine1/Neck/Head with its eyes; a biped has arms and legs under the spine
    /// and hips. A skinned box body is weighted to the spine and head.
    /// </summary>
    private static Skeleton Body(GameObject go, float height, float length, bool biped, Color color, IEnumerable<string> triggers)
    {
        Skeleton skeleton = new Skeleton();
        skeleton.Visual = Child(go.transform, "Visual", Vector3.zero);
        Animator animator = skeleton.Visual.gameObject.AddComponent<Animator>();
        animator.runtimeAnimatorController = Controller(go.name, triggers, new string[0]);
        LevelEffects levels = skeleton.Visual.gameObject.AddComponent<LevelEffects>();
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });

        Transform root = Child(Child(skeleton.Visual, "Armature", Vector3.zero), "Root", Vector3.zero);
        float forward = biped ? 0f : length * 0.25f;
        Transform hips = Child(root, "Hips", new Vector3(0f, height * (biped ? 0.5f : 0.6f), biped ? 0f : -length * 0.25f));
        skeleton.Spine = Child(hips, "Spine", new Vector3(0f, biped ? height * 0.15f : 0f, forward));
        Transform spine1 = Child(skeleton.Spine, "Spine1", new Vector3(0f, biped ? height * 0.15f : 0f, forward));
        skeleton.Neck = Child(spine1, "Neck", new Vector3(0f, height * (biped ? 0.1f : 0.15f), biped ? 0f : length * 0.1f));
        skeleton.Head = Child(skeleton.Neck, "Head", new Vector3(0f, height * 0.08f, biped ? 0f : length * 0.1f));
        float eyeSpacing = Mathf.Max(0.04f, height * 0.05f);
        Child(skeleton.Head, "Eye_L", new Vector3(-eyeSpacing, height * 0.03f, height * 0.06f));
        Child(skeleton.Head, "Eye_R", new Vector3(eyeSpacing, height * 0.03f, height * 0.06f));
        Child(skeleton.Head, "Jaw", new Vector3(0f, -height * 0.03f, height * 0.05f));
        skeleton.Eye = Child(skeleton.Head, "EyePos", new Vector3(0f, height * 0.03f, height * 0.05f));
        if (biped)
        {
            float shoulder = height * 0.15f;
            skeleton.LeftHand = Limb(spine1, "Left", new Vector3(-shoulder, height * 0.08f, 0f), new Vector3(0f, -height * 0.3f, 0f));
            skeleton.RightHand = Limb(spine1, "Right", new Vector3(shoulder, height * 0.08f, 0f), new Vector3(0f, -height * 0.3f, 0f));
            Child(Child(hips, "LeftUpLeg", new Vector3(-shoulder * 0.6f, 0f, 0f)), "LeftFoot", new Vector3(0f, -height * 0.45f, 0f));
            Child(Child(hips, "RightUpLeg", new Vector3(shoulder * 0.6f, 0f, 0f)), "RightFoot", new Vector3(0f, -height * 0.45f, 0f));
        }
        else
        {
            Child(hips, "Tail", new Vector3(0f, 0f, -length * 0.2f));
        }

        Transform[] bones = root.GetComponentsInChildren<Transform>(true).ToArray();
        int spineIndex = System.Array.IndexOf(bones, skeleton.Spine);
        int headIndex = System.Array.IndexOf(bones, skeleton.Head);
        Vector3 bodyCenter = go.transform.InverseTransformPoint(skeleton.Spine.position);
        Vector3 headCenter = go.transform.InverseTransformPoint(skeleton.Head.position);
        Vector3 bodySize = biped ? new Vector3(height * 0.35f, height * 0.6f, height * 0.25f) : new Vector3(length * 0.35f, height * 0.45f, length * 0.8f);
        SkinnedMeshRenderer body = Skin(Child(skeleton.Visual, "body", Vector3.zero), go.name + "_body", bones,
            Corners(bodyCenter, bodySize).Concat(Corners(headCenter, Vector3.one * Mathf.Max(0.1f, height * 0.2f))).ToArray(),
            v => v < 8 ? spineIndex : headIndex, color);
        body.rootBone = hips;
        return skeleton;
    }

    /// <summary>An arm: shoulder, upper arm and hand on one side; returns the hand.</summary>
    private static Transform Limb(Transform spine, string side, Vector3 shoulder, Vector3 hand)
    {
        Transform top = Child(spine, side + "Shoulder", shoulder);
        Transform arm = Child(top, side + "Arm", new Vector3(shoulder.x, 0f, 0f));
        return Child(arm, side + "Hand", hand);
    }

    /// <summary>A skinned box mesh on those bones: each vertex wholly on the bone <paramref name="boneOf"/> gives it.</summary>
    private static SkinnedMeshRenderer Skin(Transform on, string name, Transform[] bones, Vector3[] vertices, System.Func<int, int> boneOf, Color color)
    {
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = Enumerable.Range(0, vertices.Length / 8).SelectMany(box => BoxTriangles.Select(i => i + box * 8)).ToArray();
        mesh.boneWeights = Enumerable.Range(0, vertices.Length).Select(v => new BoneWeight { boneIndex0 = boneOf(v), weight0 = 1f }).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * on.localToWorldMatrix).ToArray();
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        SkinnedMeshRenderer renderer = on.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.localBounds = mesh.bounds;
        renderer.sharedMaterial = Mat(name, color, default(Color), "Custom/Creature");
        return renderer;
    }

    /// <summary>An animator controller: movement floats and flags, the attack triggers, and the player's emotes when given.</summary>
    private static RuntimeAnimatorController Controller(string name, IEnumerable<string> triggers, IEnumerable<string> emotes)
    {
        List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        foreach (string f in new[] { "forward_speed", "sideway_speed", "turn_speed" })
        {
            parameters.Add(new AnimatorControllerParameter { name = f, type = AnimatorControllerParameterType.Float });
        }
        foreach (string b in new[] { "inWater", "onGround", "encumbered", "flying", "sleeping", "alert", "blocking", "crouching", "attach_chair" })
        {
            parameters.Add(new AnimatorControllerParameter { name = b, type = AnimatorControllerParameterType.Bool });
        }
        List<string> triggerNames = triggers.Concat(new[] { "stagger", "eat", "equipping", "emote_stop" }).Distinct().ToList();
        foreach (string t in triggerNames)
        {
            parameters.Add(new AnimatorControllerParameter { name = t, type = AnimatorControllerParameterType.Trigger });
        }
        foreach (string e in emotes)
        {
            bool held = HeldEmotes.Contains(e);
            parameters.Add(new AnimatorControllerParameter { name = "emote_" + e, type = held ? AnimatorControllerParameterType.Bool : AnimatorControllerParameterType.Trigger });
        }
        string[] states = new[] { "Movement" }.Concat(triggerNames).Concat(emotes.Select(e => "emote_" + e)).ToArray();
        // The controller holds only parameter names and empty clips named after its states. The
        // game's controllers carry real animations and the transitions between them.
        return new RuntimeAnimatorController
        {
            name = name + "_controller",
            m_parameters = parameters.ToArray(),
            m_states = states.Select(s => "Base Layer." + s).ToArray(),
            animationClips = states.Select(s => new AnimationClip { name = s }).ToArray(),
        };
    }

    /// <summary>
    /// The player: a networked humanoid body with skills, equipment in the right hand, a capsule, and an
    /// animator whose controller has the weapons' attacks and every emote. The game spawns it.
    /// </summary>
    private static void MakePlayer()
    {
        GameObject go = Prefab("Player", "character");
        go.GetComponent<ZNetView>().m_persistent = false;
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.85f;
        capsule.center = new Vector3(0f, 0.925f, 0f);

        string[] attacks = new[] { "PlayerUnarmed", "Club", "StaffFireball", "StaffIceShards", "StaffSkeleton" }
            .Select(ItemOf).SelectMany(i => new[] { i.m_itemData.m_shared.m_attack, i.m_itemData.m_shared.m_secondaryAttack })
            .Where(a => !string.IsNullOrEmpty(a.m_attackAnimation))
            .SelectMany(a => a.m_attackChainLevels > 1
                ? Enumerable.Range(0, a.m_attackChainLevels).Select(i => a.m_attackAnimation + i)
                : new[] { a.m_attackAnimation }).ToArray();
        Skeleton bones = Body(go, 1.85f, 0.5f, true, new Color(0.85f, 0.7f, 0.6f), new string[0]);
        bones.Visual.GetComponent<Animator>().runtimeAnimatorController = Controller("Player", attacks, Emotes.Concat(HeldEmotes));
        Object.DestroyImmediate(bones.Visual.GetComponent<LevelEffects>());

        go.AddComponent<VisEquipment>().m_rightHand = bones.RightHand;
        go.AddComponent<Skills>();
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Faction.Players;
        player.m_health = 25f;
        player.m_speed = 4f;
        player.m_runSpeed = 7f;
        player.m_head = bones.Head;
        player.m_eye = bones.Eye;
        player.m_hitEffects = Effects("vfx_hitsparks");
        player.m_consumeItemEffects = Effects("sfx_eat");
        player.m_unarmedWeapon = ItemOf("PlayerUnarmed");
        player.m_maxStamina = player.m_baseStamina;
        player.m_maxEitr = 0f;

        Game game = s_scene.GetComponent<Game>();
        if (game != null)
        {
            game.m_playerPrefab = go;
        }
    }

    /// <summary>A drop table of items by name, with stack sizes and weights.</summary>
    private static DropTable Table(params (string item, int min, int max, float weight)[] drops)
    {
        DropTable table = new DropTable { m_dropMin = 1, m_dropMax = drops.Length };
        foreach ((string item, int min, int max, float weight) in drops)
        {
            if (Find(item) != null)
            {
                table.m_drops.Add(new DropTable.DropData { m_item = Find(item), m_stackMin = min, m_stackMax = max, m_weight = weight });
            }
        }
        return table;
    }
}
