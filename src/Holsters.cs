using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace ValheimHolster;

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetRightHandEquipped))]
internal static class Motion_RightHand_Patch
{
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>
    /// This must run before the game replaces the instance, while the old one can still be measured
    /// and copied.
    /// </summary>
    private static void Prefix(VisEquipment __instance, int hash, out HandState __state)
    {
        __state = default;
        if (!Motion.On) return;
        int old = CurHash(__instance);
        if (old == hash) return;
        __state.OldHash = old;
        __state.Changed = true;
        GameObject oldInst = Inst(__instance);
        // When nothing was held there is no pose or ghost, but Changed still gives the new
        // instance a tween.
        if (old != 0 && oldInst != null)
        {
            Motion.Remember(__instance, old, Motion.Kind.Hand, oldInst.transform);
            Motion.SpawnGhost(__instance, oldInst, old, __instance.m_rightHand);
        }
    }

    // The new instance gets a tween that eases in from the recorded pose.
    private static void Postfix(VisEquipment __instance, int hash, HandState __state)
    {
        // Hash 0 means the hand was emptied, so there is no new instance to tween.
        if (!__state.Changed || hash == 0) return;
        GameObject inst = Inst(__instance);
        // Each instance gets at most one tween.
        if (inst != null && inst.GetComponent<MotionTween>() == null)
            inst.AddComponent<MotionTween>().Init(hash, Motion.Kind.Hand);
    }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetLeftHandEquipped))]
internal static class Motion_LeftHand_Patch
{
    private static readonly AccessTools.FieldRef<VisEquipment, int> CurHash =
        AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLeftItemHash");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Inst =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

    private static void Prefix(VisEquipment __instance, int hash, out HandState __state)
    {
        __state = default;
        if (!Motion.On) return;
        int old = CurHash(__instance);
        if (old == hash) return;
        __state.OldHash = old;
        __state.Changed = true;
        GameObject oldInst = Inst(__instance);
        if (old != 0 && oldInst != null)
        {
            Motion.Remember(__instance, old, Motion.Kind.Hand, oldInst.transform);
            Motion.SpawnGhost(__instance, oldInst, old, __instance.m_leftHand);
        }
    }

    private static void Postfix(VisEquipment __instance, int hash, HandState __state)
    {
        if (!__state.Changed || hash == 0) return;
        GameObject inst = Inst(__instance);
        if (inst != null && inst.GetComponent<MotionTween>() == null)
            inst.AddComponent<MotionTween>().Init(hash, Motion.Kind.Hand);
    }
}

[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachBackItem))]
internal static class Motion_BackItem_Patch
{
    private static void Postfix(int hash, GameObject __result)
    {
        // Each new back instance gets a body tween that eases in from a recorded hand pose.
        if (__result == null || hash == 0) return;
        if (__result.GetComponent<MotionTween>() == null)
            __result.AddComponent<MotionTween>().Init(hash, Motion.Kind.Body);
    }
}

// ============================================================
// Whenever the local player's equipment changes, the extra holster is marked dirty so it
// refreshes.
// ============================================================
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class Motion_Equip_Patch
{
    private static void Postfix(Humanoid __instance)
    {
        // The holster is marked dirty after every equip, whether or not it succeeded.
        if (__instance == Player.m_localPlayer)
            ExtraHolster.MarkDirty();
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class Motion_Unequip_Patch
{
    private static void Postfix(Humanoid __instance)
    {
        if (__instance == Player.m_localPlayer)
            ExtraHolster.MarkDirty();
    }
}

// ============================================================
// HOLSTER LOGIC
//
// On a successful equip of a hand item, whatever left the hands is kept as the hidden
// (holstered) item of its side, so it shows on the back. A weapon equipped at the top
// level may also bring the shield along.
// ============================================================

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class Humanoid_EquipItem_Patch
{
    private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out EquipState __state)
    {
        // The depth rises before any early return. The finalizer always lowers it, even if
        // EquipItem throws, so it can't drift.
        HolsterLogic.EquipDepth++;
        __state = default;
        if (HolsterLogic.Busy) return;
        if (!HolsterLogic.IsActive(__instance)) return;
        if (!HolsterConfig.HolsterOnSwap.Value) return;

        if (!HolsterLogic.IsHandItem(item)) return;

        // This snapshot is taken before the equip, so the postfix can tell what left the hands.
        __state.Track = true;
        __state.Right = VanillaAccess.RightItem(__instance);
        __state.Left = VanillaAccess.LeftItem(__instance);
        __state.HiddenRight = VanillaAccess.HiddenRightItem(__instance);
        __state.HiddenLeft = VanillaAccess.HiddenLeftItem(__instance);
    }

    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, EquipState __state)
    {
        // A failed equip changes nothing, and the snapshot is dropped.
        if (!__result) return;

        if (__state.Track)
        {
            Humanoid human = __instance;
            // The items that were in the hands before and are in neither hand now.
            ItemDrop.ItemData rightNow = VanillaAccess.RightItem(human);
            ItemDrop.ItemData leftNow = VanillaAccess.LeftItem(human);
            // An item still in either hand has not left, for example one moved to the other hand.
            ItemDrop.ItemData lastRight = __state.Right != null && __state.Right != rightNow && __state.Right != leftNow ? __state.Right : null;
            ItemDrop.ItemData lastLeft = __state.Left != null && __state.Left != rightNow && __state.Left != leftNow ? __state.Left : null;
            if (lastRight != null || lastLeft != null) HolsterLogic.RememberLast(human, lastRight, lastLeft);

            // Each side holsters the item that just left its hand, or else keeps its earlier
            // hidden item - unless that is the item now being equipped.
            ItemDrop.ItemData right = HolsterLogic.StillHolsterable(human, lastRight) ? lastRight
                : HolsterLogic.StillHolsterable(human, __state.HiddenRight) && __state.HiddenRight != item ? __state.HiddenRight : null;

            ItemDrop.ItemData left = HolsterLogic.StillHolsterable(human, lastLeft) ? lastLeft
                : HolsterLogic.StillHolsterable(human, __state.HiddenLeft) && __state.HiddenLeft != item ? __state.HiddenLeft : null;

            // Hidden items are written first, then the visuals are rebuilt so the back shows them.
            VanillaAccess.HiddenRightItem(human) = right;
            VanillaAccess.HiddenLeftItem(human) = left;

            VanillaAccess.SetupVisEquipment(human);
        }

        // Only the outermost equip may bring the shield along, so the shield's own equip
        // does not loop back here.
        if (!HolsterLogic.Busy && HolsterLogic.EquipDepth == 1 && HolsterLogic.IsActive(__instance))
            HolsterLogic.TryAutoEquipShield(__instance, item);
    }

    private static void Finalizer() { HolsterLogic.EquipDepth--; }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class Humanoid_UnequipItem_Patch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Unequips done inside an equip are ignored, so swapping weapons doesn't put the shield
        // away.
        if (HolsterLogic.Busy || HolsterLogic.EquipDepth > 0) return;
        if (!HolsterLogic.IsActive(__instance)) return;
        // Only a one-handed weapon leaving the hand takes the shield with it.
        if (!HolsterLogic.IsOneHandWeapon(item)) return;

        // Weapon came out of a hand: put the shield away too.
        HolsterLogic.TryAutoUnequipShield(__instance);
    }
}
