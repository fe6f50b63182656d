/*
 * Keeps the camera from zooming while the holster wheel blocks input or adjust mode is active. The
 * prefix saves the private m_distance field, and the postfix writes it back after UpdateCamera.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>Camera distance without incidental scroll.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_Patch
    {
        static readonly AccessTools.FieldRef<GameCamera, float> Distance =
            AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static void Prefix(GameCamera __instance, out float __state)
        {
            __state = Distance(__instance);
        }
        private static void Postfix(GameCamera __instance, float __state)
        {
            // Any distance change made during this update is discarded, including zoom from
            // scrolling.
            if (HolsterWheel.BlocksInput || AdjustMode.Active)
                Distance(__instance) = __state;
        }
    }
}
