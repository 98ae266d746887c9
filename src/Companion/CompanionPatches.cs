/*
 * Harmony patches that send the stock taming, saddle, player-input and character code to a
 * RiftCompanion when the creature is a bound pet, and leave other creatures on the stock path. A
 * prefix that returns false replaces the stock method and sets __result itself. Prefix and postfix
 * pairs pass a saved field or input through __state so they can change it before the stock code
 * and put it back afterwards. Saddle patches reach the pet through the saddle's character, while
 * the feeding, interaction, death and health patches go through the Tameable or Character
 * component.
 */
using System.Text;
using HarmonyLib;
using RiftMagic.Spells;
using RiftMagic.Visuals;
using RiftMagic.Companion;
using RiftMagic.Creatures;
using RiftMagic.Net;

namespace RiftMagic.Companion
{
    internal static class CompanionPatches
    {
        // The bound companion on a saddle's character, or null.
        private static RiftCompanion PetOf(Sadle sadle)
        {
            // Also returns null for an unbound companion, so every saddle patch that checks for
            // null treats unbound companions like stock creatures.
            var character = sadle.m_character;
            if (character == null)
            {
                return null;
            }

            var pet = character.GetComponent<RiftCompanion>();
            return pet != null && pet.IsBound ? pet : null;
        }

        // A swimming sea mount that is not being driven at a run regains stamina as if at rest.
        private static bool SeaMountAtEase(Sadle saddle)
        {
            var pet = PetOf(saddle);
            // All four conditions must hold: a bound pet, riding data, a sea mount, and the
            // character currently swimming.
            if (pet == null
                || pet.Riding == null
                || !pet.Riding.SeaMount
                || !saddle.m_character.IsSwimming())
            {
                return false;
            }

            // The mount is only denied this while it runs at Run speed with steering input and a
            // valid rider. For example, Run speed with no input still counts as at ease.
            return !(saddle.m_speed == Sadle.Speed.Run
                    && saddle.m_controlDir.sqrMagnitude > 0f
                    && saddle.HaveValidUser());
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class TameableAwake
        {
            /// <summary>
            /// Runs for every Tameable; TryAttach decides whether a companion is attached.
            /// </summary>
            private static void Postfix(Tameable __instance) => RiftCompanion.TryAttach(__instance);
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class TameableUseItem
        {
            /// <summary>
            /// Saddle items are handled for any creature that has a RiftCompanion, bound or not,
            /// and food only for a bound one. Every other case falls through to the stock UseItem.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || user == null)
                {
                    return true;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                if (SaddleFactory.IsSaddleItem(item))
                {
                    var bearer = user as Player;
                    if (bearer == null)
                    {
                        // Only a Player can apply a saddle; any other humanoid gets the stock
                        // behaviour.
                        return true;
                    }

                    if (pet == null)
                    {
                        bearer.Message(MessageHud.MessageType.Center, "$riftmagic_pet_cannot");
                        // Reports the item as handled but only shows the refusal message.
                        __result = true;
                        return false;
                    }

                    __result = pet.ApplySaddle(bearer, item);
                    return false;
                }

                if (pet != null && pet.IsBound && CompanionFood.IsFood(item))
                {
                    __result = pet.Feed(user, item);
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseItem))]
        private static class SadleUseItem
        {
            private static bool Prefix(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || user == null || !CompanionFood.IsFood(item))
                {
                    return true;
                }

                // The saddle sits under the creature, so the companion is searched for up the
                // hierarchy rather than through m_character as PetOf does.
                var pet = __instance.GetComponentInParent<RiftCompanion>();
                if (pet == null || !pet.IsBound)
                {
                    return true;
                }

                __result = pet.Feed(user, item);
                return false;
            }
        }

        // Only the owner may use a bound pet's saddle, and only once the pet can be ridden.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static class SadleInteract
        {
            private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                var rider = character as Player;
                var pet = PetOf(__instance);
                if (rider == null || pet == null)
                {
                    return true;
                }

                // Strangers always get false. The refusal is shown only on the first press and not
                // on repeat calls while the key is held.
                if (!pet.IsOwnedBy(rider))
                {
                    if (!repeat)
                    {
                        pet.RefuseStranger(rider);
                    }

                    __result = false;
                    return false;
                }

                // An alt use by the owner always falls through to the stock method, even when the
                // pet cannot be ridden yet.
                if (alt || pet.CanBeRidden)
                {
                    return true;
                }

                if (!repeat)
                {
                    rider.Message(MessageHud.MessageType.Center, pet.DisplayName + " $riftmagic_pet_tooyoung");
                }

                __result = false;
                return false;
            }
        }

