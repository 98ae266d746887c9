using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RiftMagic.Config;
using UnityEngine;

namespace RiftMagic.Items
{
    /// <summary>
    /// The Rift Aegis (RM_RiftAegis): a silver trinket tinted gold with a violet glow.
    ///
    /// While worn, its equip effect (SE_RiftAegis, minted here) adds armor. The save is a
    /// Harmony wrap on Character.ApplyDamage: when a blow takes the local player's health
    /// to zero while the effect is on and the cooldown is over, the health is restored and
    /// the cooldown starts.
    ///
    /// The cooldown's end is stored on the player in m_customData as UTC ticks, under a
    /// decimal string key and value.
    /// </summary>
    internal static class RiftAegis
    {
        internal const string PrefabName = "RM_RiftAegis";
        internal const string NameToken = "$riftmagic_item_aegis";

        /// <summary>
        /// The trinket the aegis is cloned from.
        /// </summary>
        private const string CloneSource = "TrinketSilverDamage";

        /// <summary>
        /// Used when the first source cannot be cloned: the source clone is only a skin.
        /// </summary>
        private const string FallbackSource = "TrinketBronzeHealth";

        /// <summary>
        /// Key in the player's m_customData holding the cooldown's end as UTC ticks.
        /// </summary>
        private const string ReadyKey = "RM_aegis_ready";

        private static readonly Color Metal = new Color(1f, 0.78f, 0.35f);
        private static readonly Color Glow = new Color(0.6f, 0.25f, 1f);
        private static EffectList _saveEffects;

