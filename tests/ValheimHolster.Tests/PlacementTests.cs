/*
 * Checks where marked one-handers hang on the body by weapon type, and that offset settings
 * changed in game move them by the set amount. Positions are compared with Near, within 0.002
 * world units.
 */
using UnityEngine;
using Xunit;

namespace ValheimHolster.Tests
{
    public class PlacementTests
    {
        private static void Near(Vector3 expected, Vector3 actual)
        {
            // Compares the distance between the points rather than each axis, and puts both
            // vectors in the failure message.
            Assert.True((expected - actual).magnitude < 0.002f, "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void SwordOnTheLeftHipAxeHeadUpOnTheRightMaceOnTheBack()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "item AxeBronze OneHandedWeapon Axes", "item MaceBronze OneHandedWeapon Clubs");
            Game.Marked("SwordIron", "AxeBronze", "MaceBronze");
            Game.Run("wait 1");
            Transform sword = Game.Model("SwordIron"), axe = Game.Model("AxeBronze"), mace = Game.Model("MaceBronze");
            Assert.Equal("ValheimHolster_HipLeft", sword.parent.name);
            Assert.Equal("BackTool_Attach", axe.parent.name);
            Assert.Equal("BackAtgeir_Attach", mace.parent.name);
            Near(new Vector3(-0.196f, 1.121f, 0.010f), sword.position);
            Near(new Vector3(0.222f, 0.624f, 0.145f), axe.position);
            // The sword's blade hangs down; the axe's head is up.
            Assert.True(Vector3.Dot(sword.up, Vector3.up) < -0.9f);
            Assert.True(Vector3.Dot(axe.up, Vector3.up) > 0.9f);

            // The maces' offset moves the mace in the body's frame.
            Vector3 back = mace.position;
            Game.Run("config 2 - Body|Maces on the back - position|{\"x\":0.0,\"y\":0.1,\"z\":0.0}", "wait 1");
            // The offset is reset with no wait after it. The read below still sees the 0.1 rise
            // applied during the earlier wait, and later tests start from zero.
            Game.Run("config 2 - Body|Maces on the back - position|{\"x\":0.0,\"y\":0.0,\"z\":0.0}");
            Near(back + new Vector3(0f, 0.1f, 0f), Game.Model("MaceBronze").position);
        }

        [Fact]
        public void HipSettingChangedInGameMovesTheHolsteredSword()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "item AxeBronze OneHandedWeapon Axes");
            Game.Marked("SwordIron");
            // Equipping the axe over the marked sword holsters the sword on the left hip, and that
            // position is the baseline.
            Game.Run("equip SwordIron", "equip AxeBronze", "wait 1");
            Vector3 hip = Game.Model("SwordIron").position;
            // Height 0.141 -> 0.241.
            Game.Run("config 4 - Hip|Height|0.241", "wait 0.5");
            // Reset with no wait, so the read below still shows the raised hip while later tests
            // get the default height back.
            Game.Run("config 4 - Hip|Height|0.141");
            Near(hip + new Vector3(0f, 0.1f, 0f), Game.Model("SwordIron").position);
        }
    }
}
