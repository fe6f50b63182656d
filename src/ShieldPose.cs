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
            if (straighten && TryGetAxes(item, out Vector3 thin, out Vector3 longest))
            {
                Vector3 back = cf * Vector3.back, up = cf * Vector3.up;
                if (Vector3.Dot(item.rotation * thin, back) < 0f) thin = -thin;
                if (Vector3.Dot(item.rotation * longest, up) < 0f) longest = -longest;
                item.rotation = Quaternion.LookRotation(back, up) * Quaternion.Inverse(Quaternion.LookRotation(thin, longest));
            }
            if (rot != Vector3.zero)
                item.rotation = cf * Quaternion.Euler(rot) * Quaternion.Inverse(cf) * item.rotation;
            // The offset is in the body frame and scaled by the character's absolute x scale.
            item.position += (cf * pos) * Mathf.Abs(character.lossyScale.x);
        }

        /// <summary>
        /// The thinnest and longest axes of the biggest enabled mesh, judged by that mesh's own
        /// bounds, so a model tilted inside its item counts too. They are given in the item's local
        /// space. It fails when no enabled renderer has a mesh with a distinct thinnest and longest
        /// side.
        /// </summary>
        private static bool TryGetAxes(Transform item, out Vector3 thin, out Vector3 longest)
        {
            thin = longest = Vector3.zero;
            float best = 0f;
            foreach (MeshFilter f in item.GetComponentsInChildren<MeshFilter>(false))
            {
                Renderer r = f.GetComponent<Renderer>();
                if (f.sharedMesh == null || r == null || !r.enabled) continue;
                Vector3 size = Vector3.Scale(f.sharedMesh.bounds.size, f.transform.lossyScale);
                size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                int lo = 0, hi = 0;
                for (int i = 1; i < 3; i++)
                {
                    if (size[i] < size[lo]) lo = i;
                    if (size[i] > size[hi]) hi = i;
                }
                // The largest face decides, so a strap or boss doesn't turn the shield.
                float face = size[0] * size[1] * size[2] / Mathf.Max(size[lo], 0.0001f);
                if (lo == hi || face <= best) continue;
                best = face;
                Quaternion toItem = Quaternion.Inverse(item.rotation) * f.transform.rotation;
                Vector3 thinLocal = Vector3.zero, longestLocal = Vector3.zero;
                thinLocal[lo] = 1f;
                longestLocal[hi] = 1f;
                thin = toItem * thinLocal;
                longest = toItem * longestLocal;
            }
            return best > 0f;
        }
    }
}
