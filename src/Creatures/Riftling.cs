using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Harvest;
using RiftMagic.Items;
using RiftMagic.Spells;
using RiftMagic.Visuals;
using UnityEngine;

namespace RiftMagic.Creatures
{
    /// <summary>
    /// The Riftling: a small rift elemental of the Ashlands, cloned from the Surtling and recoloured.
    /// It throws bolts of rift matter and blinks to open ground a few metres from its target.
    /// </summary>
    internal static class Riftling
    {
        internal const string PrefabName = "RM_Riftling";
        internal const string NameToken = "$riftmagic_enemy_riftling";

        private const string BaseCreature = "Surtling";             // Surtling
        private const string BaseAttack = "imp_fireball_attack";    // Surtling
        private const string BaseTrophy = "TrophySurtling";       // Surtling

        private const string AttackName = "RM_riftling_bolt_attack";
        private const string BoltName = "RM_riftling_bolt";
        private const string BoltHitName = "RM_riftling_bolt_hit";
        internal const string TrophyName = "RM_TrophyRiftling";

        private const string PoofRpc = "RM_RiftlingPoof";
        private const string BlinkPlayerRpc = "RM_RiftlingBlinkPlayer";

        private const float Scale = 1.3f;   // a little larger than a Surtling

        private static readonly Color BodyColor = new Color(0.32f, 0.12f, 0.52f);
        private static readonly Color BodyGlow = new Color(0.55f, 0.18f, 0.95f);
        private static readonly Color BoltColor = new Color(0.62f, 0.28f, 1.00f);

        // ===================================================================================

        internal static void Register()
        {
            // The bolt first, then the attack that owns it, then the critter.
            GameObject bolt = BuildBolt();
            // The attack is built from the bolt and the creature from the attack, so this order
            // cannot change.
            GameObject attack = BuildAttack(bolt);

            BuildTrophy();

            // The rift core drops from the critter's DropConfig, so it has to be registered first.
            Items.RiftCoreItem.EnsureRegistered();

            BuildCreature(attack);
        }

        /// <summary>
        /// The Surtling's own fireball, cloned and recoloured. Only what happens when it lands is ours.
        /// </summary>
        private static GameObject BuildBolt()
        {
            // The hit carrier must exist before the bolt so it can be set as the bolt's
            // spawn-on-hit.
            GameObject hit = StaffBuilder.MakeSpellCarrier<RiftlingBoltHit>(BoltHitName);

            // A failed clone stops the whole registration here, before anything else is added.
            GameObject bolt = PrefabManager.Instance.CreateClonedPrefab(BoltName, "Imp_fireball_projectile"); // Surtling's fireball
            if (bolt == null)
            {
                throw new System.InvalidOperationException("Could not clone the Surtling's fireball.");
            }

            StaffBuilder.Tint(bolt, BoltColor, emissionBoost: 1.2f);
            Recolour(bolt, BoltColor);

            Projectile projectile = bolt.GetComponent<Projectile>();
            if (projectile != null)
            {
                // Without a Projectile component the bolt keeps the Surtling's stock landing
                // behaviour.
                projectile.m_spawnOnHit = hit;
            }

            PrefabManager.Instance.AddPrefab(bolt);
            return bolt;
        }

