/*
 * Turns each entry of the pie table into two cloned Lox Pie items, an uncooked one made at the
 * preptable and a baked one made from it in the oven. Register runs RegisterPie once per entry,
 * which repaints the clone, copies food values, gives it a club's attacks and builds an in-hand
 * model with steam under attach/pose. The baked pie's name token is what IsPie matches, so the
 * secondary-attack patch eats it and the rift_pie command can re-pose it. HeldPose is static state
 * that both the registration and the command write to the prefabs. A scene patch also logs once
 * where RottenMeat drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RiftMagic.Items
{
    // The dishes that the bears carry.
    //
    // Each one is made the way the game makes a pie, in two stages: the uncooked item is made at the preptable, and the oven then makes the baked item of it after 50 seconds. Both are clones of the Lox Pie, repainted in the filling's colour.
    //
    // The baked pie can be held in the hand like a club, steams while it is held, and is eaten with the secondary attack. Tune where it sits in the hand with `rift_pie`.
    internal static class BearPieItem
    {
        /// <summary>
        /// One table entry; the uncooked names are derived from the baked ones rather than stored.
        /// </summary>
        private sealed class Pie
        {
            internal string Prefab;
            internal string Token;
            /// <summary>
            /// For example, "RM_BlueberryPie" gives "RM_BlueberryPieUncooked", and its token gives
            /// "$riftmagic_item_blueberrypie_uncooked".
            /// </summary>
            internal string Uncooked => Prefab + "Uncooked";
            internal string UncookedToken => Token + "_uncooked";

            /// <summary>
            /// Prefab name whose food values CopyFood gives the baked pie.
            /// </summary>
            internal string FoodSource;
            internal Color Filling;
            internal RequirementConfig[] Requirements;
        }

        internal const string BlueberryPie = "RM_BlueberryPie";
        internal const string RottenPie = "RM_RottenPie";

        private const string UncookedSource = "LoxPieUncooked";
        private const string BakedSource = "LoxPie";
        private const string HeldSource = "Club";
        private const string PrepTable = "piece_preptable";
        private const string Oven = "piece_oven";

        /// <summary>
        /// Seconds between two eats, shared by all pies because _nextEat is a single static.
        /// </summary>
        private const float EatCooldown = 1f;

        private static readonly Pie[] Pies =
        {
            new Pie
            {
                Prefab = BlueberryPie,
                Token  = "$riftmagic_item_blueberrypie",

                // The baked pie eats like a deer stew.
                FoodSource = "DeerStew",

                Filling = new Color(0.22f, 0.20f, 0.55f),

                Requirements = new[]
                {
                    new RequirementConfig { Item = "Blueberries", Amount = 10 },
                    new RequirementConfig { Item = "Honey", Amount = 2 },
                },
            },
            new Pie
            {
                Prefab = RottenPie,
                Token  = "$riftmagic_item_rottenpie",

                // The baked pie keeps the Lox Pie's own food values.
                FoodSource = BakedSource,

                Filling = new Color(0.36f, 0.40f, 0.16f),

                Requirements = new[]
                {
                    new RequirementConfig { Item = "BarleyFlour", Amount = 4 },
                    new RequirementConfig { Item = "Entrails", Amount = 4 },
                    new RequirementConfig { Item = "Bloodbag", Amount = 2 },
                    new RequirementConfig { Item = "RottenMeat", Amount = 2 },
                },
            },
        };

        /// <summary>
        /// Only baked tokens are listed, so an uncooked pie in hand is never treated as a pie.
        /// </summary>
        private static readonly HashSet<string> PieTokens = new HashSet<string>(Pies.Select(p => p.Token));

        /// <summary>
        /// Makes Register a no-op after its first call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Time.time before which the secondary attack eats nothing.
        /// </summary>
        private static float _nextEat;

        /// <summary>
        /// Matches by shared display name, which RegisterPie sets to the token, so a copy of the
        /// item with another name does not count.
        /// </summary>
        internal static bool IsPie(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && PieTokens.Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// Only the exact string "Unbjorn" gets the rotten pie; any other value, null included,
        /// gets blueberry.
        /// </summary>
        internal static string PieFor(string bear)
        {
            return bear == "Unbjorn" ? RottenPie : BlueberryPie;
        }

        /// <summary>
        /// The flag is set before the loop, so a pie that fails here is not tried again on a later
        /// call.
        /// </summary>
        internal static void Register()
        {
            if (_registered) { return; }
            _registered = true;

            foreach (Pie pie in Pies)
            {
                // A failing pie is logged and the loop goes on, so one broken entry leaves the
                // other pies registered.
                try { RegisterPie(pie); }
                catch (Exception e) { Jotunn.Logger.LogError($"Failed to register {pie.Prefab}: {e}"); }
            }
        }

        /// <summary>
        /// The order of steps matters: materials are repainted before icons are rendered and before
        /// the held model copies them, and food is copied before the description reads it.
        /// </summary>
        private static void RegisterPie(Pie pie)
        {
            GameObject uncooked = PrefabManager.Instance.CreateClonedPrefab(pie.Uncooked, UncookedSource);
            GameObject held = PrefabManager.Instance.CreateClonedPrefab(pie.Prefab, BakedSource);
            // If either clone fails, the pie gets no items and no oven conversion.
            if (uncooked == null || held == null) { Jotunn.Logger.LogError($"Could not clone the Lox Pie; {pie.Prefab} is unavailable."); return; }

            // The uncooked pie, made at the preptable.
            Repaint(uncooked, pie.Filling * 1.25f);
            ItemDrop.ItemData.SharedData raw = uncooked.GetComponent<ItemDrop>().m_itemData.m_shared;
            raw.m_name = pie.UncookedToken;
            raw.m_description = pie.UncookedToken + "_desc";
            // Rendered after Repaint so that the icon shows the new colours.
            IconMaker.RenderIcon(uncooked, raw, false);
            ItemManager.Instance.AddItem(new CustomItem(uncooked, false, new ItemConfig
            {
                Name = pie.UncookedToken,
                Description = pie.UncookedToken + "_desc",
                CraftingStation = PrepTable,
                MinStationLevel = 1,
                Requirements = pie.Requirements,
            }));

            // The baked pie, which the bear holds and the player eats.
            Repaint(held, pie.Filling);
            ItemDrop.ItemData.SharedData shared = held.GetComponent<ItemDrop>().m_itemData.m_shared;

            shared.m_name = pie.Token;
            CopyFood(shared, pie.FoodSource);
            // The food summary is built from the values CopyFood has just set, so this must follow
            // it.
            shared.m_description = pie.Token + "_desc" + FoodLine(shared);
            MakeHeld(shared);
            IconMaker.RenderIcon(held, shared, false);

            // The steam point sits at the centre of the mesh bounds, on their top face; with no
            // mesh at all it falls back to 0.1 above the origin.
            Vector3 top = ModelBounds(held, out Bounds bounds) ? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z) : Vector3.up * 0.1f;
            // Measured before the held model exists, so the bounds cover only the dropped pie's
            // own meshes.
            BuildHeldModel(held, top);
            // Steam on the dropped pie itself; BuildHeldModel adds a second plume to the copy
            // shown in the hand.
            AddSteam(held.transform, top);

            ItemManager.Instance.AddItem(new CustomItem(held, false));

            // The oven turns the uncooked prefab into the baked one after BakeSeconds.
            CookingConversionConfig cooking = new CookingConversionConfig { Station = Oven, FromItem = pie.Uncooked, ToItem = pie.Prefab, CookTime = BakeSeconds };
            ItemManager.Instance.AddItemConversion(new CustomItemConversion(cooking));
        }

        /// <summary>
        /// Copies only health, stamina, eitr, burn time and regen; every other field keeps the Lox
        /// Pie's value.
        /// </summary>
        private static void CopyFood(ItemDrop.ItemData.SharedData shared, string source)
        {
            ItemDrop.ItemData.SharedData food = PrefabManager.Instance.GetPrefab(source)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (food == null) { Jotunn.Logger.LogWarning($"Could not find '{source}'; {shared.m_name} keeps the Lox Pie's food values."); return; }

            shared.m_food = food.m_food;
            shared.m_foodStamina = food.m_foodStamina;
            shared.m_foodEitr = food.m_foodEitr;
            shared.m_foodBurnTime = food.m_foodBurnTime;
            shared.m_foodRegen = food.m_foodRegen;
        }

        private static readonly string[] SteamSources = { "fx_FoodSteam_Small", "fx_FoodSteam" };

        /// <summary>
        /// Each positive value adds one entry, rounded to whole numbers: health 35.4 gives "+35
        /// $item_food_health", and a burn time of 1800 seconds gives "30 min".
        /// </summary>
        private static string FoodLine(ItemDrop.ItemData.SharedData shared)
        {
            List<string> lines = new List<string>();
            if (shared.m_food > 0f) { lines.Add($"+{shared.m_food:0} $item_food_health"); }
            if (shared.m_foodStamina > 0f) { lines.Add($"+{shared.m_foodStamina:0} $item_food_stamina"); }
            if (shared.m_foodEitr > 0f) { lines.Add($"+{shared.m_foodEitr:0} $item_food_eitr"); }
            if (shared.m_foodRegen > 0f) { lines.Add($"{shared.m_foodRegen:0} hp/tick"); }
            if (shared.m_foodBurnTime > 0f) { lines.Add($"{shared.m_foodBurnTime / 60f:0} min"); }
            // With no positive value the orange span is empty, but the eat hint is still added.
            return "\n\n<color=orange>" + string.Join(", ", lines.ToArray()) + "</color>\n$riftmagic_pie_eat";
        }

        // The pie is swung like a club, with the club's attacks and effects, but hardly hurts.
        private static void MakeHeld(ItemDrop.ItemData.SharedData shared)
        {
            ItemDrop.ItemData.SharedData club = PrefabManager.Instance.GetPrefab(HeldSource)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // Without a club the pie keeps the Lox Pie's own item type and cannot be swung.
            if (club == null) { Jotunn.Logger.LogWarning($"Could not find 'Club'; {shared.m_name} cannot be held."); return; }

            // The type change is what lets the baked pie be equipped in the right hand, where
            // IsPie and the eat patch look for it.
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_animationState = club.m_animationState;
            shared.m_skillType = club.m_skillType;

            shared.m_attack = StaffBuilder.CloneAttack(club.m_attack);
            shared.m_secondaryAttack = StaffBuilder.CloneAttack(club.m_secondaryAttack);

            // One point of blunt damage that does not grow with quality, and a light knockback.
            shared.m_damages = new HitData.DamageTypes { m_blunt = 1f };
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_attackForce = 5f;

            shared.m_hitEffect = club.m_hitEffect;
            shared.m_hitTerrainEffect = club.m_hitTerrainEffect;
            shared.m_triggerEffect = club.m_triggerEffect;
            shared.m_trailStartEffect = club.m_trailStartEffect;

            // The pie offers no block.
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_timedBlockBonus = 1f;

            // No durability and a single quality level, so it never breaks and cannot be upgraded.
            shared.m_useDurability = false;
            shared.m_canBeReparied = false;
            shared.m_maxQuality = 1;
            shared.m_equipDuration = 0.2f;
        }

        // Re-dyes a pie: pastry stays pastry, and every strongly coloured red or orange pixel is blended towards the filling's colour. A material shared by several renderers is repainted once.
        private static void Repaint(GameObject pie, Color filling)
        {
            // Maps each original material to its one repainted copy, so renderers that shared a
            // material still share one afterwards.
            Dictionary<Material, Material> repainted = new Dictionary<Material, Material>();
            foreach (Renderer renderer in pie.GetComponentsInChildren<Renderer>(true))
            {
                // Vanilla's empty particle renderer holds one null material.
                if (renderer is ParticleSystemRenderer) { continue; }

                Material[] source = renderer.sharedMaterials;
                // Null slots stay null in the new array, so material indices keep matching
                // submeshes.
                Material[] repaint = new Material[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    if (source[i] == null) { continue; }

                    if (!repainted.TryGetValue(source[i], out Material copy))
                    {
                        copy = RepaintMaterial(source[i], filling);
                        repainted[source[i]] = copy;
                    }
                    repaint[i] = copy;
                }
                // The whole array is assigned at once; writing to one element of sharedMaterials
                // would not reach the renderer.
                renderer.sharedMaterials = repaint;
            }
        }

        private static Material RepaintMaterial(Material source, Color filling)
        {
            // The copy keeps the source material unchanged for anything else that uses it.
            Material repaint = new Material(source) { name = source.name + " (bear pie)" };
            Texture main = repaint.HasProperty("_MainTex") ? repaint.GetTexture("_MainTex") : null;

            if (main == null)
            {
                // A material without a texture is tinted as a whole.
                if (repaint.HasProperty("_Color")) { repaint.SetColor("_Color", Color.Lerp(Color.white, filling, 0.5f)); }
                return repaint;
            }

            int width = main.width;
            int height = main.height;
            Color[] pixels = ReadPixels(main, width, height);

            int filled = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Hue runs from 0 to 1, so a pixel counts as filling only if its hue is below 0.05
                // or above 0.92 and its saturation is at least 0.35.
                Color.RGBToHSV(pixel, out float h, out float s, out float v);

                // Red and its orange are the filling; everything else is the crust.
                if ((h >= 0.05f && h <= 0.92f) || s < 0.35f) { continue; }

                // The more saturated the pixel, the more of the filling it takes; the filling keeps the pixel's own lightness.
                float blend = Mathf.Clamp01((s - 0.35f) / 0.2f);
                // A dark pixel with v = 0.1 takes the 0.35 floor, v = 0.5 gives 0.8, and v = 1
                // hits the 1.4 cap.
                Color tinted = filling * Mathf.Clamp(v * 1.6f, 0.35f, 1.4f);
                // Multiplying a Color also scales alpha, so the pixel's own transparency is put
                // back.
                tinted.a = pixel.a;

                // A pixel with s = 0.45 has blend 0.5 and moves half-way; from s = 0.55 up it
                // takes the filling fully.
                pixels[i] = Color.Lerp(pixel, tinted, blend);
                filled++;
            }

            Jotunn.Logger.LogInfo($"Bear pie: repainted {filled} of {pixels.Length} pixels of '{main.name}'.");

            // Built with mipmaps and in sRGB, to match how ReadPixels read the source.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true, linear: false) { name = main.name + "_bearpie" };
            texture.wrapMode = main.wrapMode;
            texture.filterMode = main.filterMode;
            texture.SetPixels(pixels);
            // The pixel copy is dropped from memory after upload, so this texture cannot be read
            // back later.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            repaint.SetTexture("_MainTex", texture);
            return repaint;
        }

        // A texture's pixels, read through a render texture so that a pie can be repainted for any texture, not just one that was switched on for reading.
        private static Color[] ReadPixels(Texture texture, int width, int height)
        {
            // sRGB read and write keep the colours that GetPixels returns in the same space the
            // texture shows them in.
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is global, so it is saved here and restored in finally
            // even if reading throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, target);
                RenderTexture.active = target;

                Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false, linear: false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                copy.Apply();
                Color[] pixels = copy.GetPixels();
                // The scratch copy only carries the pixels out and is not kept.
                UnityEngine.Object.Destroy(copy);
                return pixels;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        // The bounds of every mesh of the item, in the item's own space.
        private static bool ModelBounds(GameObject item, out Bounds bounds)
        {
            // Stays default when no mesh is found, and the caller then uses its fallback point.
            bounds = default(Bounds);
            bool found = false;
            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) { continue; }

                Bounds mesh = filter.sharedMesh.bounds;
                // Maps each mesh into the item's space, so nested children with their own
                // transforms line up.
                Matrix4x4 toItem = item.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds local = new Bounds(toItem.MultiplyPoint3x4(mesh.center), toItem.MultiplyVector(mesh.size));
                // A rotation or negative scale can flip the sign of the mapped size, and Bounds
                // needs positive extents.
                local.size = new Vector3(Mathf.Abs(local.size.x), Mathf.Abs(local.size.y), Mathf.Abs(local.size.z));

                // The first mesh starts the box, so it is not grown from the origin by the default
                // value.
                if (found) { bounds.Encapsulate(local); }
                else { bounds = local; }
                found = true;
            }
            return found;
        }

        // The `attach` object the game shows in the hand: a copy of the pie's meshes under a `pose` that `HeldPose` places.
        private static void BuildHeldModel(GameObject pie, Vector3 top)
        {
            GameObject attach = new GameObject("attach");
            // The holder starts inactive, so the copy and its steam stay hidden on the item
            // itself.
            attach.SetActive(false);
            attach.transform.SetParent(pie.transform, false);

            Transform pose = new GameObject("pose").transform;
            pose.SetParent(attach.transform, false);
            // The current HeldPose values are baked into the prefab here; rift_pie re-applies
            // later changes through the same "attach/pose" path.
            HeldPose.Apply(pose);

            foreach (MeshFilter filter in pie.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null) { continue; }

                GameObject model = new GameObject("model");
                model.transform.SetParent(pose, false);

                // Each mesh keeps its place relative to the pie root, so the hand copy has the
                // same shape as the dropped pie.
                Matrix4x4 toPie = pie.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                model.transform.localPosition = toPie.GetColumn(3);
                model.transform.localRotation = toPie.rotation;
                model.transform.localScale = toPie.lossyScale;

                model.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                // Uses the already repainted materials, so the pie in hand shows the filling
                // colour.
                model.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }

            // This plume moves with the pose, so a changed pose carries the steam along.
            AddSteam(pose, top);
        }

        // A copy of the game's food steam, stripped down to its particles and left looping.
        private static void AddSteam(Transform parent, Vector3 at)
        {
            // The first of the two effect names that the prefab list knows wins.
            GameObject source = SteamSources.Select(name => PrefabManager.Instance.GetPrefab(name)).FirstOrDefault(p => p != null);
            if (source == null) { Jotunn.Logger.LogWarning("No food steam effect found; bear pies will not steam."); return; }

            // The flag is set during the copy so that a ZNetView on the effect does not set itself
            // up as a networked object, and it is restored in finally even on failure.
            bool disableInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject steam;
            try
            {
                steam = UnityEngine.Object.Instantiate(source, parent, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = disableInit;
            }

            steam.name = "steam";
            steam.transform.localPosition = at;
            steam.transform.localRotation = Quaternion.identity;

            // Scripts go first, then every other component but the transform and the particle
            // parts.
            foreach (MonoBehaviour behaviour in steam.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            foreach (Component component in steam.GetComponentsInChildren<Component>(true))
            {
                if (component is Transform || component is ParticleSystem || component is ParticleSystemRenderer) { continue; }
                UnityEngine.Object.DestroyImmediate(component);
            }
            // Prewarm makes the plume full as soon as it shows, and a stop action of none keeps
            // the object when the system stops.
            foreach (ParticleSystem particles in steam.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.loop = true;
                main.playOnAwake = true;
                main.prewarm = true;
                main.stopAction = ParticleSystemStopAction.None;
            }

            // The plume only plays while its parent is active too.
            steam.SetActive(true);
        }

        private static void Eat(Player player, ItemDrop.ItemData item)
        {
            // Nothing is used up when eating is refused or fails.
            if (!player.CanEat(item, true) || !player.EatFood(item)) { return; }

            player.m_consumeItemEffects.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            player.m_zanim.SetTrigger("eat");

            // Unequipped before removal when this is the last pie, so the hand does not keep
            // holding an item that is gone.
            if (item.m_stack <= 1) { player.UnequipItem(item, false); }
            player.GetInventory().RemoveOneItem(item);
        }

        /// <summary>
        /// Oven time for every pie.
        /// </summary>
        private const float BakeSeconds = 50f;

        // Where the held pie sits in the hand.
        internal static class HeldPose
        {
            /// <summary>
            /// Defaults used when the prefabs are built; rift_pie changes them at run time.
            /// </summary>
            internal static Vector3 Position = new Vector3(0f, 0.05f, 0f);
            internal static Vector3 Rotation = new Vector3(0f, 0f, 0f);
            internal static float Scale = 1f;

            internal static void Apply(Transform pose)
            {
                pose.localPosition = Position;
                pose.localRotation = Quaternion.Euler(Rotation);
                pose.localScale = Vector3.one * Scale;
            }

            /// <summary>
            /// Prefabs without the "attach/pose" path, such as those whose registration failed, are
            /// skipped.
            /// </summary>
            internal static void ApplyAll()
            {
                foreach (Pie pie in Pies)
                {
                    Transform pose = PrefabManager.Instance.GetPrefab(pie.Prefab)?.transform.Find("attach/pose");
                    if (pose != null) { Apply(pose); }
                }
            }
        }

        internal class PoseCommand : ConsoleCommand
        {
            public override string Name => "rift_pie";
            public override string Help => "<x> <y> <z> [rx ry rz] [scale] - where a held bear pie sits in the hand";

            /// <summary>
            /// Only works with cheats allowed.
            /// </summary>
            public override bool IsCheat => true;

            public override void Run(string[] args)
            {
                // Unparsable arguments become NaN so that each group below can reject them.
                float[] values = args.Select(arg => float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : float.NaN).ToArray();

                // Each group is set in full or not at all: "0 0.1 0 a 90 0" sets the position and
                // leaves the rotation as it was.
                if (values.Length >= 3 && !values.Take(3).Any(float.IsNaN))
                {
                    HeldPose.Position = new Vector3(values[0], values[1], values[2]);
                }
                if (values.Length >= 6 && !values.Skip(3).Take(3).Any(float.IsNaN))
                {
                    HeldPose.Rotation = new Vector3(values[3], values[4], values[5]);
                }
                // With fewer than three arguments nothing changes, and the current pose is just
                // re-applied and printed.
                if (values.Length >= 7 && !float.IsNaN(values[6]))
                {
                    HeldPose.Scale = values[6];
                }

                HeldPose.ApplyAll();

                // Equip the held pie again, so that the new pose shows at once.
                Player player = Player.m_localPlayer;
                // Only the right hand is checked, which is where MakeHeld's one-handed pie is
                // held.
                ItemDrop.ItemData item = player != null ? player.GetRightItem() : null;
                if (IsPie(item))
                {
                    // The visible model is rebuilt from the prefab on equip, so it picks up the
                    // new pose.
                    player.UnequipItem(item, false);
                    player.EquipItem(item, false);
                }

                Vector3 position = HeldPose.Position;
                Vector3 rotation = HeldPose.Rotation;
                // Invariant formatting prints a dot as the decimal mark, matching how the
                // arguments are parsed.
                Console.instance.Print(FormattableString.Invariant($"Held pie: position ({position.x:0.###}, {position.y:0.###}, {position.z:0.###}), rotation ({rotation.x:0.#}, {rotation.y:0.#}, {rotation.z:0.#}), scale {HeldPose.Scale:0.###}"));
            }
        }

        // The local player's secondary attack with a pie in hand eats it instead.
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class EatOnSecondary
        {
            /// <summary>
            /// Returning true lets the game's own attack run; only a secondary attack by the local
            /// player holding a baked pie is taken over.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (!secondaryAttack) { return true; }

                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer) { return true; }

                ItemDrop.ItemData item = player.GetRightItem();
                if (!IsPie(item)) { return true; }

                // The attack is reported as started even during the cooldown, and false skips the
                // game's attack, so no swing happens.
                __result = true;
                if (Time.time >= _nextEat)
                {
                    // The cooldown is set before eating, so it applies even when eating is
                    // refused.
                    _nextEat = Time.time + EatCooldown;
                    Eat(player, item);
                }
                return false;
            }
        }

        // Logs once which prefabs drop RottenMeat, which the Rotten Meat Pie needs.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class CheckRottenMeat
        {
            /// <summary>
            /// Set on the first scene wake, so later scene loads in the same session log nothing.
            /// </summary>
            private static bool _checked;

            private static void Postfix(ZNetScene __instance)
            {
                if (_checked) { return; }
                _checked = true;

                List<string> sources = new List<string>();
                // Null entries in the scene's prefab list are skipped.
                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (prefab != null && Drops(prefab, "RottenMeat")) { sources.Add(prefab.name); }
                }

                if (sources.Count == 0)
                {
                    Jotunn.Logger.LogWarning("Nothing in the world drops RottenMeat: the Rotten Meat Pie cannot be made without spawning it.");
                    return;
                }
                Jotunn.Logger.LogInfo("RottenMeat drops from: " + string.Join(", ", sources.ToArray()) + ".");
            }

            /// <summary>
            /// Matches by prefab name, and looks at creature drops, destruction and container
            /// tables, mined rock, trees, logs and pickables.
            /// </summary>
            private static bool Drops(GameObject prefab, string item)
            {
                CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
                if (characterDrop != null && characterDrop.m_drops.Any(d => d.m_prefab != null && d.m_prefab.name == item)) { return true; }

                if (InTable(prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, item)) { return true; }
                if (InTable(prefab.GetComponent<Container>()?.m_defaultItems, item)) { return true; }
                if (InTable(prefab.GetComponent<MineRock5>()?.m_dropItems, item)) { return true; }
                if (InTable(prefab.GetComponent<MineRock>()?.m_dropItems, item)) { return true; }
                if (InTable(prefab.GetComponent<TreeBase>()?.m_dropWhenDestroyed, item)) { return true; }
                if (InTable(prefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed, item)) { return true; }

                Pickable pickable = prefab.GetComponent<Pickable>();
                return pickable != null && pickable.m_itemPrefab != null && pickable.m_itemPrefab.name == item;
            }

            /// <summary>
            /// Empty or missing tables, and entries without an item, count as not dropping it.
            /// </summary>
            private static bool InTable(DropTable table, string item)
            {
                return table != null && table.m_drops != null && table.m_drops.Any(d => d.m_item != null && d.m_item.name == item);
            }
        }
    }
}