        // Shows the pet's saddle name and, to anyone but the owner, who the pet is bound to; the original
        // hover text is restored afterwards.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static class SadleHoverText
        {
            private static void Prefix(Sadle __instance, out string __state)
            {
                // Swapping m_hoverText makes the stock method build its text around the saddle
                // name, and __state keeps the old value for the postfix.
                __state = __instance.m_hoverText;
                var pet = PetOf(__instance);
                if (pet != null)
                {
                    __instance.m_hoverText = pet.SaddleName;
                }
            }

            private static void Postfix(Sadle __instance, string __state, ref string __result)
            {
                var pet = PetOf(__instance);
                // For non-owners the result is rebuilt from the swapped name plus the owner line,
                // which replaces the stock text. An empty owner name shows as a question mark.
                if (pet != null && !pet.IsOwnedBy(Player.m_localPlayer))
                {
                    __result = Localization.instance.Localize(__instance.m_hoverText
                        + "\n<color=#b8a6d6>$riftmagic_pet_boundto " + (string.IsNullOrEmpty(pet.OwnerName) ? "?" : pet.OwnerName) + "</color>");
                }

                // Restored on every call, so the swap does not outlast a single hover query.
                __instance.m_hoverText = __state;
            }
        }

        // A bound pet's saddle is named after the pet's own saddle.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverName))]
        private static class SadleHoverName
        {
            private static void Postfix(Sadle __instance, ref string __result)
            {
                var pet = PetOf(__instance);
                if (pet != null)
                {
                    __result = Localization.instance.Localize(pet.SaddleName);
                }
            }
        }

        // The pet decides the stamina a rider has to work with.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetMaxStamina))]
        private static class SadleMaxStamina
        {
            private static void Postfix(Sadle __instance, ref float __result)
            {
                var pet = PetOf(__instance);
                if (pet != null)
                {
                    // The stock maximum is passed in so the pet can scale it or replace it.
                    __result = pet.RidingStamina(__result);
                }
            }
        }

        // Stamina use is scaled by the pet's swim or run drain.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseStamina))]
        private static class SadleUseStamina
        {
            private static void Prefix(Sadle __instance, ref float v)
            {
                var pet = PetOf(__instance);
                if (pet == null)
                {
                    return;
                }

                // For example, a stock cost of 10 with a swim drain of 0.5 becomes 5. While
                // swimming the swim factor applies, otherwise the run factor.
                v = v * (__instance.m_character.IsSwimming() ? pet.RiderSwimDrain : pet.RiderRunDrain);
            }
        }

        // The regen fields are scaled for the stock update and restored afterwards; a sea mount at ease
        // also regains stamina while swimming.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        private static class SadleUpdateStamina
        {
            private static void Prefix(Sadle __instance, out UnityEngine.Vector2 __state)
            {
                // Saved before the pet check so the postfix restores the same values for every
                // saddle, bound or not.
                __state = new UnityEngine.Vector2(__instance.m_staminaRegen, __instance.m_staminaRegenHungry);

                var pet = PetOf(__instance);
                if (pet == null)
                {
                    return;
                }

                // The fed and hungry rates are both multiplied by the same product. For example,
                // rider regen 2 and a food multiplier of 1.5 make each rate three times its stock
                // value for this update.
                var regen = pet.RiderRegen * pet.FoodRegenMultiplier;
                __instance.m_staminaRegen *= regen;
                __instance.m_staminaRegenHungry *= regen;
            }

            private static void Postfix(Sadle __instance, UnityEngine.Vector2 __state, float dt)
            {
                // This extra regen runs only after the regen delay has elapsed and outside an
                // attack. It is added on top of whatever the stock update already did.
                if (CompanionPatches.SeaMountAtEase(__instance)
                    && __instance.m_staminaRegenTimer <= 0f
                    && !__instance.m_character.InAttack())
                {
                    var stamina = __instance.GetStamina();
                    var max = __instance.GetMaxStamina();
                    if (stamina < max)
                    {
                        // Reads the scaled fields, which stay in place until they are restored
                        // below.
                        var regen = __instance.m_tambable.IsHungry()
                            ? __instance.m_staminaRegenHungry
                            : __instance.m_staminaRegen;
                        // Regen grows as stamina falls, and nothing extra is added at full
                        // stamina. With base 3, stamina 25 of 100 and dt 0.5, the rate becomes 3 +
                        // 0.75 × 3 = 5.25 per second and adds 2.625, capped at max.
                        regen += (1f - stamina / max) * regen;
                        __instance.SetStamina(UnityEngine.Mathf.Min(max, stamina + regen * dt));
                    }
                }

                __instance.m_staminaRegen = __state.x;
                __instance.m_staminaRegenHungry = __state.y;
            }
        }

