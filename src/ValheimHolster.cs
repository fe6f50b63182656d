/*
 * Harmony patches that hook the holster logic into the game's hide and show, equip toggle,
 * back-item attach, input, camera, tooltip and inventory grid code. The Player.Update prefix sets
 * the per-frame flags HideKeyThisFrame and SuppressVanillaHide for the local player, the
 * HideHandItems and ShowHandItems patches read them during that same update, and the postfix
 * clears them. While HolsterWheel.BlocksInput is set, mouse look, combat controls, scroll input
 * and camera distance are held still. The remaining patches add a visual component to players,
 * report tooltip hovers, append holster hints to item tooltips and refresh inventory badges.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace ValheimHolster
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Patch
    {
        /// <summary>
        /// The keyboard Hide counts on press and the gamepad JoyHide on release; either one sets
        /// HideKeyThisFrame.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if ((UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
                return;
            bool buttonDown = ZInput.GetButtonDown("Hide");
            bool buttonUp = ZInput.GetButtonUp("JoyHide");
            HolsterLogic.HideKeyThisFrame = buttonDown | buttonUp;
            // Cleared at the start of each local update, so only a decision made in this frame can
            // suppress vanilla hiding.
            HolsterLogic.SuppressVanillaHide = false;
            if (HolsterConfig.Enabled.Value && HolsterConfig.WheelEnabled.Value && HolsterConfig.WheelGamepad.Value)
            {
                // On the gamepad the wheel opens on press; on release, if the wheel consumes it,
                // vanilla hiding is suppressed and HideKeyThisFrame is cleared, so the
                // HideHandItems prefix does not also swap.
                if (ZInput.GetButtonDown("JoyHide") && !Hud.InRadial() && VanillaAccess.TakeInput(__instance))
                    HolsterWheel.OnJoyHideDown();
                if (buttonUp && HolsterWheel.ConsumeJoyRelease())
                {
                    HolsterLogic.SuppressVanillaHide = true;
                    HolsterLogic.HideKeyThisFrame = false;
                }
            }
            // A keyboard Hide press goes to the wheel, and vanilla hide and show are suppressed
            // for the rest of this update.
            if (buttonDown && HolsterConfig.Enabled.Value && HolsterConfig.WheelEnabled.Value && !Hud.InRadial() && VanillaAccess.TakeInput(__instance))
            {
                HolsterLogic.SuppressVanillaHide = true;
                HolsterWheel.OnHideDown();
            }
        }
        private static void Postfix(Player __instance)
        {
            if ((UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
                return;
            // Clearing both flags limits them to this Update call, so HideHandItems or
            // ShowHandItems called at any other time sees them false.
            HolsterLogic.HideKeyThisFrame = false;
            HolsterLogic.SuppressVanillaHide = false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    internal static class Humanoid_HideHandItems_Patch
    {
        private static bool Prefix(Humanoid __instance, bool onlyRightHand, ref bool __result)
        {
            // The wheel already handled this press: don't let the vanilla toggle undo it.
            if (HolsterLogic.SuppressVanillaHide && !HolsterLogic.ModCall && HolsterLogic.IsLocal(__instance))
            {
                __result = false;
                return false;
            }
            // Checks run in order: a suppressed press is eaten; then mod-busy, right-hand-only and
            // non-key calls, an inactive player, a disabled swap option or swimming all fall
            // through to vanilla; a successful holster swap reports true.
            if (HolsterLogic.Busy || onlyRightHand || !HolsterLogic.HideKeyThisFrame)
                return true;
            if (!HolsterLogic.IsActive(__instance) || !HolsterConfig.SwapWithHideKey.Value)
                return true;
            if (((Character)__instance).IsSwimming())
                return true;
            if (HolsterLogic.SwapWithHolster(__instance))
            {
                __result = true;
                return false;
            }
            // With DoubleTapEmpty on, a mod call whose swap failed returns false and vanilla
            // hiding is skipped.
            if (HolsterLogic.ModCall && HolsterConfig.DoubleTapEmpty.Value)
            {
                __result = false;
                return false;
            }
            return true;
        }
        private static void Postfix(Humanoid __instance)
        {
            // With OnlyMarked on, after vanilla has stored the hidden hand items, each one
            // CanHolster rejects has its hidden slot set to null.
            if (!HolsterLogic.HideKeyThisFrame || !HolsterLogic.IsActive(__instance) || !HolsterConfig.OnlyMarked.Value)
                return;
            bool cut = false;
            ItemDrop.ItemData item = VanillaAccess.HiddenRightItem(__instance);
            ItemDrop.ItemData left = VanillaAccess.HiddenLeftItem(__instance);
            if (item != null && !HolsterLogic.CanHolster(item))
            {
                VanillaAccess.HiddenRightItem(__instance) = null;
                cut = true;
            }
            if (left != null && !HolsterLogic.CanHolster(left))
            {
                VanillaAccess.HiddenLeftItem(__instance) = null;
                cut = true;
            }
            // The visual equipment is rebuilt only when a slot was actually cleared.
            if (cut)
                VanillaAccess.SetupVisEquipment(__instance);
        }
    }
    [HarmonyPatch(typeof(Humanoid), "ToggleEquipped")]
    internal static class Humanoid_ToggleEquipped_Patch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // With LockHotbar on, toggling an equipped hand item that is not a tool is refused
            // (result false) while the inventory is closed; equipping and tools go through as
            // usual.
            if (!HolsterConfig.LockHotbar.Value || !HolsterLogic.IsActive(__instance))
                return true;
            // Rearranging the bags stays possible.
            if (InventoryGui.IsVisible())
                return true;
            if (!__instance.IsItemEquiped(item) || !HolsterLogic.IsHandItem(item) ||
                HolsterLogic.IsTool(item))
                return true;
            __result = false;
            return false;
        }
    }
    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class VisEquipment_AttachBackItem_Patch
    {
        private static bool Prefix(VisEquipment __instance, int hash, int variant, int quality, object[] __args, ref GameObject __result)
        {
            if (!HolsterConfig.Enabled.Value || (UnityEngine.Object)ObjectDB.instance == (UnityEngine.Object)null)
                return true;
            GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop itemDrop = (UnityEngine.Object)itemPrefab != (UnityEngine.Object)null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if ((UnityEngine.Object)itemDrop == (UnityEngine.Object)null)
                return true;
            // The back tool slot doubles as the one-hander's hip socket.
            if (!HolsterConfig.OneHandOnHip.Value || (UnityEngine.Object)__instance.m_backTool == (UnityEngine.Object)null || !HolsterLogic.GoesOnHip(itemDrop.m_itemData.m_shared))
                return true;
            // The side comes from the third argument; if it is missing or not a bool, rightSide
            // stays true.
            bool rightSide = true;
            if (__args != null && __args.Length > 2 && __args[2] is bool b)
                rightSide = b;
            // The left hip is used only when the left side is asked for and UseLeftHip is on;
            // otherwise the item goes to the back tool socket.
            bool left = !rightSide && HolsterConfig.UseLeftHip.Value;
            Transform attachPoint = !left ? __instance.m_backTool : HolsterJoints.Resolve(__instance, HolsterJoint.HipLeft);
            if ((UnityEngine.Object)attachPoint == (UnityEngine.Object)null)
            {
                // No left hip joint: fall back to the back tool.
                attachPoint = __instance.m_backTool;
                left = false;
            }
            GameObject gameObject = VanillaAccess.AttachItem(__instance, hash, variant, quality, attachPoint);
            // If attaching fails, vanilla AttachBackItem runs as usual.
            if ((UnityEngine.Object)gameObject == (UnityEngine.Object)null)
                return true;
            // The offset is applied after attaching and is told whether the left socket was
            // actually used.
            HolsterLogic.ApplyHipOffset(gameObject.transform, left, __instance.transform, itemDrop.m_itemData.m_shared);
            __result = gameObject;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
    internal static class Humanoid_ShowHandItems_Patch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Uses the same condition as the first HideHandItems check, so a press the wheel
            // handled can neither hide nor show the local player's items.
            return !HolsterLogic.SuppressVanillaHide || HolsterLogic.ModCall || !HolsterLogic.IsLocal(__instance);
        }
    }

    // While the wheel blocks input there is no mouse look.
    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    internal static class Player_SetMouseLook_Patch
    {
        private static bool Prefix() => !HolsterWheel.BlocksInput;
    }

    // ...and no attacks, blocks or dodges for the local player.
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool dodge)
        {
            // Only the local player's inputs are cleared, and only while the wheel blocks input.
            if (!HolsterWheel.BlocksInput || (UnityEngine.Object)__instance != (UnityEngine.Object)Player.m_localPlayer)
                return;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            block = false;
            blockHold = false;
            dodge = false;
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "Awake")]
    internal static class VisEquipment_Awake_Patch
    {
        private static void Postfix(VisEquipment __instance)
        {
            // Only objects that also have a Player component get the visual, and never twice.
            if ((UnityEngine.Object)__instance.GetComponent<Player>() == (UnityEngine.Object)null)
                return;
            // Added on Awake, before any Start runs.
            if ((UnityEngine.Object)__instance.GetComponent<ExtraHolsterVisual>() == (UnityEngine.Object)null)
                __instance.gameObject.AddComponent<ExtraHolsterVisual>();
        }
    }

    // Tooltip enter and exit are reported to HoverTracker.
    [HarmonyPatch(typeof(UITooltip), "OnPointerEnter")]
    internal static class UITooltip_OnPointerEnter_Patch
    {
        private static void Postfix(UITooltip __instance) =>
            HoverTracker.Enter(__instance.gameObject);
    }

    [HarmonyPatch(typeof(UITooltip), "OnPointerExit")]
    internal static class UITooltip_OnPointerExit_Patch
    {
        private static void Postfix(UITooltip __instance) =>
            HoverTracker.Exit(__instance.gameObject);
    }

    [HarmonyPatch]
    internal static class ItemData_GetTooltip_Patch
    {
        /// <summary>
        /// Finds the first public static GetTooltip that returns a string and takes an ItemData as
        /// its first parameter; if none exists it returns null.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == "GetTooltip" && m.ReturnType == typeof(string))
                {
                    var p = m.GetParameters();
                    if (p.Length != 0 && p[0].ParameterType == typeof(ItemDrop.ItemData))
                        return m;
                }
            return null;
        }

        /// <summary>
        /// When no matching method exists, Prepare returns false and Harmony skips this class
        /// instead of failing.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// Harmony binds item by name, so the target's first parameter must be called item.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!HolsterConfig.Enabled.Value || !HolsterConfig.ShowTooltip.Value || item == null)
                return;
            if (!HolsterLogic.IsHandItem(item))
                return;
            // Tools only get a line when tools can be holstered.
            if (HolsterLogic.IsTool(item) && !HolsterConfig.HolsterTools.Value)
                return;
            // The hint shows the current MarkKey setting as text; Loc.T receives an English and a
            // Portuguese version of each line.
            string modifiers = HolsterConfig.MarkKey.Value.ToString();
            // Marked items get a line saying they stay on the body, with an unmark hint; unmarked
            // items get only the key hint.
            __result += HolsterLogic.IsMarked(item) ?
                Loc.T("\n<color=orange>Stays on body</color> <color=#999999>(" + modifiers + " to unmark)</color>",
                      "\n<color=orange>Fica no corpo</color> <color=#999999>(" + modifiers + " pra desmarcar)</color>") :
                Loc.T("\n<color=#999999>" + modifiers + ": keep on body</color>",
                      "\n<color=#999999>" + modifiers + ": deixar no corpo</color>");
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            // Only the player's own grid is refreshed, not container grids.
            if ((UnityEngine.Object)InventoryGui.instance != (UnityEngine.Object)null &&
                __instance == InventoryGui.instance.m_playerGrid)
                MarkBadge.Refresh(__instance);
        }
    }
    // The wheel and the camera share the mouse scroll wheel. One patch on ZInput covers every reader.
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        private static void Postfix(ref float __result)
        {
            // Zeroing the result here hides the scroll from every caller, camera zoom included.
            if (HolsterWheel.BlocksInput)
                __result = 0f;
        }
    }

    // And one on the camera: the distance is saved before the update and put back after
    // while the wheel blocks input.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class GameCamera_UpdateCamera_Patch
    {
        private static readonly AccessTools.FieldRef<GameCamera, float>
            Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        /// <summary>
        /// The distance is saved on every call, and the postfix puts it back only while the wheel
        /// blocks input, which undoes any zoom made in between.
        /// </summary>
        private static void Prefix(GameCamera __instance, out float __state) =>
            __state = Distance(__instance);
        private static void Postfix(GameCamera __instance, float __state)
        {
            if (HolsterWheel.BlocksInput)
                Distance(__instance) = __state;
        }
    }
}
