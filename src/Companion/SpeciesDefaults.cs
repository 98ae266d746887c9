/*
 * Holds per-species starting values for titles and flavor text, eye and saddle placement, riding
 * and combat numbers, as plain public fields with their defaults set inline.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RiftMagic.Companion
{
    /// <summary>
    /// Per-species default values.
    /// </summary>
    internal class SpeciesDefaults
    {
        public string Title = "";
        public string Flavor = "";
        public float EyeForward, EyeUp;
        /// <summary>
        /// The only eye placement value with a nonzero default; the others start at 0.
        /// </summary>
        public float EyeSize = 0.1f;
        public float EyeSpacing;
        /// <summary>Empty when the creature has no extra pairs.</summary>
        public string Eyes2 = "", Eyes3 = "", Eyes4 = "";
        public float SaddleScale = 1f;
        public float SaddleHeight, SaddleForward, SaddleYaw;
        public string SaddleBone = "";
        public string EyeBone = "";
        public float RideJumpHeight = 1f;
        public float RideJumpStamina = 5f;
        public float RideAirJumpStamina = 12f;
        public float EyeYaw, EyeRotate;

        public string SaddleModel = "";
        public float Size;
        public float SizePerStar;
        public float BreathDamage;
        public float TrampleDamage, PeckDamage;
        public string BindMessage = "";
        public string FlavorNoStars = "";
        public int RideMinStars, BreathMinStars;
        public float BreathCooldown = 4f;
        /// <summary>
        /// Nullable and null by default, unlike the other floats, so an unset speed can be told
        /// apart from zero.
        /// </summary>
        public float? RideRunSpeed, RideSprintSpeed;
        public int RideAirJumps;
        public bool RideFeatherFall;
        public float RideHeadLift;
        public bool Prebind;
    }
}
