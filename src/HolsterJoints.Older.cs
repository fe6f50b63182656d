/*
 * Maps a Valheim item's shared data to holster attachment points on a character's VisEquipment and
 * turns those points into transforms. VanillaJoint picks the default point from the item's attach
 * type and the config, Candidates yields that point followed by fallback points in preference
 * order, and Resolve returns the matching bone. Mirrored and crossed points are built on first
 * request as children of the source bone's parent, then found again by name and reused.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimHolster
{
    internal static class HolsterJoints
    {
        /// <summary>
        /// GetOrCreateMirror looks these names up under the source's parent, so any existing child
        /// with the same name would be returned instead of a new mirror.
        /// </summary>
        private const string HipLeftName = "ValheimHolster_HipLeft";
        private const string TwoHandCrossName = "ValheimHolster_TwoHandCross";
        private const string AtgeirCrossName = "ValheimHolster_AtgeirCross";
        private const string BowCrossName = "ValheimHolster_BowCross";

        public const HolsterJoint MaxJoint = HolsterJoint.BackBowCross;
        /// <summary>
        /// World-space shift toward the character's back for crossed mirrors, converted to local
        /// units in GetOrCreateMirror.
        /// </summary>
        private const float CrossBackOffset = 0.04f;

        /// <summary>
        /// True for a non-shield item whose effective attach type is Shield, such as a weapon with
        /// m_attachOverride set to Shield; null gives false.
        /// </summary>
        public static bool IsDualWeapon(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_itemType != ItemDrop.ItemData.ItemType.Shield
                && AttachType(s) == ItemDrop.ItemData.ItemType.Shield;
        }

        public static bool IsStaff(ItemDrop.ItemData.SharedData s)
        {
            return s != null && (s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic);
        }

        /// <summary>
        /// Expects a non-null s; an override of None means the item's own type decides.
        /// </summary>
        public static ItemDrop.ItemData.ItemType AttachType(ItemDrop.ItemData.SharedData s)
        {
            return s.m_attachOverride == ItemDrop.ItemData.ItemType.None ? s.m_itemType : s.m_attachOverride;
        }

        public static HolsterJoint VanillaJoint(ItemDrop.ItemData.SharedData s, bool rightHand)
        {
            if (s == null) return HolsterJoint.None;
            // The hip rule takes priority over the attach type; a left-hand item goes to HipLeft
            // only when UseLeftHip is on, otherwise both hands share HipRight.
            if (HolsterConfig.OneHandOnHip.Value && HolsterLogic.GoesOnHip(s))
                return rightHand || !HolsterConfig.UseLeftHip.Value ? HolsterJoint.HipRight : HolsterJoint.HipLeft;

            switch (AttachType(s))
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    return rightHand ? HolsterJoint.BackMelee : HolsterJoint.HipRight;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return HolsterJoint.BackMelee;
                case ItemDrop.ItemData.ItemType.Bow:
                    return HolsterJoint.BackBow;
                case ItemDrop.ItemData.ItemType.Shield:
                    return HolsterJoint.BackShield;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return HolsterJoint.BackTwoHand;
                case ItemDrop.ItemData.ItemType.Tool:
                    return HolsterJoint.HipRight;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return HolsterJoint.BackAtgeir;
                default:
                    return HolsterJoint.None;
            }
        }

        /// <summary>
        /// Cross variants appear only when CrossBigWeapons is on; dual weapons and staffs end the
        /// sequence early. As an iterator, it reads config values when enumeration starts rather
        /// than when it is called.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<HolsterJoint> Candidates(ItemDrop.ItemData.SharedData s)
        {
            var cross = HolsterConfig.CrossBigWeapons.Value;

            if (IsDualWeapon(s))
            {
                yield return HolsterJoint.BackShield;
                yield break;
            }

            if (IsStaff(s))
            {
                yield return HolsterJoint.BackAtgeir;
                if (cross) yield return HolsterJoint.BackAtgeirCross;
                yield return HolsterJoint.BackTwoHand;
                if (cross) yield return HolsterJoint.BackTwoHandCross;
                yield return HolsterJoint.BackBow;
                if (cross) yield return HolsterJoint.BackBowCross;
                yield break;
            }

            // Always asks for the right-hand joint, so a torch starts at BackMelee; items with no
            // vanilla joint yield nothing.
            var first = VanillaJoint(s, true);
            if (first == HolsterJoint.None) yield break;
            yield return first;

            switch (first)
            {
                case HolsterJoint.HipRight:
                    // Fallbacks from HipRight apply only to items GoesOnHip accepts; other
                    // HipRight items, such as tools it rejects, get no alternatives.
                    if (HolsterLogic.GoesOnHip(s))
                    {
                        if (HolsterConfig.UseLeftHip.Value) yield return HolsterJoint.HipLeft;
                        yield return HolsterJoint.BackMelee;
                    }
                    break;
                case HolsterJoint.BackMelee:
                    yield return HolsterJoint.BackAtgeir;
                    break;
                case HolsterJoint.BackTwoHand:
                    if (cross) yield return HolsterJoint.BackTwoHandCross;
                    yield return HolsterJoint.BackAtgeir;
                    if (cross) yield return HolsterJoint.BackAtgeirCross;
                    break;
                case HolsterJoint.BackBow:
                    if (cross) yield return HolsterJoint.BackBowCross;
                    break;
                case HolsterJoint.BackAtgeir:
                    if (cross) yield return HolsterJoint.BackAtgeirCross;
                    yield return HolsterJoint.BackTwoHand;
                    if (cross) yield return HolsterJoint.BackTwoHandCross;
                    break;
            }
        }

        /// <summary>
        /// Joints without a case, including None, give null, and mirrored joints also give null
        /// when the source bone or its parent is missing.
        /// </summary>
        public static Transform Resolve(VisEquipment vis, HolsterJoint joint)
        {
            switch (joint)
            {
                case HolsterJoint.HipRight: return vis.m_backTool;
                // HipLeft is an unshifted mirror of the tool bone; the cross joints add
                // CrossBackOffset so the copy sits behind the original.
                case HolsterJoint.HipLeft: return GetOrCreateMirror(vis, vis.m_backTool, HipLeftName, 0f);
                case HolsterJoint.BackTwoHandCross: return GetOrCreateMirror(vis, vis.m_backTwohandedMelee, TwoHandCrossName, CrossBackOffset);
                case HolsterJoint.BackAtgeirCross: return GetOrCreateMirror(vis, vis.m_backAtgeir, AtgeirCrossName, CrossBackOffset);
                case HolsterJoint.BackBowCross: return GetOrCreateMirror(vis, vis.m_backBow, BowCrossName, CrossBackOffset);
                case HolsterJoint.BackMelee: return vis.m_backMelee;
                case HolsterJoint.BackTwoHand: return vis.m_backTwohandedMelee;
                case HolsterJoint.BackAtgeir: return vis.m_backAtgeir;
                case HolsterJoint.BackBow: return vis.m_backBow;
                case HolsterJoint.BackShield: return vis.m_backShield;
                default: return null;
            }
        }

        /// <summary>
        /// Makes a copy of source reflected across the character's left-right plane, expressed in
        /// the parent's local axes.
        /// </summary>
        private static Transform GetOrCreateMirror(VisEquipment vis, Transform source, string name, float backOffset)
        {
            if (source == null || source.parent == null) return null;
            var parent = source.parent;
            var existing = parent.Find(name);
            if (existing != null) return existing;

            // The character's right direction in parent space; its largest component picks the
            // local axis nearest left-right, e.g. (0.1, -0.9, 0.2) selects axis 1, y.
            var normal = parent.InverseTransformDirection(vis.transform.right);
            var axis = 0;
            var best = Mathf.Abs(normal.x);
            if (Mathf.Abs(normal.y) > best) { axis = 1; best = Mathf.Abs(normal.y); }
            if (Mathf.Abs(normal.z) > best) axis = 2;

            var position = source.localPosition;
            var rotation = source.localRotation;
            switch (axis)
            {
                // Reflecting across the plane with normal x negates position.x and, for the
                // rotation, negates the quaternion's y and z parts while keeping x and w; the
                // other cases follow the same pattern.
                case 0: position.x = -position.x; rotation = new Quaternion(rotation.x, -rotation.y, -rotation.z, rotation.w); break;
                case 1: position.y = -position.y; rotation = new Quaternion(-rotation.x, rotation.y, -rotation.z, rotation.w); break;
                default: position.z = -position.z; rotation = new Quaternion(-rotation.x, -rotation.y, rotation.z, rotation.w); break;
            }

            if (backOffset != 0f)
            {
                // Dividing by lossyScale.x, floored at 0.0001 to avoid division by zero, turns the
                // world offset into local units; a scale of 0.01 turns 0.04 into 4.
                var characterBack = parent.InverseTransformDirection(-vis.transform.forward);
                position += characterBack * backOffset / Mathf.Max(parent.lossyScale.x, 0.0001f);
            }

            var mirror = new GameObject(name).transform;
            // Passing false keeps the local position and rotation set below in the parent's space
            // instead of preserving world placement.
            mirror.SetParent(parent, false);
            mirror.localPosition = position;
            mirror.localRotation = rotation;
            mirror.localScale = source.localScale;
            return mirror;
        }
    }
}
