using HarmonyLib;
using UnityEngine;

namespace RiftMagic.Patches
{
    /// <summary>
    /// A primary attack with the rift staff is refused while the secondary button is held,
    /// so the blink does not fire during the rift gesture.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SuppressBlinkDuringRiftGesture
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Secondary attacks always pass through, so only the primary attack can be refused.
            if (secondaryAttack) return true;
            Player player = __instance as Player;
            if (player == null || !player.m_secondaryAttackHold) return true;
            if (!RiftMagic.Items.StaffFactory.IsRiftStaff(player.m_rightItem)) return true;

            // A false result tells the caller that no attack started, and returning false skips
            // the original method.
            __result = false;
            return false;
        }
    }
}
