using Xunit;

namespace ValheimHolster.Tests
{
    public class HideKeyTests
    {
        /// <summary>A new player with the sword and the shield in hand and the axe holstered.</summary>
        private static void SwordAndShieldOverAxe(params string[] marked)
        {
            Game.NewPlayer();
            Game.Run("item AxeBronze OneHandedWeapon Axes", "item SwordIron OneHandedWeapon Swords", "item ShieldWood Shield Blocking");
            Game.Marked(marked);
            // The sword pushes the axe out of the hand and brings the shield.
            Game.Run("wait 1", "equip AxeBronze", "equip SwordIron", "wait 0.5");
            Assert.Contains("hands: right=SwordIron left=ShieldWood\nhidden: right=AxeBronze left=-", Game.Run("show"));
        }

        [Fact]
        public void TapSwapsTheHandsWithTheHolsterAndBack()
        {
            SwordAndShieldOverAxe("AxeBronze", "SwordIron", "ShieldWood");
            Game.Run("tap R", "wait 0.5");
            Assert.Contains("hands: right=AxeBronze left=-\nhidden: right=SwordIron left=ShieldWood", Game.Run("show"));
            Game.Run("tap R", "wait 0.5");
            Assert.Contains("hands: right=SwordIron left=ShieldWood\nhidden: right=AxeBronze left=-", Game.Run("show"));

            // Empty hands and nothing holstered: the tap changes nothing.
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "tap R", "wait 0.5");
            Assert.Contains("hands: right=- left=-\nhidden: right=- left=-", Game.Run("show"));
        }

        [Fact]
        public void DoubleTapEmptiesTheHandsAndSlowTapsDoNot()
        {
            // The shield isn't marked: it goes back to the pack.
            SwordAndShieldOverAxe("AxeBronze", "SwordIron");
            Game.Run("tap R", "frames 3", "tap R", "wait 0.5");
            string emptied = Game.Run("show");
            Assert.Contains("hands: right=- left=-\nhidden: right=SwordIron left=-", emptied);
            Assert.Contains("ShieldWood (2,0)\n", emptied);

            // Further apart than the window (0.28 s): the first draws the sword, the second finds
            // nothing to swap.
            Game.Run("tap R", "wait 0.5", "tap R", "wait 0.5");
            Assert.Contains("hands: right=SwordIron left=ShieldWood", Game.Run("show"));
        }
    }
}
