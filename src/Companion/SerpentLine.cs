using System.Collections.Generic;
using RiftMagic.Config;
using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Companion
{
    // A line bites into a serpent hooked on a precious pearl and the serpent
    // fights back.
    //
    // Vanilla already reels a fish in; the serpent adds what fish are too small
    // to need - it runs from the pull, so it has to be followed, and once it is
    // tired it is landed.
    internal class SerpentLine : MonoBehaviour
    {
        /// <summary>
        /// Seconds between searches for a serpent while none is being lured. The timer is left
        /// alone while a lure runs, so after a lure is dropped the next search waits the full two
        /// seconds.
        /// </summary>
        private const float SearchInterval = 2f;

        // The serpent comes up to the float to bite.
        private const float BiteRange = 3.5f;
        /// <summary>
        /// Velocity change, in metres per second, given to the float downward at the bite.
        /// </summary>
        private const float BiteYank = 20f;

        /// <summary>
        /// Line limits, in metres. Reeling never takes the line below MinLine. A thrashing serpent
        /// within TautSlack of the line's length pays it out at PayOutSpeed per second. A serpent
        /// more than LostSlack beyond it breaks it. With the line at 20 m, a thrashing serpent 19 m
        /// out is at the limit, and one 51 m out snaps it.
        /// </summary>
        private const float MinLine = 8f;
        private const float PayOutSpeed = 6f;
        private const float TautSlack = 1f;
        private const float LostSlack = 30f;

        /// <summary>
        /// Phase lengths in seconds, drawn afresh each time the serpent switches between thrashing
        /// and resting.
        /// </summary>
        private const float ThrashMin = 3f;
        private const float ThrashMax = 6f;
        private const float RestMin = 3f;
        private const float RestMax = 5f;

        /// <summary>
        /// Added to or taken from tired per second, before dividing by difficulty; tired reaching 1
        /// lands the serpent. At difficulty 1, 20 s of reeling during rests lands it, while towing
        /// alone would take about 83 s.
        /// </summary>
        private const float TireReelingAtRest = 0.05f;
        private const float TireTowing = 0.012f;
        private const float RecoverAtRest = 0.01f;

        // Reeling through a thrash phase puts a load on the line.
        private const float StrainReelingThrash = 0.6f;
        /// <summary>
        /// Strain falls by this much per second whenever the angler is not reeling through a
        /// thrash, and strain at 1 breaks the line. A one-star serpent with no harpoon snaps it
        /// after about 1.7 s of reeling through a thrash, with the warning at about 0.8 s.
        /// </summary>
        private const float StrainRelief = 0.4f;

        // The serpent's power, from its star: each further star adds this much
        // to both how hard it fights and how long it takes to tire. A one-star
        // serpent is unchanged.
        private const float StarStrength = 0.35f;

        /// <summary>
        /// Stamina per second. HookedStaminaPerSec is drawn for the whole fight. StrainStamina
        /// comes on top of the float's own pull cost while reeling and is scaled by strength. Both
        /// shrink toward the float's max-skill multiplier as Fishing rises.
        /// </summary>
        private const float HookedStaminaPerSec = 2f;
        private const float StrainStamina = 6f;

        // How fast the Serpent can pull the boat it is tethered to.
        internal const float TowAcceleration = 9f;
        /// <summary>
        /// Speed cap handed to SerpentTow with every pull.
        /// </summary>
        private const float TowMaxSpeed = 10f;

        // How long the angler may be off the boat before the line is lost.
        private const float OffBoatGrace = 4f;

        // A harpoon lodged in the serpent adds to the fight rather than
        // breaking it off: the serpent tires faster.
        private const float TireHarpooned = 0.02f;

        /// <summary>
        /// Applied to the strain gained and to the tow pull while a harpoon holds the serpent: 0.5
        /// halves both.
        /// </summary>
        private const float HarpoonShare = 0.5f;

        // Written to the monster's ZDO for the HUD.
        private const float SyncInterval = 0.25f;

        private FishingFloat float_;
        private Tameable serpent;
        private SerpentLure lure;
        private float searchTimer;

        /// <summary>
        /// Allowed line length in metres, always kept between MinLine and maxLine.
        /// </summary>
        private float line;
        private float maxLine;
        // This fight's strength, from the serpent's stars.
        private float strength = 1f;

        private bool thrashing;
        /// <summary>
        /// Seconds left in the current phase. tired and strain both start at 0, and either reaching
        /// 1 ends the fight: tired by landing, strain by a break.
        /// </summary>
        private float phaseTimer;
        private float tired;
        private float strain;
        /// <summary>
        /// Reset at each phase, so the strain warning shows at most once per thrash.
        /// </summary>
        private bool strainWarned;

        /// <summary>
        /// Set in Hook and never set back to false in this class. Once it is true, the float's
        /// FixedUpdate patch hands each tick to FightStep.
        /// </summary>
        internal bool Hooked { get; private set; }
        private Ship ship;
        /// <summary>
        /// Seconds the angler has been off the boat; stepping back onto any boat zeroes it.
        /// </summary>
        private float offBoat;

        private float syncTimer;
        private bool ended;

        private void Awake()
        {
            float_ = GetComponent<FishingFloat>();
        }

        private void OnDestroy()
        {
            // Land and Lose null lure before destroying the float, so only a float destroyed some
            // other way releases its lure here.
            if (lure != null)
                lure.Release(Hooked ? Owner() : null);
            EndShared();
        }

        // Called from landing, losing and OnDestroy, whichever comes first -
        // the guard keeps a second call from doing it all again.
        private void EndShared()
        {
            if (ended)
                return;
            ended = true;
            // Only the owner of the serpent's ZDO clears the readout.
            ZNetView nv = serpent != null ? serpent.m_nview : null;
            if (nv != null && nv.IsValid() && nv.IsOwner())
                SerpentFightHud.Clear(nv.GetZDO());
            // A tow is only ever sent once hooked, so before that there is none to release.
            if (Hooked && ship != null)
                SerpentTow.Release(ship);
        }

        private Player Owner()
        {
            return float_ != null ? float_.GetOwner() as Player : null;
        }

        /// <summary>
        /// Standing on a ship counts first; a player attached to one counts only through the ship
        /// they control.
        /// </summary>
        private static Ship ShipOf(Player player)
        {
            if (player == null)
                return null;
            Ship onShip = player.GetStandingOnShip();
            if (onShip != null)
                return onShip;
            return player.IsAttachedToShip() ? player.GetControlledShip() : null;
        }

        // Only while the angler is on the boat: attached to it or standing on it.
        private static bool OnBoat(Player player)
        {
            return player != null
                && (player.IsAttachedToShip() || player.GetStandingOnShip() != null);
        }

        private void FixedUpdate()
        {
            // Once hooked, FightStep runs instead, through the float's FixedUpdate patch.
            if (Hooked)
                return;
            // Only the float's owner runs the lure.
            if (float_ == null || !float_.m_nview.IsValid() || !float_.m_nview.IsOwner())
                return;
            Player owner = Owner();
            if (owner == null)
                return;

            if (lure == null)
            {
                searchTimer -= Time.fixedDeltaTime;
                if (searchTimer > 0f)
                    return;
                searchTimer = SearchInterval;
                if (CanLure(owner))
                    StartLure(FindSerpent(owner.GetPlayerID()), owner);
                return;
            }

            // Leaving the boat, the water or the Ocean, or the serpent dying, drops the lure, and
            // searching resumes after SearchInterval.
            if (!CanLure(owner) || !Alive(serpent))
            {
                lure.Release(null);
                lure = null;
                if (serpent != null && serpent.m_nview.IsValid() && serpent.m_nview.IsOwner())
                    SerpentFightHud.Clear(serpent.m_nview.GetZDO());
                serpent = null;
                return;
            }

            KeepOwnership();
            syncTimer -= Time.fixedDeltaTime;
            if (syncTimer <= 0f)
            {
                syncTimer = SyncInterval;
                // Refreshing the claim every SyncInterval keeps other anglers' searches passing
                // this serpent over.
                SerpentFightHud.Claim(serpent.m_nview.GetZDO(), owner.GetPlayerID());
            }

            Vector3 head = serpent.GetComponent<Character>().GetHeadPoint();
            // The bite waits until the head is within BiteRange of the float.
            if (Vector3.Distance(head, float_.transform.position) > BiteRange)
                return;
            Hook(owner);
        }

        private bool CanLure(Player owner)
        {
            if (!OnBoat(owner))
                return false;
            if (!float_.IsInWater())
                return false;
            return Heightmap.FindBiome(transform.position) == Heightmap.Biome.Ocean;
        }

        // Only a living, untamed serpent that nobody is luring yet and that
        // no other player has claimed is eligible.
        private Tameable FindSerpent(long playerId)
        {
            // Candidates are ranked by distance from the float. The nearest wins, and on a tie the
            // first one found stays. Returns null when none qualifies.
            var found = new List<Character>();
            Character.GetCharactersInRange(transform.position, RiftConfig.SerpentLureRange.Value, found);
            Tameable pick = null;
            float best = float.MaxValue;
            foreach (var character in found)
            {
                Tameable candidate = character.GetComponent<Tameable>();
                if (candidate == null || !SerpentTaming.IsSerpent(candidate) || candidate.IsTamed())
                    continue;
                // A serpent already carrying a SerpentLure has been taken by another float.
                if (!Alive(candidate) || candidate.GetComponent<SerpentLure>() != null)
                    continue;
                if (SerpentFightHud.ClaimedByOther(candidate.m_nview.GetZDO(), playerId))
                    continue;
                float d = Vector3.Distance(transform.position, character.transform.position);
                if (d >= best)
                    continue;
                best = d;
                pick = candidate;
            }
            return pick;
        }

        private void StartLure(Tameable target, Player owner)
        {
            // A null target means nothing was found, so nothing starts.
            if (target == null)
                return;
            serpent = target;
            // Ownership is requested before the claim is written into the serpent's ZDO.
            KeepOwnership();
            SerpentFightHud.Claim(target.m_nview.GetZDO(), owner.GetPlayerID());
            // The lure sits on the serpent, where its presence also marks the serpent as taken for
            // FindSerpent and for the damage patch.
            lure = target.gameObject.AddComponent<SerpentLure>();
            lure.Float = transform;
        }

        private void KeepOwnership()
        {
            // Requested again on every tick that ownership is not held.
            ZNetView nv = serpent != null ? serpent.m_nview : null;
            if (nv != null && nv.IsValid() && !nv.IsOwner())
                nv.ClaimOwnership();
        }

        private static bool Alive(Tameable serpent)
        {
            Character body = serpent != null ? serpent.GetComponent<Character>() : null;
            // A serpent whose net view is gone counts as dead.
            return body != null && !body.IsDead() && body.m_nview != null && body.m_nview.IsValid();
        }

        private void Hook(Player owner)
        {
            Transform rod = float_.GetRodTop(owner);
            // Without a rod top nothing is hooked; Hooked stays false and the bite is tried again
            // on the next tick.
            if (rod == null)
                return;

            Hooked = true;
            ship = ShipOf(owner);
            // A fresh write on the first beat, not whatever last hooked something.
            syncTimer = 0f;
            // The pearl is spent at the bite, and only Lose gives it back.
            float_.m_baitConsumed = true;
            float_.m_nibbleEffect.Create(transform.position, Quaternion.identity, transform, 1f, -1);
            float_.m_body.AddForce(Vector3.down * BiteYank, ForceMode.VelocityChange);
            float_.m_body.isKinematic = true;

            Character body = serpent.GetComponent<Character>();
            // The line is never under 13 m, whatever the float's own maximum.
            maxLine = Mathf.Max(13f, float_.m_maxDistance);
            // The line starts at the real distance, clamped. A serpent 5 m out starts the line at
            // 8 m; one 40 m out with maxLine 13 starts it at 13 m.
            line = Mathf.Clamp(Vector3.Distance(rod.position, body.GetCenterPoint()), MinLine, maxLine);
            // A three-star serpent gets 1 + 0.35 × 2 = 1.7, while level 0 or 1 gives 1.
            strength = 1f + StarStrength * Mathf.Max(0, body.GetLevel() - 1);
            lure.Hook(line);

            // Every fight opens with a thrash.
            StartPhase(true);
            float_.Message("$riftmagic_serpent_hooked", true);
        }

        private void StartPhase(bool thrashing)
        {
            this.thrashing = thrashing;
            phaseTimer = thrashing
                ? Random.Range(ThrashMin, ThrashMax)
                : Random.Range(RestMin, RestMax);
            lure.Thrashing = thrashing;
            strainWarned = false;

            if (thrashing)
                float_.Message("$riftmagic_serpent_thrash", true);
            else
                float_.Message("$riftmagic_serpent_rest", true);
        }

        // Called from the float's own FixedUpdate in place of its fish pull.
        private void FightStep()
        {
            float dt = Time.fixedDeltaTime;
            Player owner = Owner();
            // With a null owner, no pearl is returned or broken.
            if (owner == null || owner.IsDead())
            {
                Lose(null, "$msg_fishing_linebroke");
                return;
            }
            if (!Alive(serpent))
            {
                Lose(owner, "$msg_fishing_lost");
                return;
            }

            Transform rod = float_.GetRodTop(owner);
            // Attacking or drawing a bow breaks the line.
            if (rod == null || owner.InAttack() || owner.IsDrawingBow())
            {
                Lose(owner, "$msg_fishing_linebroke");
                return;
            }

            // Off the boat the line holds for a short grace on the boat it
            // was last towing.
            Ship onShip = ShipOf(owner);
            if (onShip == null)
            {
                // The warning shows only on the first tick off the boat.
                if (offBoat <= 0f)
                    float_.Message("$riftmagic_serpent_offboat_warn", true);
                offBoat += dt;
                // If no boat was ever recorded, the serpent is lost at once.
                if (offBoat > OffBoatGrace || ship == null)
                {
                    Lose(owner, "$riftmagic_serpent_offboat");
                    return;
                }
                // Through the grace period, the tow keeps acting on the last boat.
                onShip = ship;
            }
            else
                offBoat = 0f;
            // Changing boats frees the old one from the tow.
            if (onShip != ship)
            {
                if (ship != null)
                    SerpentTow.Release(ship);
                ship = onShip;
            }

            KeepOwnership();
            float skill = owner.GetSkillFactor(Skills.SkillType.Fishing);
            owner.UseStamina(Mathf.Lerp(HookedStaminaPerSec, HookedStaminaPerSec * float_.m_pullStaminaUseMaxSkillMultiplier, skill) * dt);
            // Running out of stamina loses the serpent.
            if (!owner.HaveStamina(0f))
            {
                Lose(owner, "$msg_fishing_lost");
                return;
            }

            phaseTimer -= dt;
            if (phaseTimer <= 0f)
                StartPhase(!thrashing);

            var serpentBody = serpent.GetComponent<Character>();
            Vector3 center = serpentBody.GetCenterPoint();
            float distanceOut = Vector3.Distance(rod.position, center);

            // The star strengthens the fight itself, not only the toll it takes
            // of the line: a longer one to hold out.
            float difficulty = Mathf.Max(0.1f, RiftConfig.SerpentFightDifficulty.Value) * strength;

            bool helped = Harpooned(serpentBody);

            bool blocking = owner.IsBlocking();

            // Holding block is the reel. It costs stamina in every phase but draws line in only
            // while the serpent rests.
            if (blocking)
            {
                float pull = float_.m_pullStaminaUse + StrainStamina * strength;
                owner.UseStamina(Mathf.Lerp(pull, pull * float_.m_pullStaminaUseMaxSkillMultiplier, skill) * dt);
                if (!thrashing)
                {
                    float before = line;
                    float reel = Mathf.Lerp(float_.m_pullLineSpeed, float_.m_pullLineSpeedMaxSkill, skill);
                    line = Mathf.Max(MinLine, line - reel * dt);
                    // The length is shown only when its whole-metre part changes.
                    if ((int)line != (int)before)
                        float_.Message(line.ToString("0m"), false);
                }
                // The timer gains 2 per second, so Fishing is raised about twice for each second
                // of reeling.
                float_.m_fishingSkillImproveTimer += dt * 2f;
                if (float_.m_fishingSkillImproveTimer > 1f)
                {
                    float_.m_fishingSkillImproveTimer = 0f;
                    owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
                }
            }

            if (blocking && thrashing)
            {
                // A harpoon takes half the load off the line.
                strain += StrainReelingThrash * strength * (helped ? HarpoonShare : 1f) * dt;
                if (strain > 0.5f && !strainWarned)
                {
                    strainWarned = true;
                    float_.Message("$riftmagic_serpent_strain", true);
                }
            }
            else
                strain = Mathf.Max(0f, strain - StrainRelief * dt);
            if (strain >= 1f)
            {
                Lose(owner, "$msg_fishing_linebroke");
                return;
            }

            // Only a thrashing serpent at the limit is still winning.
            bool winning = false;
            // A thrashing serpent within TautSlack of the full line takes more line and tows the
            // boat.
            if (thrashing && distanceOut >= line - TautSlack)
            {
                if (line < maxLine)
                    line = Mathf.Min(maxLine, line + PayOutSpeed * dt);
                winning = true;
            }

            // Reeling during a rest takes precedence. A resting serpent that is neither reeled nor
            // harpooned recovers, while a thrash short of the limit neither tires nor rests it.
            if (blocking && !thrashing)
                tired += TireReelingAtRest / difficulty * dt;
            else if (winning)
                tired += TireTowing / difficulty * dt;
            else if (!thrashing && !helped)
                tired = Mathf.Max(0f, tired - RecoverAtRest * dt);
            // A harpoon in it tires the serpent whatever the line does.
            if (helped)
                tired += TireHarpooned / difficulty * dt;
            if (tired >= 1f)
            {
                Land(owner);
                return;
            }

            // This is checked after landing, so a serpent that tires on the same step is landed,
            // not lost.
            if (distanceOut - line > LostSlack)
            {
                Lose(owner, "$msg_fishing_linebroke");
                return;
            }

            lure.Line = line;
            lure.Rod = rod.position;
            // The float rides on the serpent's head.
            float_.m_body.MovePosition(serpentBody.GetHeadPoint());
            float_.m_rodLine.SetSlack(0f);

            // The readout and the tow are refreshed a few times a second.
            syncTimer -= dt;
            if (syncTimer <= 0f)
            {
                syncTimer = SyncInterval;
                var zdo = serpent.m_nview.GetZDO();
                SerpentFightHud.Claim(zdo, owner.GetPlayerID());
                SerpentFightHud.Write(zdo, tired, strain, thrashing, helped);
                // The pull is zero whenever the serpent is not winning.
                SerpentTow.Send(onShip, winning ? TowPull(onShip, center, helped) : Vector3.zero, TowMaxSpeed);
            }
        }

        private static bool Harpooned(Character body)
        {
            // Any harpoon with an attacker set that has not broken counts.
            foreach (StatusEffect effect in body.GetSEMan().GetStatusEffects())
            {
                var harpoon = effect as SE_Harpooned;
                if (harpoon != null && harpoon.m_attacker != null && !harpoon.m_broken)
                    return true;
            }
            return false;
        }

        // The serpent drags the boat toward itself, with its star's strength,
        // and only half as hard while a harpoon holds it.
        private Vector3 TowPull(Ship ship, Vector3 serpentCenter, bool harpooned)
        {
            // The pull is horizontal only. Within 0.1 m of the boat's centre of mass there is no
            // direction to pull in.
            Vector3 toward = serpentCenter - ship.m_body.worldCenterOfMass;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f)
                return Vector3.zero;
            // A two-star serpent with a harpoon in it pulls with 9 × 1.35 × 0.5 ≈ 6.1.
            return toward.normalized * TowAcceleration * strength * (harpooned ? HarpoonShare : 1f);
        }

        private void Land(Player owner)
        {
            // The lure is cleared before the Destroy below brings on OnDestroy, so it is released
            // only once.
            SerpentLure lure = this.lure;
            Tameable serpent = this.serpent;
            this.lure = null;
            lure.Release(null);
            EndShared();

            // The serpent is tamed before the float goes.
            SerpentTaming.Tame(serpent, owner);
            float_.m_nview.Destroy();
        }

        private void Lose(Player owner, string message)
        {
            float_.Message(message, true);
            float_.m_lineBreakEffect.Create(transform.position, Quaternion.identity);
            // The pearl breaks with the configured chance; otherwise it is
            // given back, or dropped beside the angler if there is no room.
            if (owner != null)
            {
                // Random.value × 100 is compared against the percentage. A BreakChance of 20
                // breaks about one pearl in five, and 0 never breaks one.
                if (Random.value * 100f < RiftConfig.PearlBreakChance.Value)
                    owner.Message(MessageHud.MessageType.TopLeft, "$riftmagic_serpent_pearlbroke");
                else
                {
                    GameObject pearl = ZNetScene.instance.GetPrefab("RM_SerpentPearl");
                    // The pearl goes back into the inventory when it fits; otherwise it is dropped
                    // one metre above the angler.
                    if (pearl != null && owner.GetInventory().CanAddItem(pearl, 1))
                        owner.GetInventory().AddItem(pearl, 1);
                    else if (pearl != null)
                        ItemDrop.OnCreateNew(Instantiate(pearl, owner.transform.position + Vector3.up, Quaternion.identity), false);
                    owner.Message(MessageHud.MessageType.TopLeft, "$riftmagic_serpent_pearlback");
                }
            }

            // Cleared before Destroy for the same reason as in Land.
            SerpentLure held = lure;
            lure = null;
            if (held != null)
                held.Release(owner);
            EndShared();
            float_.m_nview.Destroy();
        }

        // Only a float cast with the pearl as bait fights serpents.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
        private static class CastPearl
        {
            private static void Postfix(FishingFloat __instance, ItemDrop.ItemData ammo)
            {
                // Only a float cast with that pearl prefab gets a SerpentLine, and never two.
                if (ammo == null || ammo.m_dropPrefab == null || ammo.m_dropPrefab.name != "RM_SerpentPearl")
                    return;
                if (__instance.GetComponent<SerpentLine>() == null)
                    __instance.gameObject.AddComponent<SerpentLine>();
            }
        }

        // FightStep stands where the float's fish pull used to run once a
        // serpent is hooked.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
        private static class VanillaLine
        {
            private static bool Prefix(FishingFloat __instance)
            {
                // Non-owners, and floats without a hooked serpent, run the vanilla update.
                // Returning false skips that update entirely for the owner of a hooked float.
                if (!__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner())
                    return true;
                var line = __instance.GetComponent<SerpentLine>();
                if (line == null || !line.Hooked)
                    return true;
                line.FightStep();
                return false;
            }
        }

        // A harpoon in a hooked serpent pays out rather than yanking it in
        // against the line.
        [HarmonyPatch(typeof(SE_Harpooned), nameof(SE_Harpooned.UpdateStatusEffect))]
        private static class HarpoonPaysOut
        {
            private static void Prefix(SE_Harpooned __instance)
            {
                if (__instance.m_attacker == null || __instance.m_character == null)
                    return;
                var lure = __instance.m_character.GetComponent<SerpentLure>();
                if (lure == null || !lure.Hooked)
                    return;
                float range = Vector3.Distance(
                    __instance.m_attacker.transform.position,
                    __instance.m_character.transform.position);
                // The base distance never drops below the range minus half the break distance, nor
                // rises above the maximum. At 20 m with a break distance of 10 it is held at 15 m
                // or more, so the harpoon pays out rather than pulling.
                float floor = Mathf.Max(__instance.m_baseDistance, range - __instance.m_breakDistance * 0.5f);
                __instance.m_baseDistance = Mathf.Min(floor, __instance.m_maxDistance);
            }
        }

        // Players do no damage, push or stagger to a hooked serpent.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class NoHarmWhileHooked
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // A zero Active count skips the component lookup on every hit.
                if (SerpentLure.Active <= 0 || hit == null)
                    return;
                var lure = __instance.GetComponent<SerpentLure>();
                if (lure == null || !lure.Hooked)
                    return;
                // Only hits from players are zeroed; other attackers still harm the serpent.
                if (!(hit.GetAttacker() is Player))
                    return;
                hit.m_damage = default(HitData.DamageTypes);
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
        }

        // No fish nibbles at the pearl.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
        private static class NoFishNibble
        {
            private static bool Prefix(FishingFloat __instance)
            {
                // A float baited with the pearl gets no nibble, so only the serpent bites it.
                return __instance.GetBait() != "RM_SerpentPearl";
            }
        }
    }
}
