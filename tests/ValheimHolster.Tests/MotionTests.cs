using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimHolster.Tests
{
    public class MotionTests
    {
        /// <summary>The sword's world position after each step of frames.</summary>
        private static List<Vector3> Track(int steps)
        {
            var path = new List<Vector3>();
            for (int i = 0; i < steps; i++)
            {
                Game.Run("frames 3");
                path.Add(Game.Model("SwordIron").position);
            }
            return path;
        }

        private static bool Between(Vector3 p, Vector3 a, Vector3 b)
        {
            return (p - a).magnitude > 0.05f && (p - b).magnitude > 0.05f;
        }

        [Fact]
        public void StowedWeaponSlidesFromHandToHipAndBack()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "item AxeBronze OneHandedWeapon Axes", "equip SwordIron");
            // The marked axe already hangs on the right hip when the sword is stowed the first time.
            Game.Marked("SwordIron", "AxeBronze");
            Game.Run("wait 1");
            Vector3 hand = Game.Model("SwordIron").position;

            // A double tap of the hide key empties the hands: the marked sword slides to the hip
            // over Motion duration (0.35 s in the tests' config, 21 frames).
            Game.Run("tap R", "frames 3", "tap R");
            List<Vector3> stowing = Track(8);
            Game.Run("wait 1");
            Vector3 hip = Game.Model("SwordIron").position;
            Assert.Equal("ValheimHolster_HipLeft", Game.Model("SwordIron").parent.name);
            Assert.True((hand - hip).magnitude > 0.2f);
            Assert.All(stowing.GetRange(2, 4), p => Assert.True(Between(p, hand, hip), p.ToString()));
            Assert.Equal(hip, stowing[7]);
            // The hand's ghost was claimed by the sliding model.
            Assert.Null(Game.Model("ValheimHolster_Ghost"));

            Game.Run("tap R");
            List<Vector3> drawing = Track(16);
            Assert.Equal(hand, drawing[drawing.Count - 1]);
            Assert.Contains(drawing, p => Between(p, hip, hand));
        }

        [Fact]
        public void WeaponFromTheInventoryGrowsPastFullSizeAndSettles()
        {
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords", "equip SwordIron", "frames 1");
            float max = 0f;
            for (int i = 0; i < 40; i++)
            {
                Game.Run("frames 1");
                max = Mathf.Max(max, Game.Model("SwordIron").localScale.x);
            }
            Assert.True(max > 1.01f, "max scale " + max);
            Assert.Equal(Vector3.one, Game.Model("SwordIron").localScale);
        }

        [Fact]
        public void WithSmoothMotionOffTheWeaponJumpsToTheHip()
        {
            Game.NewPlayer();
            Game.Run("config 2 - Body|Smooth motion|false", "item SwordIron OneHandedWeapon Swords");
            Game.Marked("SwordIron");
            Game.Run("equip SwordIron", "wait 1", "tap R", "frames 3", "tap R", "frames 2");
            Vector3 hip = Game.Model("SwordIron").position;
            Game.Run("wait 1");
            Assert.Equal(hip, Game.Model("SwordIron").position);
            Assert.Null(Game.Model("ValheimHolster_Ghost"));
        }
    }
}
