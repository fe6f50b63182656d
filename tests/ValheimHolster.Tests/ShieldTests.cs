/*
 * Checks a marked shield with a crooked mesh once it is put on the back. The shield is
 * straightened so its face stands upright and its thin side faces back, and the back position and
 * rotation settings move and tilt it. With straightening off and no offsets, it keeps the game's
 * own local pose.
 */
using UnityEngine;
using Xunit;

namespace ValheimHolster.Tests
{
    public class ShieldTests
    {
        /// <summary>A crooked shield, marked, drawn and put on the back with a double tap of the hide key.</summary>
        private static Transform Stow()
        {
            Game.NewPlayer();
            Game.Run("item ShieldCrooked Shield Blocking mesh=crooked");
            Game.Marked("ShieldCrooked");
            // Three frames separate the two R taps. The final wait lets the shield settle on the
            // back before its parent is checked.
            Game.Run("equip ShieldCrooked", "wait 0.5", "tap R", "frames 3", "tap R", "wait 1");
            Transform shield = Game.Model("ShieldCrooked");
            Assert.Equal("BackShield_Attach", shield.parent.name);
            return shield;
        }

        /// <summary>The mesh's own axes, in the world.</summary>
        private static Transform Mesh(Transform shield) => shield.GetComponentInChildren<MeshFilter>().transform;

        [Fact]
        public void CrookedShieldOnTheBackStandsUpFlatAndFollowsItsOffsets()
        {
            Transform shield = Stow(), mesh = Mesh(shield);
            // The thin side faces back from the body, the face stands upright.
            Assert.True(Mathf.Abs(Vector3.Dot(mesh.forward, Vector3.forward)) > 0.999f);
            // Either the mesh's up axis or its right axis may be the vertical one, so the check
            // accepts both ways a face can stand upright.
            Assert.True(Mathf.Abs(Vector3.Dot(mesh.up, Vector3.up)) > 0.999f || Mathf.Abs(Vector3.Dot(mesh.right, Vector3.up)) > 0.999f);
            Vector3 straight = shield.position;

            Game.Run("config 5 - Shield|Back position|{\"x\":0.0,\"y\":0.1,\"z\":0.0}",
                "config 5 - Shield|Back rotation|{\"x\":0.0,\"y\":0.0,\"z\":30.0}", "wait 1");
            // The shield and its mesh transform are looked up again after the settings change
            // instead of reusing the old references.
            shield = Game.Model("ShieldCrooked");
            mesh = Mesh(shield);
            // Compared to three decimal places, the 0.1 back position shows up as a 0.1 rise in
            // world height.
            Assert.Equal(0.1f, shield.position.y - straight.y, 3);
            Assert.True(Mathf.Abs(Vector3.Dot(mesh.forward, Vector3.forward)) > 0.999f);
            // A 30 degree z tilt keeps the thin side facing back but tips the face. The vertical
            // axis then gives cos 30 ≈ 0.87 and the sideways one sin 30 = 0.5, both inside 0.4 to
            // 0.9.
            Assert.InRange(Mathf.Abs(Vector3.Dot(mesh.up, Vector3.up)), 0.4f, 0.9f);
            // Both offsets go back to zero so later tests start from the straight pose.
            Game.Run("config 5 - Shield|Back position|{\"x\":0.0,\"y\":0.0,\"z\":0.0}",
                "config 5 - Shield|Back rotation|{\"x\":0.0,\"y\":0.0,\"z\":0.0}");
        }

        [Fact]
        public void WithStraighteningOffAndNoOffsetsTheGamesPoseStays()
        {
            // The setting changes before Stow starts its new player, and it is restored in finally
            // even if an assertion fails.
            Game.Run("config 5 - Shield|Straighten on back|false");
            try
            {
                Transform shield = Stow();
                // Exact identity and zero mean the holster added no rotation or offset relative to
                // BackShield_Attach, which Stow already checked as the parent.
                Assert.Equal(Quaternion.identity, shield.localRotation);
                Assert.Equal(Vector3.zero, shield.localPosition);
            }
            finally { Game.Run("config 5 - Shield|Straighten on back|true"); }
        }
    }
}
