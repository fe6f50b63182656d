/*
 * Shows a small orange dot with a dark rim in the top-left corner of each inventory slot whose
 * item HolsterLogic reports as marked. Refresh walks a grid's slot elements, maps each index to
 * grid coordinates, creates the dot under the slot on first need, and afterwards only switches it
 * on or off. Dirty runs Refresh on the player's own grid.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHolster;

// ============================================================
// Marked-weapon badge on inventory icons (pack or chest). Persistent, toggled in place.
// ============================================================
internal static class MarkBadge
{
    private const string BadgeName = "ValheimHolster_Badge";
    private static readonly Color BadgeColor = new(1f, 0.62f, 0.15f, 1f);
    private static readonly Color RimColor = new(0.10f, 0.06f, 0.02f, 0.95f);
    private static Sprite _circle;

    public static void Refresh(InventoryGrid grid)
    {
        if (grid == null) return;
        Inventory inventory = grid.GetInventory();
        List<InventoryElement> elements = VanillaAccess.GridElements(grid);
        int width = VanillaAccess.GridWidth(grid);
        // A grid with no inventory, no elements or no width is left as it is.
        if (inventory == null || elements == null || width <= 0) return;

        // With the plug-in disabled, every existing dot is hidden.
        bool enabled = HolsterConfig.Enabled.Value;
        for (int i = 0; i < elements.Count; i++)
        {
            InventoryElement element = elements[i];
            if (element == null) continue;

            // Elements are laid out row by row. With width 8, element 10 is column 2, row 1.
            ItemDrop.ItemData item = inventory.GetItemAt(i % width, i / width);
            bool show = enabled && item != null && HolsterLogic.IsMarked(item);

            Transform badge = element.transform.Find(BadgeName);
            if (badge == null)
            {
                // A dot is created only when first needed, so slots that never held a marked item
                // get no child.
                if (!show) continue;
                badge = Create(element.transform);
            }
            if (badge.gameObject.activeSelf != show)
                badge.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Refreshes the player's grid at once, so a toggled mark shows before the next inventory
    /// refresh.
    /// </summary>
    public static void Dirty()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui != null) Refresh(gui.m_playerGrid);
    }

    private static Transform Create(Transform parent)
    {
        // One circle sprite is built once and shared by every rim and dot.
        if (_circle == null) _circle = UiUtil.Circle(128);

        // A dot with a dark rim.
        GameObject rim = new(BadgeName, typeof(RectTransform));
        rim.transform.SetParent(parent, false);
        RectTransform rimRT = (RectTransform)rim.transform;
        rimRT.anchorMin = new Vector2(0f, 1f);
        rimRT.anchorMax = new Vector2(0f, 1f);
        rimRT.pivot = new Vector2(0f, 1f);
        // Anchor and pivot at the top-left corner, with the 16-pixel rim inset 3 pixels from each
        // edge.
        rimRT.anchoredPosition = new Vector2(3f, -3f);
        rimRT.sizeDelta = new Vector2(16f, 16f);
        Image rimImg = rim.AddComponent<Image>();
        rimImg.sprite = _circle;
        rimImg.color = RimColor;
        // The badge does not catch pointer events, so clicks still reach the slot.
        rimImg.raycastTarget = false;

        GameObject dot = new("Dot", typeof(RectTransform));
        dot.transform.SetParent(rimRT, false);
        RectTransform dotRT = (RectTransform)dot.transform;
        dotRT.anchorMin = new Vector2(0.5f, 0.5f);
        dotRT.anchorMax = new Vector2(0.5f, 0.5f);
        // An 11-pixel dot centered in the 16-pixel rim leaves a 2.5-pixel dark ring.
        dotRT.sizeDelta = new Vector2(11f, 11f);
        Image dotImg = dot.AddComponent<Image>();
        dotImg.sprite = _circle;
        dotImg.color = BadgeColor;
        dotImg.raycastTarget = false;

        // Last sibling, so the badge draws above the slot's other children.
        rim.transform.SetAsLastSibling();
        return rimRT;
    }
}
