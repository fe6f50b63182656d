/*
 * After any back attachment, including those placed by the holster prefix, applies ShieldPose's
 * placement, relative to the character, to items whose prefab ShieldPose classifies as a shield.
 * Other items, empty hashes and unknown prefabs are left as they are.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimHolster
{
    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class ShieldBack_Patch
    {
        private static void Postfix(VisEquipment __instance, int hash, GameObject __result)
        {
            if (__result == null || hash == 0 || !HolsterConfig.Enabled.Value) return;
            if (ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || !ShieldPose.IsShield(drop.m_itemData.m_shared)) return;
            ShieldPose.Apply(__result.transform, __instance.transform);
        }
    }
}
