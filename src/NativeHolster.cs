/*
 * Hides the player's hand items when either hand holds something, and otherwise shows them again.
 * Hiding is skipped during attacks and dodges, and showing during dodges or while swimming off the
 * ground. HolsterLogic.ModCall is true during these calls and restored to its earlier value in
 * finally.
 */
namespace ValheimHolster {
  internal static class NativeHolster {
    public static void Toggle(Player player) {
      bool previous = HolsterLogic.ModCall;
      HolsterLogic.ModCall = true;
      try {
        if (VanillaAccess.RightItem(player) != null || VanillaAccess.LeftItem(player) != null) {
          if (!player.InAttack() && !player.InDodge()) {
            player.HideHandItems(false, true);
          }
        } else if (!player.IsSwimming() || player.IsOnGround()) {
          if (!player.InDodge()) {
            VanillaAccess.ShowHandItems(player);
          }
        }
      } finally {
        HolsterLogic.ModCall = previous;
      }
    }
  }
}
