/*
 * Input filters for the holster wheel and adjust mode. Scroll input reads zero while either is
 * active. For the local player, SetControls gets attack, block and dodge cleared while the wheel
 * blocks clicks or adjust mode runs, and jump and crouch are also cleared in adjust mode.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static void Postfix(ref float __result)
        {
            if (HolsterWheel.BlocksInput || AdjustMode.Active) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            if (!(HolsterWheel.BlocksClicks || AdjustMode.Active) || __instance != Player.m_localPlayer) return;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = dodge = false;
            if (AdjustMode.Active) jump = crouch = false;
        }
    }
}