        // A bound sea mount does not drown.
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateDrown))]
        private static class SadleUpdateDrown
        {
            private static bool Prefix(Sadle __instance)
            {
                var pet = PetOf(__instance);
                // Skips the stock UpdateDrown only for bound sea mounts; every other saddle keeps
                // the stock drowning.
                return pet == null || pet.Riding == null || !pet.Riding.SeaMount;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
        private static class SadleApplyControlls
        {
            private static void Postfix(Sadle __instance)
            {
                var pet = PetOf(__instance);
                if (pet != null)
                {
                    // Runs after each stock ApplyControlls call on a bound pet's saddle and passes
                    // the local player.
                    pet.SendRiderModifiers(Player.m_localPlayer);
                }
            }
        }

        // Hovering a bound pet's saddle aims both the hover object and the hover creature at the pet.
        [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
        private static class PlayerFindHoverObject
        {
            private static void Postfix(Player __instance, ref UnityEngine.GameObject hover, ref Character hoverCreature)
            {
                // Only the local player's hover is redirected.
                if (__instance != Player.m_localPlayer || hover == null)
                {
                    return;
                }

                // Looking up the parent Sadle makes any collider under the saddle redirect the
                // hover. hoverCreature becomes the ridden character so that character is targeted
                // as the creature.
                var sadle = hover.GetComponentInParent<Sadle>();
                var pet = sadle != null ? sadle.m_character : null;
                var bound = pet != null ? pet.GetComponent<RiftCompanion>() : null;
                if (bound == null || !bound.IsBound)
                {
                    return;
                }

                hover = bound.gameObject;
                hoverCreature = pet;
            }
        }

        // While mounted, the secondary attack goes to the mount's own attack, and held attack inputs are
        // put back on the player after the stock handler. Jump and crouch go to a controlled companion.
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class PlayerSetControls
        {
            /// <summary>
            /// Bit flags carried in __state from the prefix to the postfix.
            /// </summary>
            private const int HeldAttack = 1;
            private const int HeldSecondary = 2;

            private static void Prefix(
                Player __instance,
                ref bool jump,
                ref bool crouch,
                ref bool attack,
                ref bool secondaryAttack,
                ref bool secondaryAttackHold,
                bool dodge,
                out int __state)
            {
                __state = 0;
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                var mount = MountedCombat.Mount(__instance);
                if (mount != null)
                {
                    // A fresh secondary press requests the mount's attack, while a held secondary
                    // is swallowed without a new request. Both inputs are cleared so the player
                    // does not swing as well.
                    if (mount.MountAttack.Enabled && (secondaryAttack || secondaryAttackHold))
                    {
                        if (secondaryAttack)
                        {
                            mount.MountAttack.Request(__instance);
                        }

                        secondaryAttack = false;
                        secondaryAttackHold = false;
                    }

                    // Attack inputs are kept from the stock handler and set on the player in the
                    // postfix. The branch above has already cleared secondaryAttack whenever the
                    // mount attack is enabled, so HeldSecondary is set only when it is disabled.
                    if (attack)
                    {
                        __state |= HeldAttack;
                        attack = false;
                    }

                    if (secondaryAttack)
                    {
                        __state |= HeldSecondary;
                        secondaryAttack = false;
                    }
                }

                // Jump and crouch are only redirected while a companion is controlled; otherwise
                // they pass through unchanged.
                if (!jump && !crouch)
                {
                    return;
                }

                var riding = CompanionRiding.Controlled(__instance);
                if (riding == null)
                {
                    return;
                }

                // A jump during a dodge is left to the player. Otherwise the controlled companion
                // is asked to jump and the player's jump is dropped.
                if (jump && !dodge)
                {
                    riding.RequestJump(__instance);
                    jump = false;
                }

                if (crouch)
                {
                    // Crouch is turned into the stock jump input, so crouch alone reaches the
                    // stock handler as jump true and crouch false.
                    crouch = false;
                    jump = true;
                }
            }

            private static void Postfix(Player __instance, int __state)
            {
                // The postfix runs after the stock method has taken the inputs, so the flags are
                // written straight onto the player's fields.
                if ((__state & HeldAttack) != 0)
                {
                    __instance.m_attack = true;
                }

                if ((__state & HeldSecondary) != 0)
                {
                    __instance.m_secondaryAttack = true;
                }
            }
        }

        // On a scaled character the ground tilt normal is renormalized.
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
        private static class CharacterUpdateGroundTilt
        {
            private static void Postfix(Character __instance)
            {
                // Characters whose vertical scale is within 0.01 of 1 keep the stock normal
                // untouched.
                if (UnityEngine.Mathf.Abs(__instance.transform.lossyScale.y - 1f) < 0.01f)
                {
                    return;
                }

                var n = __instance.m_groundTiltNormal;
                var magnitude = n.magnitude;
                // Only a non-zero normal whose length is more than 0.0001 away from 1 is rescaled.
                // For example, a normal of length 1.2 is divided by 1.2.
                if (magnitude > 0.0001f && UnityEngine.Mathf.Abs(magnitude - 1f) > 0.0001f)
                {
                    __instance.m_groundTiltNormal = n / magnitude;
                }
            }
        }

        // Replaces `Tameable.Interact` for a bound, tamed pet: strangers may only pet it, the owner's alt
        // use removes the saddle, and a plain use goes to the pet.
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class TameableInteract
        {
            private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                var player = user as Player;
                if (player == null)
                {
                    return true;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                // Non-player users and creatures that are companion-less, unbound or untamed all
                // get the stock Interact.
                if (pet == null || !pet.IsBound || !__instance.IsTamed())
                {
                    return true;
                }

                if (!pet.IsOwnedBy(player))
                {
                    if (alt)
                    {
                        pet.RefuseStranger(player);
                    }

                    // A stranger's alt use is refused and returns false. A plain tap lets them pet
                    // the pet, and a hold does nothing.
                    __result = !alt && !hold && pet.PetBy(player);
                    return false;
                }

                if (alt)
                {
                    // While BlockHeld is set, the owner's alt use falls through to the stock
                    // Interact instead of unsaddling.
                    if (RiftCompanion.BlockHeld)
                    {
                        return true;
                    }

                    // Holding never unsaddles; only a single alt press does.
                    __result = !hold && pet.Unsaddle(player);
                    return false;
                }

                __result = pet.OnUse(player, hold);
                return false;
            }
        }

        // A bound pet's name carries its title.
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverName))]
        private static class TameableHoverName
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet == null || !pet.IsBound)
                {
                    return;
                }

                var title = pet.Title;
                if (string.IsNullOrEmpty(title))
                {
                    return;
                }

                // A named pet reads as the name, the localized joiner, then the title. An unnamed
                // pet shows only the title in place of the stock name.
                __result = pet.HasName ? __result + " " + Localization.instance.Localize("$riftmagic_pet_the") + " " + title : title;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class TameableHover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // An empty stock text is left empty.
                if (string.IsNullOrEmpty(__result))
                {
                    return;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet == null || !pet.IsBound || !__instance.IsTamed())
                {
                    return;
                }

                __result = pet.DecorateHover(__result);
            }
        }

        // Tells the pet whether a command started following (nobody was followed before it).
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.RPC_Command))]
        private static class TameableCommand
        {
            /// <summary>
            /// Reads the follow target before the stock command runs; an invalid view counts as
            /// having no target.
            /// </summary>
            private static void Prefix(Tameable __instance, out string __state) =>
                __state = __instance.m_nview != null && __instance.m_nview.IsValid()
                    ? __instance.m_nview.GetZDO().GetString(ZDOVars.s_follow, "")
                    : "";

            private static void Postfix(Tameable __instance, string __state)
            {
                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet != null)
                {
                    // An empty prior target is passed as true. Every creature with a RiftCompanion
                    // is told, bound or not.
                    pet.OnCommanded(string.IsNullOrEmpty(__state));
                }
            }
        }

        // Tells the pet its saddle came off.
        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static class TameableDropSaddle
        {
            private static void Postfix(Tameable __instance, bool __result)
            {
                // Only a saddle that the stock method actually dropped counts.
                if (!__result)
                {
                    return;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet != null)
                {
                    pet.OnSaddleRemoved();
                }
            }
        }

        // A bound pet drops its own saddle item at its quality.
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle))]
        private static class TameableSpawnSaddle
        {
            private static bool Prefix(Tameable __instance, UnityEngine.Vector3 flyDirection)
            {
                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet == null || !pet.IsBound)
                {
                    return true; // a stock pet stays on the stock path
                }

                // The saddle prefab and quality come from the pet, and the stock drop is skipped.
                SaddleFactory.SpawnSaddleItem(__instance, flyDirection, pet.SaddlePrefab, pet.SaddleQuality);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        private static class CharacterCheckDeath
        {
            private static bool Prefix(Character __instance)
            {
                // Only a living character whose health has reached zero or below goes on; every
                // other case runs the stock CheckDeath.
                if (__instance.IsDead() || __instance.GetHealth() > 0f)
                {
                    return true;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet == null || !pet.IsBound)
                {
                    return true;
                }

                // A successful rescue skips the stock death check for this call; otherwise the
                // stock check runs.
                return !pet.TryRescue();
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        private static class CharacterSetupMaxHealth
        {
            private static bool Prefix(Character __instance)
            {
                if (!RiftCompanion.IsBoundZdo(__instance))
                {
                    return true;
                }

                // The food bag is loaded from the ZDO on each call, so max health follows the
                // saved slots, and the stock SetupMaxHealth is skipped.
                var now = CompanionFood.Now;
                var food = CompanionFood.Load(__instance.m_nview.GetZDO());
                __instance.SetMaxHealth(RiftCompanion.BuffedMaxHealth(__instance, food, now));
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class CharacterRpcDamage
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                // Only the owner of the view records hits, so peers that do not own the character
                // record nothing.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                {
                    return;
                }

                CompanionBond.RecordHit(__instance, hit);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class CharacterOnDeath
        {
            private static void Prefix(Character __instance)
            {
                // Runs for every character before the stock OnDeath body.
                CompanionBond.OnVictimDeath(__instance);
            }
        }

        // A defensive pet only takes on threats.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy))]
        private static class BaseAIFindEnemy
        {
            private static void Postfix(BaseAI __instance, ref Character __result)
            {
                // Nothing to filter when no enemy was found.
                if (__result == null)
                {
                    return;
                }

                var pet = __instance.GetComponent<RiftCompanion>();
                if (pet == null || !pet.IsBound || pet.Stance != CompanionStance.Defensive)
                {
                    return;
                }

                if (!pet.IsThreat(__result))
                {
                    // A target that is not a threat is replaced with whatever FindThreat returns,
                    // which may be null.
                    __result = pet.FindThreat();
                }
            }
        }

        // Registers effects and RPCs once the game has started.
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class GameStart
        {
            private static void Postfix()
            {
                // Runs each time Game.Start runs, with species discovery after all the effect and
                // RPC registration.
                RiftFx.Register();
                TrailFx.Register();
                RiftAnchorMarker.RegisterRpcs();
                CompanionFollow.Register();
                CompanionStable.Register();
                Riftling.RegisterRpcs();
                CompanionBond.Register();
                RiftStableBeacon.RegisterRpcs();
                ServerRestart.RegisterRpcs();
                ServerBeacon.Start();
                CompanionSpecies.DiscoverAll();
            }
        }
    }
}
