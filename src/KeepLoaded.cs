/*
 * Carries a reload weapon's loaded state across an unequip and a later equip by the local player.
 * The unequip prefix writes a marker into the item's custom data when the player's loaded weapon
 * is that very item, and clears it otherwise. The equip postfix, on a successful equip, removes
 * the marker and marks the weapon loaded again through the player's private setter.
 */
using HarmonyLib;

namespace ValheimHolster;

// ============================================================
// Keep a loaded bow or crossbow loaded when it is put away and drawn again.
// Stamps m_customData on the item, so the loaded state travels with it.
// ============================================================
internal static class KeepLoaded
{
    internal const string LoadedKey = "ValheimHolster.Loaded";

    private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
        AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
    private static readonly System.Reflection.MethodInfo SetWeaponLoaded =
        AccessTools.Method(typeof(Player), "SetWeaponLoaded");

    internal static bool NeedsReload(ItemDrop.ItemData item)
    {
        // Only items whose attack needs a reload take part; a null item, shared data or attack
        // gives false.
        return item != null && item.m_shared?.m_attack != null && item.m_shared.m_attack.m_requiresReload;
    }

    internal static void OnUnequip(Player player, ItemDrop.ItemData item)
    {
        if (!NeedsReload(item)) return;
        // A weapon that is not the loaded one drops any earlier marker, so a later equip won't
        // load it.
        if (WeaponLoaded(player) == item) item.m_customData[LoadedKey] = "1";
        else item.m_customData.Remove(LoadedKey);
    }

    internal static void OnEquip(Player player, ItemDrop.ItemData item)
    {
        if (!NeedsReload(item) || !item.m_customData.ContainsKey(LoadedKey)) return;
        // The marker is removed before the reload call, so it is used once even if the setter
        // lookup found nothing.
        item.m_customData.Remove(LoadedKey);
        if (SetWeaponLoaded != null) SetWeaponLoaded.Invoke(player, new object[] { item });
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
internal static class KeepLoaded_Unequip_Patch
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (!HolsterConfig.Enabled.Value || !HolsterConfig.KeepLoaded.Value) return;
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer || item == null) return;
        if (!__instance.IsItemEquiped(item)) return;
        KeepLoaded.OnUnequip(player, item);
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class KeepLoaded_Equip_Patch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        if (!__result || !HolsterConfig.Enabled.Value || !HolsterConfig.KeepLoaded.Value) return;
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer || item == null) return;
        KeepLoaded.OnEquip(player, item);
    }
}