        /// <summary>
        /// The Surtling's attack, cloned and given our bolt, our damage and our timing.
        /// </summary>
        private static GameObject BuildAttack(GameObject bolt)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(AttackName, BaseAttack);
            if (prefab == null)
            {
                throw new System.InvalidOperationException("Could not clone the Surtling's attack.");
            }

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_attack.m_attackProjectile = bolt;
            // A fresh DamageTypes drops all the Surtling's damage. Only blunt and lightning
            // remain, both from config.
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = RiftConfig.RiftlingBoltBlunt.Value,
                m_lightning = RiftConfig.RiftlingBoltLightning.Value,
            };
            // The attack interval is never below half a second. The AI uses the bolt from up to 14
            // m.
            shared.m_aiAttackInterval = Mathf.Max(0.5f, RiftConfig.RiftlingBoltInterval.Value);
            shared.m_aiAttackRange = 14f;

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            return prefab;
        }

        /// <summary>
        /// The Riftling's trophy, cloned from the Surtling's. Cloned rather than built, because a
        /// trophy is a full item with its own model, tooltip, station requirement and piece rules.
        /// </summary>
        private static void BuildTrophy()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(TrophyName, BaseTrophy);
            if (prefab == null)
            {
                // Unlike the bolt, attack and creature, a failed trophy clone does not stop
                // registration.
                return;
            }

            StaffBuilder.Tint(prefab, BodyColor, emissionBoost: 0.8f);

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$riftmagic_item_trophy_riftling";
            shared.m_description = "$riftmagic_item_trophy_riftling_desc";
            // The icon is rendered after the tint and renaming.
            IconMaker.RenderIcon(prefab, shared, true);

            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
        }

        private static void BuildCreature(GameObject attack)
        {
            CreatureConfig config = new CreatureConfig
            {
                Name = NameToken,

                DropConfigs = new[]
                {
                    new DropConfig { Item = RiftCoreItem.PrefabName, MinAmount = 1, MaxAmount = 1, Chance = 100f },
                    new DropConfig { Item = "SurtlingCore", MinAmount = 2, MaxAmount = 3, Chance = 100f },
                    new DropConfig { Item = "Eitr", MinAmount = 1, MaxAmount = 2, Chance = 50f },
                    new DropConfig { Item = TrophyName, Chance = 10f, LevelMultiplier = false },
                },

                SpawnConfigs = new[]
                {
                    new SpawnConfig
                    {
                        // Spawn chance is held to 0–100, the interval to at least 30 s, and at
                        // least one riftling may be alive. Riftlings spawn alone, at levels 1–3.
                        Name = "RM_Riftling_Ashlands",
                        Biome = Heightmap.Biome.AshLands,
                        SpawnChance = Mathf.Clamp(RiftConfig.RiftlingSpawnChance.Value, 0f, 100f),
                        SpawnInterval = Mathf.Max(30f, RiftConfig.RiftlingSpawnInterval.Value),
                        MaxSpawned = Mathf.Max(1, RiftConfig.RiftlingMaxSpawned.Value),
                        MinGroupSize = 1,
                        MaxGroupSize = 1,
                        MinLevel = 1,
                        MaxLevel = 3,
                        SpawnDistance = 30f,
                        GroundOffset = 1f,
                    },
                },
            };

            CustomCreature riftling = new CustomCreature(PrefabName, BaseCreature, config);
            GameObject prefab = riftling.Prefab;
            if (prefab == null)
            {
                throw new System.InvalidOperationException("Could not clone the Surtling.");
            }

            // This gives 1.3 times the Surtling's size on every axis.
            prefab.transform.localScale = Vector3.one * Scale;

            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            humanoid.m_name = NameToken;
            // Health is never below 1, whatever the config says.
            humanoid.m_health = Mathf.Max(1f, RiftConfig.RiftlingHealth.Value);
            humanoid.m_defaultItems = new[] { attack };
            // Emptying the random weapons leaves the bolt attack as the only weapon.
            humanoid.m_randomWeapon = new GameObject[0];

            Dress(prefab);

            // The blink: teleports him near his target every few seconds.
            prefab.AddComponent<RiftlingBlink>();

            // The creature is added only after all changes to its prefab are made.
            CreatureManager.Instance.AddCreature(riftling);

            Jotunn.Logger.LogInfo(
                $"Riftling registered: {humanoid.m_health} health, spawning in the Ashlands "
                + $"({RiftConfig.RiftlingSpawnChance.Value}% every {RiftConfig.RiftlingSpawnInterval.Value}s).");
        }

        /// <summary>
        /// The recolour: the body turns purple, the flames glow purple, and the warmth goes.
        /// </summary>
        private static void Dress(GameObject prefab)
        {
            SkinnedMeshRenderer[] skins = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer skin in skins)
            {
                // The materials are copied, because editing sharedMaterials in place would also
                // recolour the Surtling that shares them. Empty slots stay empty in the copies.
                Material[] materials = skin.sharedMaterials;
                Material[] copies = new Material[materials.Length];

                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }

                    Material copy = new Material(materials[i]) { name = materials[i].name + " (riftling)" };

                    if (copy.HasProperty("_Color"))
                    {
                        copy.SetColor("_Color", BodyColor);
                    }

                    if (copy.HasProperty("_EmissionColor"))
                    {
                        // The emission is the glow colour at 1.5 times strength.
                        copy.SetColor("_EmissionColor", BodyGlow * 1.5f);
                    }

                    copies[i] = copy;
                }

                skin.sharedMaterials = copies;
            }

            // Of the stock flame variants, only the purple one stays on.
            string[] deadFlames = { "flames_world", "flames_world_BLUE" };

            // Inactive children are included, so the purple flames are found and switched on even
            // when disabled.
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (System.Array.IndexOf(deadFlames, child.name) >= 0)
                {
                    child.gameObject.SetActive(false);
                    continue;
                }

                if (child.name == "flames_world_Purple")
                {
                    child.gameObject.SetActive(true);
                }
            }

            // And the flames themselves take on the body's glow.
            Transform flames = FindChild(prefab.transform, "flames");
            if (flames != null)
            {
                foreach (ParticleSystem particleSystem in flames.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particleSystem.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(BodyGlow);
                }
            }

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = BodyGlow;
            }

            Transform warmth = FindChild(prefab.transform, "FireWarmth");
            if (warmth != null)
            {
                // The warmth object is removed from the prefab itself, so no riftling spawned from
                // it carries one.
                Object.DestroyImmediate(warmth.gameObject);
            }
        }

        private static void Recolour(GameObject prefab, Color color)
        {
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = new ParticleSystem.MinMaxGradient(color);
            }

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = color;
            }
        }

        /// <summary>
        /// Searches depth-first, inactive children included. Returns the first child with that
        /// exact name, or null if none has it.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in all)
            {
                if (child.name == name)
                {
                    return child;
                }
            }

            return null;
        }

        internal static void RegisterRpcs()
        {
            // Before the network exists there is nothing to register with. The call has to come
            // again later.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                // Registering the same name twice throws ArgumentException. That exception is
                // swallowed so repeat calls do no harm.
                ZRoutedRpc.instance.Register<Vector3, Vector3>(PoofRpc, RPC_Poof);
                ZRoutedRpc.instance.Register<Vector3>(BlinkPlayerRpc, RPC_BlinkPlayer);
            }
            catch (System.ArgumentException)
            {
                // Already registered.
            }
        }

        /// <summary>
        /// Every client plays the spawn burst at both ends and draws the trail between them.
        /// </summary>
        private static void RPC_Poof(long sender, Vector3 from, Vector3 to)
        {
            // With no local player, nobody here would see the effects, so none are played.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            RiftEffects.PlayLocal("vfx_spawn_small", from);

            // A squared length under 0.01 means the ends are less than 0.1 m apart. The bolt hit
            // sends the same point twice to get a single burst.
            if ((to - from).sqrMagnitude < 0.01f)
            {
                return;   // a single burst, no blink
            }

            RiftEffects.PlayLocal("vfx_spawn_small", to);
            BlinkTrail.Spawn(from, to);
        }

        /// <summary>
        /// Tells every client to play a blink's effects; played locally when there is no network.
        /// </summary>
        internal static void BroadcastBlink(Vector3 from, Vector3 to)
        {
            if (ZRoutedRpc.instance != null)
            {
                // Everybody includes this client, so the effects are not also played locally here.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, PoofRpc, from, to);
            }
            else
            {
                // With no routed RPC, the effects play here only, with 0 as the sender.
                RPC_Poof(0L, from, to);
            }
        }

        /// <summary>
        /// Blinks a player struck by a bolt. Routed to whoever owns the player's ZDO; that client moves them.
        /// </summary>
        internal static void BlinkPlayer(Player player, Vector3 away)
        {
            if (player == null || player.m_nview == null || !player.m_nview.IsValid())
            {
                return;
            }

            long owner = player.m_nview.GetZDO().GetOwner();
            // An owner of zero means no client holds the player, so there is nobody to route to.
            if (owner == 0L)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(owner, BlinkPlayerRpc, away);
        }

        /// <summary>
        /// Moves the local player to an open spot nearby, unless they are dead, teleporting, attached
        /// or inside an interior.
        /// </summary>
        private static void RPC_BlinkPlayer(long sender, Vector3 away)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || player.IsAttached()
                || player.InInterior())
            {
                return;
            }

            // Without an eye transform, the line-of-sight check starts 1.6 m above the feet.
            Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;

            if (!RiftlingBlink.FindLanding(player.transform.position, eye,
                    RiftConfig.RiftlingBlinkPlayerMin.Value, RiftConfig.RiftlingBlinkPlayerMax.Value,
                    out Vector3 landing))
            {
                return;
            }

            Vector3 from = player.transform.position;

            player.transform.position = landing;
            if (player.m_body != null)
            {
                player.m_body.position = landing;
                player.m_body.linearVelocity = Vector3.zero;
            }

            // So the new height is not read as a fall.
            player.m_maxAirAltitude = landing.y;

            BroadcastBlink(from + Vector3.up, landing + Vector3.up);
        }
    }

    /// <summary>
    /// The Riftling's teleport, run by whoever owns it. Every few seconds, while it has a target within
    /// 40 metres, it moves to open ground a few metres from that target; if there is none, it stays.
    /// </summary>
    internal class RiftlingBlink : MonoBehaviour
    {
        // A few metres out from the target.
        private const float MinFromTarget = 5f;
        private const float MaxFromTarget = 9f;

        private static int _solidMask;

        private ZNetView _nview;
        private Character _character;
        private MonsterAI _ai;
        private float _timer;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();

            // A random first delay of 2–5 s stops riftlings spawned together from blinking in
            // step.
            _timer = UnityEngine.Random.Range(2f, 5f);
        }

        private void Update()
        {
            // Only the ZDO owner moves the riftling. Other clients see it through the synced
            // position.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _character == null
                || _character.IsDead() || _ai == null)
            {
                return;
            }

            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }

            float interval = Mathf.Max(1f, RiftConfig.RiftlingBlinkInterval.Value);
            // The timer is reset before the target checks, so with no target it waits a whole
            // interval before looking again. With an interval of 6 s, the next try comes 4.2–7.8 s
            // later.
            _timer = UnityEngine.Random.Range(interval * 0.7f, interval * 1.3f);

            Character target = _ai.GetTargetCreature();
            if (target == null || target.IsDead() || Vector3.Distance(target.transform.position, transform.position) > 40f)
            {
                return;
            }

            if (!FindLanding(target.transform.position, target.GetCenterPoint(), MinFromTarget, MaxFromTarget, out Vector3 landing))
            {
                return;   // nothing safe: just try again later, never materialise somewhere foolish
            }

            Vector3 from = transform.position;

            transform.position = landing;
            if (_character.m_body != null)
            {
                _character.m_body.position = landing;
                // Zeroing the velocity stops the old momentum from carrying it off the landing.
                _character.m_body.linearVelocity = Vector3.zero;
            }

            // The ZDO position is written straight away so other clients get the new spot without
            // waiting for the usual sync.
            _nview.GetZDO().SetPosition(landing);
            _ai.LookAt(target.GetCenterPoint());

            // The effects play 0.8 m above the feet, at both ends.
            Riftling.BroadcastBlink(from + Vector3.up * 0.8f, landing + Vector3.up * 0.8f);
        }

        /// <summary>
        /// Where a blink lands — a spot off `around` within [minDistance, maxDistance], with a floor to
        /// stand on, dry, and an open line to `lookFrom`. Shared by the monster's own teleport and the
        /// player's, which differ only in what counts as close.
        /// </summary>
        internal static bool FindLanding(Vector3 around, Vector3 lookFrom, float minDistance, float maxDistance,
                                         out Vector3 landing)
        {
            // The mask is built on the first call and cached; zero means it has not been built
            // yet.
            if (_solidMask == 0)
            {
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            // Eight random tries at most. When all fail, the caller gets false and must not move
            // anything.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Mathf.Max keeps the range valid when the configured maximum is below the
                // minimum, in which case every try lands exactly minDistance out, e.g. min 8 and
                // max 5 always give 8.
                float distance = UnityEngine.Random.Range(minDistance, Mathf.Max(minDistance, maxDistance));

                Vector3 candidate = around + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;

                // The floor search starts 6 metres above the candidate with a reach of 14. A spot
                // with no floor within reach is skipped, not lowered onto.
                if (!RiftGround.FloorBelow(candidate + Vector3.up * 6f, 14f, out float groundY))
                {
                    continue;
                }

                candidate.y = groundY;

                // Ground more than 0.3 m below the water level is refused. Without a ZoneSystem,
                // 30 is used as the water level.
                if (groundY < waterLevel - 0.3f)
                {
                    continue;
                }

                // The line runs from 1.2 m above the landing to lookFrom and ignores triggers. Any
                // solid on those layers between them rejects the spot.
                if (Physics.Linecast(candidate + Vector3.up * 1.2f, lookFrom, _solidMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                landing = candidate;
                return true;
            }

            // The out value has to be assigned even on failure. Callers ignore it when false comes
            // back.
            landing = around;
            return false;
        }
    }

    /// <summary>
    /// Bursts where the bolt lands, and blinks any player it struck.
    /// </summary>
    internal class RiftlingBoltHit : MonoBehaviour, IProjectile
    {
        // Close enough to have been hit, not merely to be near.
        private const float StruckRadius = 1.6f;

        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData,
                          ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // The finally block destroys the bolt even if something here throws.
            try
            {
                // A burst at the point of impact.
                Vector3 impact = transform.position;

                Riftling.BroadcastBlink(impact, impact);

                foreach (Player victim in Player.GetAllPlayers())
                {
                    if (victim == null || victim.IsDead())
                    {
                        continue;
                    }

                    // The distance is from the bolt, not the riftling.
                    if (Vector3.Distance(victim.GetCenterPoint(), impact) > StruckRadius)
                    {
                        continue;
                    }

                    Riftling.BlinkPlayer(victim, velocity);
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning($"Riftling bolt: {e.Message}");
            }
            finally
            {
                // Whatever was or was not hit, the bolt is finished now.
                Destroy(gameObject);
            }
        }

        public string GetTooltipString(int itemQuality)
        {
            return "";
        }
    }
}
