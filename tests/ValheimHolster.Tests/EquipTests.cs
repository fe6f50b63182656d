/*
 * Checks where weapons go when they leave the hand. Marked ones are holstered on the body and
 * unmarked ones go back to the pack. Equipping a one-hander picks the strongest intact shield for
 * the left hand.
 */
using Xunit;

namespace ValheimHolster.Tests
{
    public class EquipTests
    {
        [Fact]
        public void MarkedWeaponPushedOutOfTheHandIsHolsteredOthersGoToThePack()
        {
            Game.NewPlayer();
            Game.Run("item AxeBronze OneHandedWeapon Axes", "item SwordIron OneHandedWeapon Swords", "item Hammer Tool Swords");
            Game.Marked("SwordIron");
            Game.Run("equip SwordIron", "equip AxeBronze", "wait 0.5");
            // Equipping the axe over the marked sword puts the sword in the hidden right slot,
            // parented to the left hip holster.
            Assert.Contains("hidden: right=SwordIron left=-", Game.Run("show"));
            Assert.Equal("ValheimHolster_HipLeft", Game.Model("SwordIron").parent.name);

            // The unmarked axe and the tool go to the pack; the sword stays holstered.
            Game.Run("equip Hammer", "equip AxeBronze", "wait 0.5");
            string state = Game.Run("show");
            Assert.Contains("hands: right=AxeBronze left=-\nhidden: right=SwordIron left=-", state);
            // No line may show the hammer in a hand slot, so it went to the pack rather than being
            // held or holstered.
            Assert.DoesNotContain("Hammer (m_", state);
        }

        [Fact]
        public void OneHanderBringsTheStrongestWholeShieldAxeNone()
        {
            Game.NewPlayer();
            // Block power: 20; 15 at quality 3 (+5 a level) = 25; 50 but broken.
            Game.Run("item ShieldBanded Shield Blocking block=20", "item ShieldOak Shield Blocking block=15 quality=3",
                "item ShieldSerpent Shield Blocking block=50 durability=0",
                "item AxeBronze OneHandedWeapon Axes", "item SwordIron OneHandedWeapon Swords");
            Game.Run("equip AxeBronze", "frames 1");
            // The axe leaves the left hand empty. The sword brings ShieldOak, whose 25 beats
            // ShieldBanded's 20, while ShieldSerpent's 50 is passed over at durability 0.
            Assert.Contains("hands: right=AxeBronze left=-", Game.Run("show"));
            Game.Run("equip SwordIron", "frames 1");
            Assert.Contains("hands: right=SwordIron left=ShieldOak", Game.Run("show"));
        }
    }
}
