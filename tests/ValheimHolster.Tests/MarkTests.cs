/*
 * Tests the mark key H on hovered inventory slots: the badge drawn on the slot's element, the
 * messages shown for marking and unmarking, and which items are refused.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHolster.Tests
{
    public class MarkTests
    {
        /// <summary>
        /// Finds the inventory element at grid cell (x, y) and its badge child. First throws if no
        /// element sits at that cell, and Find returns null if the cell has no badge.
        /// </summary>
        private static Transform Badge(int x, int y)
        {
            InventoryElement element = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
                .First(e => e.Position.x == x && e.Position.y == y);
            return element.transform.Find("ValheimHolster_Badge");
        }

        [Fact]
        public void MarkKeyShowsTheBadgeAtOnceAndUnmarkHidesIt()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "inventory open", "hover SwordIron", "tap H");
            Transform badge = Badge(0, 0);
            // The badge must be active right after the tap, with no wait or frames step in
            // between.
            Assert.True(badge.gameObject.activeSelf);
            // The badge is the circle sprite: opaque in the middle, clear in the corner.
            Texture2D circle = badge.GetComponent<Image>().sprite.texture;
            Assert.Equal(1f, circle.GetPixel(64, 64).a);
            Assert.Equal(0f, circle.GetPixel(0, 0).a);
            Assert.Contains("SwordIron: stays on your body", Game.Run("show"));

            // A second tap on the same hovered item unmarks it and deactivates the badge at once.
            Game.Run("tap H");
            Assert.False(Badge(0, 0).gameObject.activeSelf);
            Game.Run("inventory close");
            Assert.Contains("SwordIron: won't stay on your body", Game.Run("show"));
        }

        [Fact]
        public void ToolsAndItemsThatAreNoHandItemsCannotBeMarked()
        {
            Game.NewPlayer();
            Game.Run("item Hammer Tool Pickaxes", "item Resin Material None", "inventory open",
                "hover Hammer", "tap H", "hover Resin", "tap H", "inventory close");
            string shown = Game.Run("show");
            Assert.Contains("Tools never stay on your body.", shown);
            Assert.Contains("This item can't stay on your body.", shown);
            // Neither refused item may produce any message containing Marked.
            Assert.DoesNotContain("Marked", shown);
        }
    }
}
