/*
 * When a VisEquipment that belongs to a player wakes, adds a RestPose and an ExtraHolsterVisual
 * component to its object if either is missing; other characters get neither.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Attach the extra visual that lands on back to player.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "Awake")]
    internal static class VisEquipment_Awake_Patch
    {
        private static void Postfix(VisEquipment __instance)
        {
            if (__instance.GetComponent<Player>() == null) return;
            if (__instance.GetComponent<RestPose>() == null)
                __instance.gameObject.AddComponent<RestPose>();
            if (__instance.GetComponent<ExtraHolsterVisual>() == null)
                __instance.gameObject.AddComponent<ExtraHolsterVisual>();
        }
    }
}
