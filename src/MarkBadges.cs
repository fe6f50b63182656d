/*
 * Inventory UI hooks for holster marks. Tooltip enter and exit events tell HoverTracker which
 * object is hovered. Item tooltips gain a line saying whether the item is marked and which key
 * toggles the mark. Each refresh of the player's inventory grid redraws the mark badges.
 */
using System.Reflection;
using HarmonyLib;

namespace ValheimHolster
{
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnPointerEnter))]
    internal static class UITooltip_OnPointerEnter_Patch
    {
        private static void Postfix(UITooltip __instance)
        {
            HoverTracker.Enter(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnPointerExit))]
    internal static class UITooltip_OnPointerExit_Patch
    {
        private static void Postfix(UITooltip __instance)
        {
            HoverTracker.Exit(__instance.gameObject);
        }
    }

    [HarmonyPatch]
    internal static class ItemData_GetTooltip_Patch
    {
        /// <summary>
        /// GetTooltip has several overloads, so the first public static one that returns a string
        /// and takes an ItemData first is chosen.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo m in typeof(ItemDrop.ItemData).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != nameof(ItemDrop.ItemData.GetTooltip) || m.ReturnType != typeof(string)) continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length > 0 && p[0].ParameterType == typeof(ItemDrop.ItemData)) return m;
            }
            return null;
        }

        /// <summary>
        /// When no such overload exists, Harmony skips this patch instead of failing.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!HolsterConfig.Enabled.Value || !HolsterConfig.ShowTooltip.Value || item == null) return;
            if (!HolsterLogic.IsHandItem(item)) return;
            // Tools get the line only when HolsterTools is on.
            if (HolsterLogic.IsTool(item) && !HolsterConfig.HolsterTools.Value) return;
            string key = HolsterConfig.MarkKey.Value.ToString();
            // The line is appended after the vanilla tooltip text, with the configured mark key
            // passed into the localized string.
            __result += "\n" + (HolsterLogic.IsMarked(item)
                ? Loc.Get("tooltip_marked", key)
                : Loc.Get("tooltip_unmarked", key));
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class InventoryGrid_UpdateGui_Patch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            // Only the player's own grid gets badges; other grids shown by InventoryGui are left
            // alone.
            if (InventoryGui.instance != null && __instance == InventoryGui.instance.m_playerGrid)
                MarkBadge.Refresh(__instance);
        }
    }
}
