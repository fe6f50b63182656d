using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHolster.Tests
{
    public class WheelTests
    {
        private static Texture2D Image(string name)
        {
            Image image = Resources.FindObjectsOfTypeAll<Image>()
                .First(i => i != null && i.name == name && i.gameObject.activeInHierarchy);
            Assert.NotNull(image.sprite);
            return image.sprite.texture;
        }

        [Fact]
        public void HoldingTheHideKeyOpensTheWheelWithItsImagesAndReleaseEquips()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "item AxeBronze OneHandedWeapon Axes");
            Game.Marked("SwordIron", "AxeBronze");
            Game.Run("press R", "wait 0.5");
            Assert.Contains("ValheimHolster_Wheel: SwordIron | One-handed | Release R to equip", Game.Run("show"));

            Texture2D glow = Image("Glow"), ring = Image("Rim"), plate = Image("Base"), pointer = Image("Pointer");
            // The glow fades from the middle to clear at the edge.
            Assert.True(glow.GetPixel(64, 64).a > 0.9f && glow.GetPixel(64, 100).a < glow.GetPixel(64, 80).a);
            Assert.Equal(0f, glow.GetPixel(64, 127).a);
            // The ring is clear inside and opaque on its line.
            Assert.Equal(0f, ring.GetPixel(128, 128).a);
            Assert.Equal(1f, ring.GetPixel(128, 251).a);
            Assert.Equal(1f, plate.GetPixel(64, 64).a);
            Assert.Equal(0f, plate.GetPixel(1, 1).a);
            // The pointer's tip is at the bottom.
            Assert.Equal(1f, pointer.GetPixel(32, 60).a);
            Assert.Equal(0f, pointer.GetPixel(4, 4).a);

            // Two slots forward by mouse, one back by the scroll wheel: the mouse doesn't turn the
            // body, and the scroll doesn't zoom the camera.
            Game.Run("mouse 120 0", "scroll 1", "frames 1", "wait 0.3");
            string spun = Game.Run("show");
            Assert.Contains("ValheimHolster_Wheel: AxeBronze", spun);
            Assert.Contains("camera: distance=4.000", spun);
            Assert.Equal(Quaternion.identity, Player.m_localPlayer.transform.rotation);

            Game.Run("release R", "wait 0.5");
            Assert.Contains("hands: right=AxeBronze", Game.Run("show"));
        }

        [Fact]
        public void TwoHanderPickedForTheLeftReplacesTheTwoHanderInHand()
        {
            Game.NewPlayer();
            Game.Run("item Atgeir TwoHandedWeapon Polearms", "item Battleaxe TwoHandedWeapon Axes", "equip Atgeir");
            // The wheel's release hands its side picks on like this.
            HolsterLogic.EquipHands(Player.m_localPlayer, null, Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Battleaxe"));
            Assert.Contains("hands: right=Battleaxe left=-", Game.Run("show"));
        }
    }
}
