/*
 * Drives a fresh player through scripted game commands and checks the holster's visible effects on
 * the body: the quiver that follows a marked bow, gear hidden while sitting, the character menu
 * preview, the hotbar lock and the body map file. Each test starts with Game.NewPlayer. Results
 * are read from the text that Game.Run returns for "show", or from named transforms found with
 * Game.Model.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimHolster.Tests
{
    public class BodyTests
    {
        [Fact]
        public void MarkedBowBringsAQuiverWithTheArrowsCarriedEmptyWithout()
        {
            Game.NewPlayer();
            Game.Run("item BowFineWood Bow Bows");
            Game.Marked("BowFineWood");
            Game.Run("wait 0.5");
            // With no arrows carried, the quiver model already exists but reports empty. Its
            // MeshFilter count is kept as the baseline for the step below.
            Assert.Contains("quiver=empty", Game.Run("show"));
            Transform quiver = Game.Model("ValheimHolster_Quiver");
            Assert.NotNull(quiver);
            int emptyParts = quiver.GetComponentsInChildren<MeshFilter>().Length;

            // Adding 20 wood arrows must switch the quiver to that ammo and add meshes, so the
            // count has to rise above the empty baseline.
            Game.Run("item ArrowWood Ammo Bows stack=20", "wait 0.5");
            Assert.Contains("quiver=ArrowWood", Game.Run("show"));
            Assert.True(Game.Model("ValheimHolster_Quiver").GetComponentsInChildren<MeshFilter>().Length > emptyParts);
        }

        [Fact]
        public void GearOnTheBodyHidesWhileSittingAndShowsAgain()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords");
            Game.Marked("SwordIron");
            Game.Run("pose sit", "wait 0.5");
            Assert.Contains("gear=hidden", Game.Run("show"));
            // While seated, the sword's model is gone rather than just moved, so Game.Model finds
            // nothing.
            Assert.Null(Game.Model("SwordIron"));
            Game.Run("pose none", "wait 0.5");
            Assert.Contains("gear=shown", Game.Run("show"));
            Assert.NotNull(Game.Model("SwordIron"));
        }

        [Fact]
        public void MenuPreviewWearsTheMarkedWeaponsWithFreeHands()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "item AxeBronze OneHandedWeapon Axes");
            Game.Marked("SwordIron");
            Game.Run("equip SwordIron", "wait 0.5", "menu", "wait 1");
            string menu = Game.Run("show");
            Assert.Contains("character menu preview:", menu);
            Assert.Contains("ValheimHolster_HipLeft: SwordIron", menu);
            // No line of the preview may name the right-hand slot, so the equipped sword shows on
            // the left hip and the hands stay free.
            Assert.DoesNotContain("m_rightHand", menu);
        }

        [Fact]
        public void HotbarNumberOnlyEquipsWithTheLock()
        {
            Game.NewPlayer();
            // The lock is switched off again in finally, so a failing assertion can't leave it on
            // for later tests. With it on, pressing the axe's slot a second time keeps the axe in
            // hand.
            Game.Run("config 6 - Hotbar|Number only equips|true");
            try
            {
                Game.Run("item AxeBronze OneHandedWeapon Axes", "hotbar AxeBronze", "frames 1", "hotbar AxeBronze", "frames 1");
                Assert.Contains("hands: right=AxeBronze", Game.Run("show"));
            }
            finally { Game.Run("config 6 - Hotbar|Number only equips|false"); }
            // With the lock off, one more press of the equipped axe's slot empties the right hand.
            Game.Run("hotbar AxeBronze", "frames 1");
            Assert.Contains("hands: right=-", Game.Run("show"));
        }

        [Fact]
        public void BodyMapKeyWritesTheMapOfTheBodyAndItsJoints()
        {
            Game.NewPlayer();
            string map = Path.Combine(Path.GetDirectoryName(Game.ConfigFile), "BodyMap.txt");
            // The old map is deleted first, so the read below only passes if the F8 tap wrote a
            // new file next to the config file.
            File.Delete(map);
            Game.Run("tap F8", "frames 1");
            string text = File.ReadAllText(map);
            Assert.Contains("[joints]", text);
            // No joint may be listed as None, and the left hip joint must appear by name.
            Assert.DoesNotContain("None:", text);
            Assert.Contains("HipLeft", text);
        }
    }
}
