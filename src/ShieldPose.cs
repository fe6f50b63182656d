using UnityEngine;

namespace ValheimHolster
{
    /// <summary>
    /// Shields on the back: lined up by their model with ShieldStraighten, then moved and turned
    /// by ShieldPosition and ShieldRotation in the body frame.
    /// </summary>
    internal static class ShieldPose
    {
        public static bool IsShield(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        }

        /// <summary>
        /// Straightening turns the model so its thinnest axis faces back from the body and its
        /// longest stands upright, each keeping the sign closer to its current pose. Off with
        /// zero offsets, the game's pose stays.
        /// </summary>
        public static void Apply(Transform item, Transform character)
        {
            if (item == null || character == null) return;
            bool straighten = HolsterConfig.ShieldStraighten.Value;
            Vector3 pos = HolsterConfig.ShieldPosition.Value;
            Vector3 rot = HolsterConfig.ShieldRotation.Value;
            if (!straighten && pos == Vector3.zero && rot == Vector3.zero) return;
            Quaternion cf = RestPose.Frame(character, item.parent);
            if (straighten && HolsterLogic.TryGetBladeAxes(item, out Vector3 longest, out Vector3 edge, out float _))
            {
                Vector3 back = cf * Vector3.back, up = cf * Vector3.up;
                Vector3 thin = Vector3.Cross(longest, edge);
                if (Vector3.Dot(item.rotation * thin, back) < 0f) thin = -thin;
                if (Vector3.Dot(item.rotation * longest, up) < 0f) longest = -longest;
                item.rotation = Quaternion.LookRotation(back, up) * Quaternion.Inverse(Quaternion.LookRotation(thin, longest));
            }
            if (rot != Vector3.zero)
                item.rotation = cf * Quaternion.Euler(rot) * Quaternion.Inverse(cf) * item.rotation;
            // The offset is in the body frame and scaled by the character's absolute x scale.
            item.position += (cf * pos) * Mathf.Abs(character.lossyScale.x);
        }
    }
}