        internal static readonly System.Collections.Generic.Dictionary<string, string> English =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "riftmagic_item_aegis", "Rift Aegis" },
                { "riftmagic_item_aegis_desc", "A silver charm gone gold where the rift touched it. It hardens whoever wears it, and once in a while it catches a blow that would have been their last." },
                { "riftmagic_se_aegis", "Rift Aegis" },
                { "riftmagic_aegis_guard", "Turns aside a killing blow, once every" },
                { "riftmagic_aegis_minutes", "minutes" },
                { "riftmagic_aegis_saved", "The Rift Aegis turns aside a killing blow!" },
                { "riftmagic_aegis_readyin", "Ready in" },
                { "riftmagic_aegis_ready", "Ready" }
            };

        /// <summary>
        /// The status effect's hash, derived from its name.
        /// </summary>
        internal static int EffectHash
        {
            // Must be the hash of the same name given to the effect object, or HaveStatusEffect in
            // the damage patch never finds the worn aegis.
            get { return SE_RiftAegis.EffectName.GetStableHashCode(); }
        }

        /// <summary>
        /// The effect is registered before the shared data that points at it.
        /// </summary>
        internal static void Register()
        {
            // The fallback is tried only when the first clone returns null.
            GameObject aegis = PrefabManager.Instance.CreateClonedPrefab(PrefabName, CloneSource)
                               ?? PrefabManager.Instance.CreateClonedPrefab(PrefabName, FallbackSource);
            if (aegis == null)
            {
                Jotunn.Logger.LogError("Could not clone '" + CloneSource + "' or '" + FallbackSource + "'; the Rift Aegis is unavailable.");
                return;
            }

            Tint(aegis);

            ItemDrop.ItemData.SharedData shared = aegis.GetComponent<ItemDrop>().m_itemData.m_shared;

            // The trinket's full-adrenaline start effects are kept for the save's flash;
            // the adrenaline effect itself is removed below.
            if (shared.m_fullAdrenalineSE != null)
            {
                // Read before m_fullAdrenalineSE is cleared below; after that the start effects
                // are out of reach.
                _saveEffects = shared.m_fullAdrenalineSE.m_startEffects;
            }

            SE_RiftAegis effect = ScriptableObject.CreateInstance<SE_RiftAegis>();
            effect.name = SE_RiftAegis.EffectName;
            effect.m_name = "$riftmagic_se_aegis";
            effect.m_category = string.Empty;
            // Added before shared.m_equipStatusEffect points at it.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            shared.m_name = NameToken;
            shared.m_description = "$riftmagic_item_aegis_desc";
            shared.m_equipStatusEffect = effect;
            shared.m_fullAdrenalineSE = null;
            // Together with the cleared effect, the trinket builds and grants no adrenaline.
            shared.m_maxAdrenaline = 0f;
            ClearModifiers(shared);

            // One render serves the item and the status effect.
            IconMaker.RenderIcon(aegis, sprite =>
            {
                shared.m_icons = new[] { sprite };
                // The same sprite is handed to the item and to the status effect.
                effect.m_icon = sprite;
            });

            ItemManager.Instance.AddItem(new CustomItem(aegis, false));
            Jotunn.Logger.LogInfo("Rift Aegis registered (spawn " + PrefabName + ").");
        }

        /// <summary>
        /// Gold metal with a violet glow.
        /// </summary>
        private static void Tint(GameObject item)
        {
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their own materials.
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                Material[] sources = renderer.sharedMaterials;
                if (sources == null || sources.Length == 0)
                {
                    continue;
                }

                Material[] tinted = new Material[sources.Length];
                for (int i = 0; i < sources.Length; i++)
                {
                    // A null slot stays null in the tinted array.
                    if (sources[i] == null)
                    {
                        continue;
                    }

                    // A copy, so the source trinket's shared materials stay untouched.
                    Material material = new Material(sources[i]);
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", Metal);
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        material.EnableKeyword("_EMISSION");
                        // The violet glow at 0.4 strength.
                        material.SetColor("_EmissionColor", Glow * 0.4f);
                    }

                    tinted[i] = material;
                }

                renderer.sharedMaterials = tinted;
            }
        }

        /// <summary>
        /// Zeroes the cloned trinket's modifiers, by name so that fields a game version
        /// lacks are skipped.
        /// </summary>
        private static void ClearModifiers(ItemDrop.ItemData.SharedData shared)
        {
            foreach (string fieldName in new[]
                     {
                         "m_movementModifier", "m_homeItemsStaminaModifier", "m_heatResistanceModifier",
                         "m_jumpStaminaModifier", "m_attackStaminaModifier", "m_blockStaminaModifier",
                         "m_dodgeStaminaModifier", "m_swimStaminaModifier", "m_sneakStaminaModifier",
                         "m_runStaminaModifier"
                     })
            {
                FieldInfo field = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), fieldName);
                // The type check keeps SetValue from being handed a float for a field of another
                // type.
                if (field != null && field.FieldType == typeof(float))
                {
                    field.SetValue(shared, 0f);
                }
            }
        }

        /// <summary>
        /// The configured window as a span.
        /// </summary>
        internal static TimeSpan Cooldown
        {
            // A negative setting counts as no cooldown.
            get { return TimeSpan.FromMinutes(Mathf.Max(0f, RiftConfig.AegisCooldownMinutes.Value)); }
        }

        /// <summary>
        /// Zero or less when ready; otherwise the span left, never more than one window.
        /// </summary>
        internal static TimeSpan CooldownLeft(Player player)
        {
            string stored;
            long ticks;
            // No player, no stamp, or a stamp that does not parse: the aegis is ready.
            if (player == null
                || !player.m_customData.TryGetValue(ReadyKey, out stored)
                || !long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
            {
                return TimeSpan.Zero;
            }

            TimeSpan left = new DateTime(ticks, DateTimeKind.Utc) - DateTime.UtcNow;
            // A stamp farther ahead than one window is capped. A stamp 30 minutes out with a
            // 10-minute setting reads as 10 minutes.
            return left > Cooldown ? Cooldown : left;
        }

        internal static string Format(TimeSpan span)
        {
            // Whole minutes, then two-digit seconds: 125 seconds reads "2:05".
            return ((int)span.TotalMinutes).ToString() + ":" + span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Health first, then the stamp.
        /// </summary>
        private static void Save(Player player, float healthBefore)
        {
            // healthBefore is always above zero here; the floor of 1 keeps the player alive.
            player.SetHealth(Mathf.Max(1f, healthBefore));
            // Stamped after the health is restored, from the cooldown setting at the moment of the
            // save.
            player.m_customData[ReadyKey] = (DateTime.UtcNow + Cooldown).Ticks
                .ToString(CultureInfo.InvariantCulture);

            // The trinket's kept start effects, at the wielder.
            _saveEffects?.Create(player.GetCenterPoint(), player.transform.rotation, player.transform, 1f);

            player.Message(MessageHud.MessageType.Center, "$riftmagic_aegis_saved");
            Jotunn.Logger.LogInfo(string.Format(
                "Rift Aegis saved {0} at {1:0.#} health.", player.GetPlayerName(), healthBefore));
        }

        /// <summary>
        /// Records the local player's health before the blow and, when the blow was
        /// lethal, saves the player if the aegis is worn and ready.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class CharacterApplyDamage
        {
            private static void Prefix(Character __instance, out float __state)
            {
                // Only the local player records health; -1 marks every other character.
                __state = __instance == Player.m_localPlayer && __instance != null ? __instance.GetHealth() : -1f;
            }

            private static void Postfix(Character __instance, float __state)
            {
                // Filters other characters and a local player who was already at zero before the
                // blow.
                if (__state <= 0f)
                {
                    return; // not the local player, or already without health
                }

                Player player = __instance as Player;
                // Dead already, or the blow was not lethal: nothing to save.
                if (player == null || player.IsDead() || player.GetHealth() > 0f)
                {
                    return;
                }

                if (!player.GetSEMan().HaveStatusEffect(EffectHash))
                {
                    return; // the aegis is not worn
                }

                if (CooldownLeft(player) > TimeSpan.Zero)
                {
                    return;
                }

                Save(player, __state);
            }
        }
    }
    internal class SE_RiftAegis : StatusEffect
    {
        internal const string EffectName = "RM_SE_RiftAegis";

        public override void ModifyArmorMods(ref float armor)
        {
            armor += RiftConfig.AegisArmor.Value;
        }

        public override string GetIconText()
        {
            TimeSpan left = RiftAegis.CooldownLeft(m_character as Player);
            // Empty icon text while the aegis is ready.
            return left > TimeSpan.Zero ? RiftAegis.Format(left) : "";
        }

        public override string GetTooltipString()
        {
            float minutes = Mathf.Max(0f, RiftConfig.AegisCooldownMinutes.Value);
            string text = "$item_armor: <color=orange>+"
                          + RiftConfig.AegisArmor.Value.ToString("0.#", CultureInfo.InvariantCulture)
                          + "</color>\n$riftmagic_aegis_guard "
                          + minutes.ToString("0.#", CultureInfo.InvariantCulture)
                          + " $riftmagic_aegis_minutes.";
            // The cooldown line is read from the local player, not from m_character.
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return text;
            }

            TimeSpan left = RiftAegis.CooldownLeft(local);
            return text + "\n" + (left > TimeSpan.Zero
                ? "$riftmagic_aegis_readyin " + RiftAegis.Format(left)
                : "<color=#9be38f>$riftmagic_aegis_ready</color>");
        }
    }
}
