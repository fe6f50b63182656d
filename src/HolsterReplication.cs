/*
 * Publishes the holster snapshot string to the network object's shared data under
 * ExtraHolster.ZdoKey and reads it back. Publish writes only as owner and only when the value
 * changed, returning whether it wrote; Read yields "" when disabled or invalid.
 */
namespace ValheimHolster { internal static class HolsterReplication {
    internal static bool Publish(ZNetView view, string snapshot) {
      if (!view || !view.IsValid() || !view.IsOwner()) {
        return false;
      }
      ZDO zdo = view.GetZDO();
      if (zdo == null) {
        return false;
      }
      if (zdo.GetString(ExtraHolster.ZdoKey, "") == snapshot) {
        return false;
      }
      zdo.Set(ExtraHolster.ZdoKey, snapshot);
      return true;
    }
    internal static string Read(ZNetView view, bool enabled) {
      if (!enabled || !view || !view.IsValid()) {
        return "";
      }
      return view.GetZDO()?.GetString(ExtraHolster.ZdoKey, "") ?? "";
    }
  }
}
