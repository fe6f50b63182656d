/*
 * Checks that a marked bow left in the pack is drawn on the back attach point of both the local
 * player and a spawned peer, and that each copy uses the bow prefab's own mesh.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimHolster.Tests
{
    public class ExtraTests
    {
        [Fact]
        public void MarkedWeaponInThePackIsDrawnOnTheBackWithItsOwnModelForOthersToo()
        {
            Game.NewPlayer();
            Game.Run("item BowFineWood Bow Bows");
            Game.Marked("BowFineWood");
            Player peer = GameWorld.SpawnPeer(Player.m_localPlayer);
            Game.Run("wait 1");
            Mesh own = ObjectDB.instance.GetItemPrefab("BowFineWood".GetStableHashCode()).GetComponentInChildren<MeshFilter>(true).sharedMesh;
            foreach (Player character in new[] { Player.m_localPlayer, peer })
            {
                Transform bow = character.GetComponentsInChildren<Transform>().Single(t => t.name == "BowFineWood");
                Assert.Equal("BackBow_Attach", bow.parent.name);
                // Assert.Same needs the very shared mesh instance of the prefab, so any other
                // model on either character fails.
                Assert.Same(own, bow.GetComponentInChildren<MeshFilter>().sharedMesh);
            }
            // The peer is destroyed so it does not stay in the world for later tests.
            Object.Destroy(peer.gameObject);
        }
    }
}
