/*
 * Harmony patches that turn vanilla equip, hide and back-attachment calls into holster behaviour.
 * EquipItem's prefix takes a snapshot of both hands and both hidden slots. Its postfix compares
 * that snapshot with the result and moves displaced weapons into the hidden slots, which vanilla
 * draws on the body. EquipDepth counts nested EquipItem calls so that the auto-shield logic and
 * the UnequipItem hook fire only for the outermost call. Player.Update sets the per-frame flags
 * HideKeyThisFrame and SuppressVanillaHide, which the HideHandItems and ShowHandItems prefixes
 * read, and its postfix clears them again.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class Humanoid_EquipItem_Patch
    {
        /// <summary>
        /// EquipDepth goes up before any early return, so untracked calls are counted too; the
        /// Finalizer lowers it. __state.Track stays false unless the swap-to-holster feature
        /// applies to this hand item.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out EquipState __state)
        {
            HolsterLogic.EquipDepth++;
            __state = default;
            if (HolsterLogic.Busy || !HolsterLogic.IsActive(__instance) || !HolsterConfig.HolsterOnSwap.Value) return;
            if (!HolsterLogic.IsHandItem(item)) return;
            // Taken before vanilla changes anything; the postfix compares the hands and hidden
            // slots against this snapshot.
            __state = new EquipState
            {
                Track = true,
                Right = VanillaAccess.RightItem(__instance),
                Left = VanillaAccess.LeftItem(__instance),
                HiddenRight = VanillaAccess.HiddenRightItem(__instance),
                HiddenLeft = VanillaAccess.HiddenLeftItem(__instance)
            };
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, EquipState __state)
        {
            // A failed equip skips both the displacement handling and the auto shield. EquipDepth
            // still drops in the Finalizer.
            if (!__result) return;

            if (__state.Track)
            {
                Humanoid h = __instance;
                ItemDrop.ItemData newRight = VanillaAccess.RightItem(h);
                ItemDrop.ItemData newLeft = VanillaAccess.LeftItem(h);

                // An old item counts as displaced only if it is in neither hand afterwards. For
                // example, adding a shield beside a one-handed sword leaves displacedRight null.
                ItemDrop.ItemData displacedRight =
                    __state.Right != null && __state.Right != newRight && __state.Right != newLeft
                        ? __state.Right : null;
                ItemDrop.ItemData displacedLeft =
                    __state.Left != null && __state.Left != newLeft && __state.Left != newRight
                        ? __state.Left : null;
                // Only actually displaced items are passed on; a pure addition such as a shield
                // beside a sword records nothing here.
                if (displacedRight != null || displacedLeft != null)
                    HolsterLogic.RememberLast(h, displacedRight, displacedLeft);

                // A displaced item becomes the new hidden item if it can still be holstered.
                // Otherwise the previously hidden item stays, unless it is the very item being
                // equipped, which must leave the hidden slot. Example: a sword is hidden and an
                // axe is in hand; equipping the sword displaces the axe, so hiddenRight becomes
                // the axe.
                ItemDrop.ItemData newHiddenRight = HolsterLogic.StillHolsterable(h, displacedRight) ? displacedRight
                    : HolsterLogic.StillHolsterable(h, __state.HiddenRight) && __state.HiddenRight != item ? __state.HiddenRight : null;
                ItemDrop.ItemData newHiddenLeft = HolsterLogic.StillHolsterable(h, displacedLeft) ? displacedLeft
                    : HolsterLogic.StillHolsterable(h, __state.HiddenLeft) && __state.HiddenLeft != item ? __state.HiddenLeft : null;

                // The vanilla hidden fields are written directly, so SetupVisEquipment must run
                // afterwards to rebuild the models drawn on the body.
                VanillaAccess.HiddenRightItem(h) = newHiddenRight;
                VanillaAccess.HiddenLeftItem(h) = newHiddenLeft;
                VanillaAccess.SetupVisEquipment(h);
            }

            // A nested EquipItem sees EquipDepth 2 and skips this, so an equip made from inside
            // TryAutoEquipShield cannot trigger another auto shield.
            if (!HolsterLogic.Busy && HolsterLogic.EquipDepth == 1 && HolsterLogic.IsActive(__instance))
            {
                HolsterLogic.TryAutoEquipShield(__instance, item);
            }
        }

        /// <summary>
        /// Harmony finalizers also run when the original or a patch throws, which keeps EquipDepth
        /// balanced with the prefix's increment.
        /// </summary>
        private static void Finalizer()
        {
            HolsterLogic.EquipDepth--;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class Humanoid_UnequipItem_Patch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // This is skipped while any EquipItem is running, so only a standalone unequip of a
            // one-handed weapon can remove the shield automatically.
            if (HolsterLogic.Busy || HolsterLogic.EquipDepth > 0) return;
            if (!HolsterLogic.IsActive(__instance)) return;
            if (!HolsterLogic.IsOneHandWeapon(item)) return;
            HolsterLogic.TryAutoUnequipShield(__instance);
        }
    }

    /// <summary>
    /// Capture the hide button on keyboard and gamepad.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Patch
    {
        /// <summary>
        /// Only the local player's Update sets the flags. The keyboard hide counts on press and the
        /// gamepad hide on release; both flags last only until the postfix clears them.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            bool hideDown = ZInput.GetButtonDown("Hide");
            bool joyUp = ZInput.GetButtonUp("JoyHide");
            HolsterLogic.HideKeyThisFrame = hideDown || joyUp;
            HolsterLogic.SuppressVanillaHide = false;

            if (HolsterConfig.Enabled.Value && HolsterConfig.WheelEnabled.Value && HolsterConfig.WheelGamepad.Value)
            {
                // Pressing the gamepad hide button hands control to the wheel, but not while a
                // vanilla radial menu is open or the player isn't taking input.
                if (ZInput.GetButtonDown("JoyHide") && !Hud.InRadial() && VanillaAccess.TakeInput(__instance))
                    HolsterWheel.OnJoyHideDown();
                // If the wheel consumes the release, the release is neither a hide nor a swap, and
                // vanilla hide/show is blocked for this frame.
                if (joyUp && HolsterWheel.ConsumeJoyRelease())
                {
                    HolsterLogic.SuppressVanillaHide = true;
                    HolsterLogic.HideKeyThisFrame = false;
                }
            }
            // With the wheel enabled, a keyboard hide press opens the wheel and blocks vanilla
            // hide/show. HideKeyThisFrame stays true, so only HideHandItems calls flagged ModCall
            // can still swap.
            if (hideDown && HolsterConfig.Enabled.Value && HolsterConfig.WheelEnabled.Value
                && !Hud.InRadial() && VanillaAccess.TakeInput(__instance))
            {
                HolsterLogic.SuppressVanillaHide = true;
                HolsterWheel.OnHideDown();
            }
        }

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            HolsterLogic.HideKeyThisFrame = false;
            HolsterLogic.SuppressVanillaHide = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
    internal static class Humanoid_HideHandItems_Patch
    {
        // Prefix, dealing with player hide hand items keybind.
        private static bool Prefix(Humanoid __instance, bool onlyRightHand, ref bool __result)
        {
            // While vanilla hide is suppressed, only calls flagged as ModCall get through for the
            // local player. Returning false with __result false skips the original.
            if (HolsterLogic.SuppressVanillaHide && !HolsterLogic.ModCall && HolsterLogic.IsLocal(__instance))
            {
                __result = false;
                return false;
            }
            // Only a full two-hand hide triggered by the hide key this frame becomes a holster
            // swap; while swimming, vanilla hiding runs unchanged.
            if (HolsterLogic.Busy || onlyRightHand || !HolsterLogic.HideKeyThisFrame) return true;
            if (!HolsterLogic.IsActive(__instance) || !HolsterConfig.SwapWithHideKey.Value) return true;
            if (__instance.IsSwimming()) return true;
            // A successful swap stands in for the vanilla hide and reports success to the caller.
            if (HolsterLogic.SwapWithHolster(__instance))
            {
                __result = true;
                return false;
            }
            // When nothing could be swapped, a mod-initiated hide with DoubleTapEmpty on is
            // cancelled instead of letting vanilla empty the hands.
            if (HolsterLogic.ModCall && HolsterConfig.DoubleTapEmpty.Value)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // Postfix, validate if items are valid.
        private static void Postfix(Humanoid __instance)
        {
            // The postfix also runs when the prefix skipped the original. With OnlyMarked on, any
            // unmarked item left in a hidden slot is cleared so that it is not shown on the body.
            if (!HolsterLogic.HideKeyThisFrame || !HolsterLogic.IsActive(__instance)) return;
            if (!HolsterConfig.OnlyMarked.Value) return;
            bool changed = false;
            ItemDrop.ItemData hiddenRight = VanillaAccess.HiddenRightItem(__instance);
            ItemDrop.ItemData hiddenLeft = VanillaAccess.HiddenLeftItem(__instance);
            if (hiddenRight != null && !HolsterLogic.CanHolster(hiddenRight))
            {
                VanillaAccess.HiddenRightItem(__instance) = null;
                changed = true;
            }
            if (hiddenLeft != null && !HolsterLogic.CanHolster(hiddenLeft))
            {
                VanillaAccess.HiddenLeftItem(__instance) = null;
                changed = true;
            }
            // The visuals are rebuilt only when a slot was actually cleared.
            if (changed) VanillaAccess.SetupVisEquipment(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ToggleEquipped))]
    internal static class Humanoid_ToggleEquipped_Patch
    {
        /// <summary>
        /// With LockHotbar on and the inventory closed, toggling an already equipped non-tool hand
        /// item does nothing and reports false, so the hotbar key cannot unequip it.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!HolsterConfig.LockHotbar.Value || !HolsterLogic.IsActive(__instance)) return true;
            if (InventoryGui.IsVisible()) return true;
            if (!__instance.IsItemEquiped(item) || !HolsterLogic.IsHandItem(item)) return true;
            if (HolsterLogic.IsTool(item)) return true;
            __result = false;
            return false;
        }
    }

    // Attach the visual item to extra joints or the hip.
    // Two-handed club gets put on atgeir joint.
    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class VisEquipment_AttachBackItem_Patch
    {
        /// <summary>
        /// The steps are tried in order: an ExtraHolster joint override, the atgeir joint for clubs
        /// worn on the back, then the hip for items that GoesOnHip. Each step that yields no object
        /// falls through, and returning true lets vanilla attach normally.
        /// </summary>
        private static bool Prefix(VisEquipment __instance, int hash, int variant, int quality, object[] __args, ref GameObject __result)
        {
            if (!HolsterConfig.Enabled.Value || ObjectDB.instance == null) return true;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return true;
            // The third original argument is read through __args as the hand flag. When it is
            // absent or not a bool, the right hand is assumed.
            bool rightHand = __args != null && __args.Length > 2 && __args[2] is bool v ? v : true;

            HolsterJoint joint = ExtraHolster.VanillaOverride(__instance, rightHand);
            if (joint != HolsterJoint.None)
            {
                Transform parent = HolsterJoints.Resolve(__instance, joint);
                if (parent != null)
                {
                    GameObject obj = VanillaAccess.AttachItem(__instance, hash, variant, quality, parent);
                    if (obj != null)
                    {
                        // Hip joints get the hip offset. Other joints get the club back pose only
                        // for clubs, using the crossed variant when the joint is a cross joint.
                        if (joint == HolsterJoint.HipRight || joint == HolsterJoint.HipLeft)
                            HolsterLogic.ApplyHipOffset(obj.transform, joint == HolsterJoint.HipLeft,
                                __instance.transform, drop.m_itemData.m_shared);
                        else if (HolsterLogic.ClubOnBack(drop.m_itemData.m_shared))
                            HolsterLogic.ApplyClubBack(obj.transform, __instance.transform,
                                HolsterJoints.IsCross(joint));
                        __result = obj;
                        return false;
                    }
                }
            }

            // Without an override, a club that belongs on the back uses the vanilla atgeir joint,
            // uncrossed.
            if (HolsterLogic.ClubOnBack(drop.m_itemData.m_shared) && __instance.m_backAtgeir != null)
            {
                GameObject obj = VanillaAccess.AttachItem(__instance, hash, variant, quality, __instance.m_backAtgeir);
                if (obj != null)
                {
                    HolsterLogic.ApplyClubBack(obj.transform, __instance.transform, false);
                    __result = obj;
                    return false;
                }
            }

            if (!HolsterConfig.OneHandOnHip.Value || __instance.m_backTool == null) return true;
            if (!HolsterLogic.GoesOnHip(drop.m_itemData.m_shared)) return true;
            bool isRight = __args != null && __args.Length > 2 && __args[2] is bool vr ? vr : true;
            // Only a HipLeft mapping uses the left hip; everything else uses m_backTool as the
            // right hip. If the left hip can't be resolved, m_backTool is used and the offset is
            // applied as right.
            bool writeLeft = HolsterJoints.VanillaJoint(drop.m_itemData.m_shared, isRight) == HolsterJoint.HipLeft;
            Transform hip = writeLeft ? HolsterJoints.Resolve(__instance, HolsterJoint.HipLeft) : __instance.m_backTool;
            if (hip == null) { hip = __instance.m_backTool; writeLeft = false; }

            GameObject model = VanillaAccess.AttachItem(__instance, hash, variant, quality, hip);
            // If the attachment yields no model, the original method runs instead.
            if (model == null) return true;
            HolsterLogic.ApplyHipOffset(model.transform, writeLeft, __instance.transform, drop.m_itemData.m_shared);
            __result = model;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ShowHandItems))]
    internal static class Humanoid_ShowHandItems_Patch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // This uses the same rule as the HideHandItems prefix, so the button press that opened
            // the wheel shows no hand items either.
            return !(HolsterLogic.SuppressVanillaHide && !HolsterLogic.ModCall && HolsterLogic.IsLocal(__instance));
        }
    }

    /// <summary>Open the wheel without looking around a bit.</summary>
    [HarmonyPatch(typeof(Player), "SetMouseLook")]
    internal static class Player_SetMouseLook_Patch
    {
        private static bool Prefix()
        {
            // Mouse look is skipped while the wheel blocks input or adjust mode is dragging, so
            // moving the cursor doesn't turn the view.
            return !(HolsterWheel.BlocksInput || AdjustMode.Dragging);
        }
    }
}
