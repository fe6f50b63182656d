/*
 * Classifies a single key's press as a tap or a hold, using timestamps the caller passes in. A
 * hold fires once, through ReachHold. Release reports a tap only when no hold fired and the press
 * did not start within RepeatTapWindow of the last reported tap; a tap at 1.00 followed by a press
 * at 1.20 is ignored.
 */
namespace ValheimHolster {
  internal sealed class HideKeyGesture {
    private const float RepeatTapWindow = .28f;
    private float _lastTapAt = float.NegativeInfinity;
    private float _pressedAt;
    private bool _ignoreTap;
    private bool _holdConsumed;
    public bool Holding { get; private set; }
    public void Begin(float now) {
      Holding = true;
      _pressedAt = now;
      _ignoreTap = now - _lastTapAt <= RepeatTapWindow;
      _holdConsumed = false;
    }
    public bool ReachHold(float now, float threshold) {
      if (!Holding || _holdConsumed || now - _pressedAt < threshold) {
        return false;
      }
      _holdConsumed = true;
      return true;
    }
    public bool Release(float now) {
      if (!Holding) {
        return false;
      }
      Holding = false;
      if (_holdConsumed || _ignoreTap) {
        return false;
      }
      _lastTapAt = now;
      return true;
    }
    public void Reset() {
      Holding = false;
      _holdConsumed = false;
      _ignoreTap = false;
      _lastTapAt = float.NegativeInfinity;
    }
  }
}
