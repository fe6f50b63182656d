using System.IO;
using Xunit;

namespace ValheimHolster.Tests
{
    public class AdjustTests
    {
        /// <summary>Drags the selected part 400 px to the right; returns how far the item moved along x.</summary>
        private static float DragRight(string item)
        {
            float before = Game.Model(item).position.x;
            Game.Run("press Mouse0", "mouse 400 0", "frames 1", "release Mouse0", "wait 0.5");
            return Game.Model(item).position.x - before;
        }

        [Fact]
        public void SwordAndKnifePartsMoveTheHipItemWithTheMouseOnTheSideHipSideGives()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords");
            Game.Marked("SwordIron");
            Game.Run("wait 0.5");
            // Swords hang on the left hip; a drag to the right moves it right, toward the body.
            Assert.Equal("ValheimHolster_HipLeft", Game.Model("SwordIron").parent.name);
            Game.Run("tap F7", "frames 2");
            Assert.Contains("Adjusting: Hip weapons   (1/6)", Game.Run("show"));
            Assert.InRange(DragRight("SwordIron"), 0.09f, 0.11f);
            Game.Run("tap F7");
            Assert.Contains("Adjust mode closed", Game.Run("show"));
            Assert.Contains("Closer to body = -0.104", File.ReadAllText(Game.ConfigFile));
            // Backspace puts the part back where it was.
            Game.Run("tap F7", "frames 2", "tap Backspace", "wait 0.5");
            Assert.InRange(Game.Model("SwordIron").position.x, -0.2f, -0.19f);
            Game.Run("tap F7");

            Game.NewPlayer();
            Game.Run("item KnifeFlint OneHandedWeapon Knives");
            Game.Marked("KnifeFlint");
            Game.Run("wait 0.5", "tap F7", "frames 2", "tap PageDown", "frames 1");
            Assert.Contains("Adjusting: Knife   (2/6)", Game.Run("show"));
            Assert.InRange(DragRight("KnifeFlint"), 0.09f, 0.11f);
            Game.Run("tap Backspace", "frames 2", "tap F7");
        }
    }
}
