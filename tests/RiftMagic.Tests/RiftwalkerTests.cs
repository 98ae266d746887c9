/*
 * Drives the Riftwalker's Staff through the local player's own inputs and checks the results:
 * blink, anchor planting and clearing, the rift that sends objects to the anchor, and mastery.
 * Other tests call RiftHarvester and the delivery path directly. Each test gets a new instance:
 * the constructor records the player's position and skill level, Ready sets up the player, and
 * Dispose restores him. Helpers build networked objects, creatures, inactive item prefabs and drop
 * tables for the harvest to find. Channel holds the secondary attack, and optionally the primary,
 * for a set time and then lets go. Messages are read and cleared through Host.TakeOutput.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using RiftMagic.Config;
using RiftMagic.Example;
using RiftMagic.Harvest;
using RiftMagic.Items;
using RiftMagic.Net;
using RiftMagic.Spells;
using UnityEngine;
using Xunit;

namespace RiftMagic.Tests
{
    /// <summary>The Riftwalker's Staff from the player's own hands: blink, anchor, rift, clearing, mastery; and the harvest's rules.</summary>
    public class RiftwalkerTests : System.IDisposable
    {
        /// <summary>
        /// The same name is used both to add the eitr food and to remove only that food again.
        /// </summary>
        private const string EitrFood = "$rm_test_eitrfood";

        /// <summary>
        /// xUnit builds a new instance for each test, so these values are captured before each test
        /// and put back by Dispose.
        /// </summary>
        private readonly Player _player;
        private readonly Vector3 _home;
        private readonly Skills.Skill _skill;
        private readonly float _level;

        public RiftwalkerTests()
        {
            World.Start();
            _player = Player.m_localPlayer;
            _home = _player.transform.position;
            _skill = _player.GetSkills().GetSkill(RiftSkills.Skill);
            _level = _skill.m_level;
        }

        /// <summary>The player lets go, puts the staff away, loses the test's skill and goes back where the test found him.</summary>
        public void Dispose()
        {
            // Both attacks are released and 0.1 s is run, so any channel in progress can end
            // before the staff is unequipped.
            _player.m_attackHold = _player.m_secondaryAttackHold = false;
            Host.Run(0.1f);
            _player.UnequipItem(_player.m_rightItem, false);
            _player.GetInventory().RemoveAll();
            _player.m_foods.RemoveAll(f => f.m_name == EitrFood);
            // Only the level is put back; the accumulator keeps whatever the test left in it.
            _skill.m_level = _level;
            Teleport(_player, _home);
            Host.Frame();
        }

        /// <summary>The player at (x, 0, 0) looking along +x, with a fresh staff in hand, 300 eitr from food, that skill and nothing else.</summary>
        private ItemDrop.ItemData Ready(float x, float skill = 0f)
        {
            _player.UnequipItem(_player.m_rightItem, false);
            _player.GetInventory().RemoveAll();
            Teleport(_player, new Vector3(x, 0f, 0f));
            _player.SetLookDir(Vector3.right);
            _player.m_foods.RemoveAll(f => f.m_name == EitrFood);
            // The food's 300 eitr raises the pool the player can hold, so setting m_eitr to 300 on
            // the next line gives him a full 300 to spend.
            _player.EatFood(new ItemDrop.ItemData { m_shared = { m_name = EitrFood, m_foodEitr = 300f, m_foodBurnTime = 3600f } });
            _player.m_eitr = 300f;
            _skill.m_level = skill;
            // A zero accumulator makes SkillProgress start at exactly level × 1000.
            _skill.m_accumulator = 0f;
            ItemDrop.ItemData staff = _player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(StaffFactory.StaffPrefabName), 1);
            _player.EquipItem(staff, false);
            Host.Run(0.1f);
            // Messages raised while equipping are thrown away here, so a test's own assertions see
            // only what its actions produce.
            Host.TakeOutput();
            return staff;
        }

        /// <summary>
        /// Both the transform and the rigidbody are moved, so the two cannot disagree about where
        /// the character stands.
        /// </summary>
        private static void Teleport(Character character, Vector3 to)
        {
            character.transform.position = to;
            if (character.m_body != null)
            {
                character.m_body.position = to;
            }
        }

        /// <summary>A networked object of the test's own in the world, with the components asked for, added in that order.</summary>
        private static GameObject Thing(string name, Vector3 at, string layer, params System.Type[] components)
        {
            GameObject go = new GameObject(name);
            // The layer is looked up by name; a name that does not exist yields -1.
            go.layer = LayerMask.NameToLayer(layer);
            go.transform.position = at;
            // The ZNetView is added before any requested component, so it is already there when
            // each of them is added.
            go.AddComponent<ZNetView>();
            foreach (System.Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        private static Character Creature(string name, Vector3 at, bool boss = false)
        {
            Character creature = Thing(name, at, "character", typeof(CapsuleCollider), typeof(Character)).GetComponent<Character>();
            // The capsule's centre is raised 1 m so the creature's collider sits above its origin
            // on the ground.
            creature.GetComponent<CapsuleCollider>().center = Vector3.up;
            creature.m_boss = boss;
            // A boss gets 5000 health and any other creature 50, and SetupMaxHealth then applies
            // it.
            creature.m_health = boss ? 5000f : 50f;
            creature.SetupMaxHealth();
            return creature;
        }

        /// <summary>An item prefab of the test's own, inactive so it never stands in the world.</summary>
        private static GameObject ItemPrefab(string name, int stack = 1)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$" + name;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            // The prefab's own stack size counts. For the shard, a stack of 4 is what the harvest
            // test expects from the pot.
            drop.m_itemData.m_stack = stack;
            return go;
        }

        /// <summary>
        /// The table has one entry of weight 1, so every roll picks that item with a stack of 1 to
        /// stackMax, and exactly `rolls` rolls are made. Table(stone, 3, 2) is two rolls of 1 to 3
        /// stones.
        /// </summary>
        private static DropTable Table(GameObject item, int stackMax, int rolls = 1)
        {
            return new DropTable
            {
                m_drops = { new DropTable.DropData { m_item = item, m_stackMin = 1, m_stackMax = stackMax, m_weight = 1f } },
                m_dropMin = rolls,
                m_dropMax = rolls,
            };
        }

        private static int Bulk(HarvestManifest manifest, GameObject prefab)
        {
            // Bulk is keyed by the stable hash of the prefab name. An item that is absent counts
            // as 0.
            return manifest.Bulk.TryGetValue(prefab.name.GetStableHashCode(), out int n) ? n : 0;
        }

        /// <summary>How many of that item lie on the ground within three metres of the point.</summary>
        private static int DroppedNear(Vector3 point, string prefab)
        {
            // The sum is over stack sizes, not over objects, so one stack of 3 counts as 3.
            // Destroyed entries are skipped.
            return ZNetScene.instance.m_instances.Values.Where(v => v != null && v.GetPrefabName() == prefab
                    && Vector3.Distance(v.transform.position, point) < 3f)
                .Sum(v => v.GetComponent<ItemDrop>().m_itemData.m_stack);
        }

        private float SkillProgress()
        {
            // Level and accumulator are folded into one number that rises when either grows. Level
            // 0 with accumulator 2.5 gives 2.5. It is only ever compared against an earlier value.
            return _skill.m_level * 1000f + _skill.m_accumulator;
        }

        private void Channel(float seconds, bool attack = false)
        {
            _player.m_secondaryAttackHold = true;
            _player.m_attackHold = attack;
            Host.Run(seconds);
            _player.m_attackHold = _player.m_secondaryAttackHold = false;
            // The extra 0.1 s after release lets the end of the cast play out before the test
            // checks anything.
            Host.Run(0.1f);
        }

        [Fact]
        public void BlinkStepsAheadThrowsACreatureAsideAndStopsShortOfAWall()
        {
            Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == StaffFactory.StaffPrefabName);
            Assert.Equal("piece_magetable", recipe.m_craftingStation.name);
            Assert.Equal(3, recipe.m_minStationLevel);
            // The player stands at x = -700 facing +x, with the boar 6 m ahead and in the blink's
            // path.
            Ready(-700f);
            Character boar = Creature("RmBlinkBoar", new Vector3(-694f, 0f, 0f));
            float progress = SkillProgress();

            Assert.True(_player.StartAttack(null, false));
            Host.Run(0.2f);

            // The last argument is a precision of one decimal place, so the landing point must
            // match BlinkRange to about 0.1 m.
            Assert.Equal(-700f + RiftConfig.BlinkRange.Value, _player.transform.position.x, 1);
            Assert.Equal(RiftConfig.BlinkEnemyPushDistance.Value, Vector3.Distance(boar.transform.position, new Vector3(-694f, 0f, 0f)), 1);
            Assert.Equal(300f - RiftConfig.BlinkEitrCost.Value, _player.m_eitr, 1);
            Assert.True(SkillProgress() > progress);

            // A wall six metres ahead: the blink stops short of it; from there, no room to step and the player stays.
            GameObject wall = new GameObject("RmBlinkWall");
            wall.layer = LayerMask.NameToLayer("piece");
            // The wall's centre is 6.5 m ahead of the eye and it is 1 m thick, so its near face is
            // 6 m ahead.
            wall.transform.position = _player.m_eye.position + new Vector3(6.5f, 0f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 4f, 4f);
            float before = _player.transform.position.x;
            Assert.True(_player.StartAttack(null, false));
            Host.Run(0.2f);
            Vector3 at = _player.transform.position;
            // The blink stops 6 m ahead, less the clearance radius and a further 0.15 m. With a
            // radius of 0.5 it lands at before + 5.35.
            Assert.Equal(before + 6f - RiftConfig.BlinkClearanceRadius.Value - 0.15f, at.x, 2);
            // A second blink from against the wall finds no room, so the player must stay exactly
            // where he was.
            Assert.True(_player.StartAttack(null, false));
            Host.Run(0.2f);
            Object.Destroy(wall);
            Assert.Contains("No room to step.", Host.TakeOutput());
            Assert.Equal(at, _player.transform.position);
        }

        [Fact]
        public void HoldingSecondaryPlantsTheAnchorWithItsMarker()
        {
            ItemDrop.ItemData staff = Ready(-800f);
            // The aim point is taken before holding, and the planted anchor must lie within 5 cm
            // of it.
            Vector3 aim = RiftAiming.AimPoint(_player, Vector3.zero);
            _player.m_secondaryAttackHold = true;
            Host.Run(1f);
            // After 1 s of holding, a label drawn through GUI shows that the channel is in
            // progress. Channel then holds for the full time.
            Assert.Contains(GUI.m_drawn, d => d.kind == "Label" && d.text == "Planting rift anchor");
            Channel(RiftConfig.RiftChannelSeconds.Value);

            Assert.Contains(Host.TakeOutput(), l => l.StartsWith("Rift anchor set:"));
            Assert.True(RiftAnchor.TryGet(staff, out Vector3 anchor));
            Assert.True(Vector3.Distance(aim, anchor) < 0.05f);
            // Its marker stands on the ground beneath it.
            Assert.Contains(ZNetScene.instance.m_instances.Values, v => v != null && v.GetPrefabName() == RiftAnchorMarker.PrefabName
                && Utils.DistanceXZ(v.transform.position, anchor) < 0.5f && Mathf.Abs(v.transform.position.y) < 0.5f);
        }

        [Fact]
        public void RiftSendsTheCubeToTheAnchor()
        {
            ItemDrop.ItemData staff = Ready(-1000f);
            // The anchor is 20 m off to the side, away from the cube that gets emptied.
            Vector3 anchor = new Vector3(-1000f, 0f, 20f);
            RiftAnchor.Set(staff, anchor);
            _player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SurtlingCore"), 3);
            float progress = SkillProgress();

            // In the cube ten metres ahead: a chest with two pies, a loose core, a boar that drops rift cores, a boss.
            Vector3 spot = new Vector3(-990f, _player.m_eye.position.y, 0f);
            Container chest = Thing("RmRiftChest", spot, "piece", typeof(BoxCollider), typeof(Container)).GetComponent<Container>();
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("RM_BlueberryPie"), 2);
            GameObject core = Object.Instantiate(ZNetScene.instance.GetPrefab("SurtlingCore"), new Vector3(-989f, 0f, 1f), Quaternion.identity);
            Character boar = Creature("RmRiftBoar", new Vector3(-991f, 0f, -1f));
            boar.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("RM_RiftCore") });
            Character boss = Creature("RmRiftBoss", new Vector3(-990f, 0f, 2f), boss: true);

            Channel(RiftConfig.RiftChannelSeconds.Value + 0.2f);

            var output = Host.TakeOutput();
            // The count is 5, which equals the drops checked below: 2 pies, 1 loose core and 2
            // rift cores.
            Assert.Contains("Sent through the rift: 5", output);
            Assert.Contains("Something in there was far too heavy to move.", output);
            // Unity's null check shows that the chest, the loose core and the boar were all
            // destroyed.
            Assert.True(chest == null && core == null && boar == null);
            // The boss is not moved; it only loses RiftBossDamage from its 5000 health.
            Assert.Equal(5000f - RiftConfig.RiftBossDamage.Value, boss.GetHealth());
            Assert.Equal(2, RiftAiming.CountCores(_player.GetInventory()));
            Assert.Equal(300f - RiftConfig.RiftEitrCost.Value, _player.m_eitr, 1);
            Assert.True(SkillProgress() > progress);
            // Everything sent arrives around a point 1 m above the anchor.
            Vector3 drop = anchor + Vector3.up;
            Assert.Equal(2, DroppedNear(drop, "RM_BlueberryPie"));
            Assert.Equal(1, DroppedNear(drop, "SurtlingCore"));
            // The boar's single rift-core drop arrives as 2, because a creature's drops are
            // doubled.
            Assert.Equal(2, DroppedNear(drop, "RM_RiftCore"));
        }

        [Fact]
        public void RiftIsRefusedWithoutCoresOrEitrAndCollapsesWhenLeft()
        {
            ItemDrop.ItemData staff = Ready(-1100f);
            RiftAnchor.Set(staff, new Vector3(-1100f, 0f, 20f));
            // A short channel is enough to be refused, since the core check fails at once.
            Channel(0.1f);
            Assert.Contains("Not enough Surtling Cores. Need: 1", Host.TakeOutput());

            _player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SurtlingCore"), 1);
            // With a core in the bag, 50 eitr is still below what the rift costs.
            _player.m_eitr = 50f;
            Channel(0.1f);
            Assert.Contains("Not enough Eitr to open the rift.", Host.TakeOutput());

            _player.m_eitr = 300f;
            // The channel is started, the player is moved 5 m away after 1 s, and the hold
            // continues. The rift collapses without using up the core, and eitr stays close to
            // 300.
            _player.m_secondaryAttackHold = true;
            Host.Run(1f);
            Teleport(_player, new Vector3(-1100f, 0f, 5f));
            Channel(0.2f);
            Assert.Contains("The rift collapsed.", Host.TakeOutput());
            Assert.Equal(1, RiftAiming.CountCores(_player.GetInventory()));
            Assert.True(_player.m_eitr > 290f);
        }

        [Fact]
        public void HarvestYieldsWhatEachKindOfObjectIsWorth()
        {
            Ready(-1200f);
            // Every source is placed at this one point, so a single harvest meets them all.
            Vector3 c = new Vector3(-1180f, 0.5f, 0.5f);
            GameObject meat = ItemPrefab("RmYieldMeat"), trophy = ItemPrefab("TrophyRmYield"), stone = ItemPrefab("RmYieldStone"),
                ore = ItemPrefab("RmYieldOre"), shard = ItemPrefab("RmYieldShard", 4), wood = ItemPrefab("RmYieldWood"),
                resin = ItemPrefab("RmYieldResin"), berry = ItemPrefab("RmYieldBerry"), seed = ItemPrefab("RmYieldSeed"),
                nails = ItemPrefab("RmYieldNails"), coin = ItemPrefab("RmYieldCoin");

            // A creature: its drops doubled, and its trophy for sure.
            CharacterDrop drops = Creature("RmYieldBoar", c).gameObject.AddComponent<CharacterDrop>();
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = meat, m_amountMin = 2, m_amountMax = 2 });
            drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_chance = 0f });
            // A container: its contents as they are.
            Thing("RmYieldChest", c, "piece", typeof(Container)).GetComponent<Container>().GetInventory().AddItem(stone, 5);
            // Rock: the best roll per intact area; a MineRock per collider; a Destructible what it leaves.
            Thing("RmYieldRock5", c, "static_solid", typeof(BoxCollider), typeof(MineRock5)).GetComponent<MineRock5>().m_dropItems = Table(stone, 3, 2);
            Thing("RmYieldRock", c, "static_solid", typeof(MineRock)).GetComponent<MineRock>().m_dropItems = Table(ore, 2);
            // A Destructible yields what it spawns when destroyed: the shard prefab's stack of 4.
            Thing("RmYieldPot", c, "Default", typeof(Destructible)).GetComponent<Destructible>().m_spawnWhenDestroyed = shard;
            // A tree: its own table, then its log's, then the sub-log's.
            GameObject subLog = new GameObject("RmYieldSubLog");
            subLog.SetActive(false);
            subLog.AddComponent<TreeLog>().m_dropWhenDestroyed = Table(resin, 1);
            GameObject log = new GameObject("RmYieldLog");
            log.SetActive(false);
            TreeLog treeLog = log.AddComponent<TreeLog>();
            treeLog.m_dropWhenDestroyed = Table(wood, 2);
            treeLog.m_subLogPrefab = subLog;
            TreeBase tree = Thing("RmYieldTree", c, "static_solid", typeof(TreeBase)).GetComponent<TreeBase>();
            tree.m_dropWhenDestroyed = Table(wood, 1);
            tree.m_logPrefab = log;
            // A pickable: what it is picked for and its extras; a piece: its cost; a loose item: itself.
            Pickable bush = Thing("RmYieldBush", c, "piece", typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab = berry;
            // The bush yields its 3 berries, plus 1 seed from its extra drops.
            bush.m_amount = 3;
            bush.m_extraDrops = Table(seed, 1);
            // One picked already, waiting to regrow: nothing to give, so it is left standing.
            GameObject pickedBerry = ItemPrefab("RmYieldPickedBerry");
            Pickable picked = Thing("RmYieldPickedBush", c, "piece", typeof(Pickable)).GetComponent<Pickable>();
            picked.m_itemPrefab = pickedBerry;
            // Marked as picked, it yields nothing, is not counted and stays in the world.
            picked.m_picked = true;
            Thing("RmYieldFence", c, "piece", typeof(Piece)).GetComponent<Piece>().m_resources =
                new[] { new Piece.Requirement { m_resItem = nails.GetComponent<ItemDrop>(), m_amount = 4 } };
            ItemDrop loose = Thing("RmYieldLoose", c, "item", typeof(ItemDrop)).GetComponent<ItemDrop>();
            // The item data is cloned and given the coin as its drop prefab, so the harvest files
            // it under the coin's hash, as a stack of 7 in Rich.
            loose.m_itemData = coin.GetComponent<ItemDrop>().m_itemData.Clone();
            loose.m_itemData.m_dropPrefab = coin;
            loose.m_itemData.m_stack = 7;
            // An object with nothing but a ZNetView is neither counted nor removed.
            GameObject blank = Thing("RmYieldBlank", c, "Default");

            HarvestManifest manifest = RiftHarvester.Harvest(c, _player);
            Host.Frame();

            Assert.Equal(2 * 2, Bulk(manifest, meat));
            Assert.Equal(1, Bulk(manifest, trophy));
            Assert.Equal(2 * 3, Bulk(manifest, stone));
            Assert.Equal(2, Bulk(manifest, ore));
            Assert.Equal(4, Bulk(manifest, shard));
            Assert.Equal(1 + 2, Bulk(manifest, wood));
            Assert.Equal(1, Bulk(manifest, resin));
            Assert.Equal(3, Bulk(manifest, berry));
            Assert.Equal(1, Bulk(manifest, seed));
            Assert.Equal(4, Bulk(manifest, nails));
            Assert.Contains(manifest.Rich, r => r.PrefabHash == "RmYieldStone".GetStableHashCode() && r.Data.m_stack == 5);
            Assert.Contains(manifest.Rich, r => r.PrefabHash == "RmYieldCoin".GetStableHashCode() && r.Data.m_stack == 7);
            // The nine sources are the boar, chest, both rocks, pot, tree, bush, fence and loose
            // coin. The picked bush and the blank are not among them.
            Assert.Equal(9, manifest.SourceCount);
            Assert.Equal(0, Bulk(manifest, pickedBerry));
            Assert.True(blank != null && picked != null);
            // The objects the harvest left standing are removed by the test itself.
            Object.Destroy(blank);
            Object.Destroy(picked.gameObject);
        }

        [Fact]
        public void HarvestSparesTheCasterTerrainPortalsAndLocations()
        {
            Ready(-1300f);
            // The harvest centre is 1 m above the caster, so he is inside its reach.
            Vector3 c = _player.transform.position + Vector3.up;
            GameObject terrain = Thing("RmSpareTerrain", c, "terrain", typeof(Heightmap));
            GameObject terrainMod = Thing("RmSpareTerrainMod", c, "Default", typeof(TerrainComp));
            GameObject portal = Thing("RmSparePortal", c, "piece", typeof(Piece), typeof(TeleportWorld));
            portal.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ItemPrefab("RmSpareWood").GetComponent<ItemDrop>(), m_amount = 20 } };
            GameObject location = Thing("RmSpareLocation", c, "Default", typeof(LocationProxy));
            Character boar = Creature("RmSpareBoar", c);

            HarvestManifest manifest = RiftHarvester.Harvest(c, _player);
            Host.Frame();

            // Only the boar is taken. It has no drops, so it is the single source and the manifest
            // stays empty.
            Assert.True(boar == null);
            Assert.Equal(1, manifest.SourceCount);
            Assert.True(manifest.IsEmpty);
            Assert.True(_player != null && terrain != null && terrainMod != null && portal != null && location != null);
            foreach (GameObject go in new[] { terrain, terrainMod, portal, location })
            {
                Object.Destroy(go);
            }
        }

        [Fact]
        public void DeliveryThroughTheRpcWaitsForTheAnchorsZone()
        {
            Ready(-1400f);
            // The anchor is thousands of metres from the player at x = -1400, so delivery has to
            // wait until he comes near.
            Vector3 anchor = new Vector3(-4000f, 0f, -4000f);
            HarvestManifest manifest = new HarvestManifest();
            manifest.AddBulk(ZNetScene.instance.GetPrefab("SurtlingCore"), 3);
            ZPackage package = new ZPackage();
            package.Write(anchor);
            manifest.Write(package);
            // The RPC is sent to this peer's own UID, so it runs the delivery handler locally.
            NetworkManager.Instance.CustomRPCs.First(r => r.Name == "RiftMagic_Deliver").SendPackage(ZNet.GetUID(), package);
            Host.Frame();

            // The pending file sits in the config folder and is named after the world, or
            // "unknown" when there is no world name. It exists while a delivery is waiting and is
            // deleted once the delivery is made.
            string file = Path.Combine(Paths.ConfigPath, "riftmagic_pending_" + (ZNet.instance.GetWorldName() ?? "unknown") + ".dat");
            Assert.True(File.Exists(file));
            Teleport(_player, anchor + Vector3.right * 10f);
            Host.Run(3.5f);
            Assert.Equal(3, DroppedNear(anchor + Vector3.up, "SurtlingCore"));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void DeliveriesHeldAcrossARestartAreEachDeliveredOnce()
        {
            Ready(-1450f);
            Vector3 first = new Vector3(-4400f, 0f, 4400f), second = first + Vector3.right * 20f;
            // This builds a manifest holding n Surtling Cores in Bulk.
            HarvestManifest Cores(int n)
            {
                HarvestManifest manifest = new HarvestManifest();
                manifest.AddBulk(ZNetScene.instance.GetPrefab("SurtlingCore"), n);
                return manifest;
            }
            RiftNetwork.RequestDelivery(Cores(3), first);
            // The plug-in unloads, as when the game restarts; another harvest is held before the queue is read again.
            RiftDelivery.Reset();
            RiftNetwork.RequestDelivery(Cores(2), second);
            // The player ends 10 m from the first anchor and about 22 m from the second (20 m
            // along x and 10 m along z).
            Teleport(_player, first - Vector3.forward * 10f);
            Host.Run(3.5f);
            // Exact counts of 3 and 2 show that neither delivery was lost or dropped twice.
            Assert.Equal((3, 2), (DroppedNear(first + Vector3.up, "SurtlingCore"), DroppedNear(second + Vector3.up, "SurtlingCore")));
        }

        [Fact]
        public void HoldingBothAttacksClearsTheAnchorAndItsMarker()
        {
            ItemDrop.ItemData staff = Ready(-900f);
            RiftAnchor.Set(staff, new Vector3(-890f, 0f, 0f));
            RiftAnchorMarker.Place(staff, new Vector3(-890f, 0f, 0f));
            // The marker is found by its exact x, and its ZDO id is kept to check later that the
            // network object is gone.
            ZNetView marker = ZNetScene.instance.m_instances.Values.First(v => v != null && v.GetPrefabName() == RiftAnchorMarker.PrefabName
                && v.transform.position.x == -890f);
            ZDOID id = marker.GetZDO().m_uid;

            // Both attacks are held for longer than the cancel time.
            Channel(RiftConfig.AnchorCancelSeconds.Value + 0.2f, attack: true);

            Assert.Contains("Rift anchor cleared.", Host.TakeOutput());
            Assert.False(RiftAnchor.TryGet(staff, out _));
            // Both the ZDO and the local object must be gone, not just the anchor stored on the
            // staff.
            Assert.Null(ZDOMan.instance.GetZDO(id));
            Assert.True(marker == null);
        }

        [Fact]
        public void MasteryLengthensQuickensAndCheapensTheBlink()
        {
            ItemDrop.ItemData staff = Ready(-1500f, skill: 100f);
            Assert.True(_player.StartAttack(null, false));
            // The animator speed is checked right after the cast starts. At level 100 it is
            // MasteryCastSpeed × 1.5.
            Assert.Equal(RiftConfig.MasteryCastSpeed.Value * 1.5f, _player.m_animator.speed, 2);
            Host.Run(0.2f);

            // At full mastery the blink reaches 1.5 times as far and costs half the eitr.
            Assert.Equal(-1500f + RiftConfig.BlinkRange.Value * 1.5f, _player.transform.position.x, 1);
            Assert.Equal(300f - RiftConfig.BlinkEitrCost.Value * 0.5f, _player.m_eitr, 1);
            string tooltip = staff.GetTooltip();
            // These literal figures are the mastered values under the config in effect, so
            // changing a config value changes these strings.
            Assert.Contains("Blink: <color=orange>24 m</color>, cast speed <color=orange>1.88x</color>", tooltip);
            Assert.Contains("Eitr: blink <color=#8fd3ff>4</color>, rift <color=#8fd3ff>60</color>", tooltip);
            Assert.Contains("Rift channel <color=orange>3.5 s</color>", tooltip);
        }
    }
}
