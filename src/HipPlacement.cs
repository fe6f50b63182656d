/*
 * Holds a hip-holster pose: five tilt and offset values plus position and rotation offset vectors,
 * read from config and carried as text inside an extra-holster entry.
 */
using System.Globalization;

namespace ValheimHolster { internal struct HipPlacement {
    internal float Angle, Roll, Up, Forward, Inward;
    internal UnityEngine.Vector3 Position, Rotation;
    /// <summary>
    /// The knife flag picks the knife or the general hip values for the first five fields; the two
    /// offset vectors are shared by both.
    /// </summary>
    internal static HipPlacement FromConfig(bool knife) {
      return new HipPlacement { Angle = knife ? HolsterConfig.KnifeTilt.Value : HolsterConfig.HipTiltBack.Value, Roll = knife ? HolsterConfig.KnifeRoll.Value : HolsterConfig.HipRollOut.Value, Up = knife ? HolsterConfig.KnifeUp.Value : HolsterConfig.HipUp.Value, Forward = knife ? HolsterConfig.KnifeForward.Value : HolsterConfig.HipForward.Value, Inward = knife ? HolsterConfig.KnifeInward.Value : HolsterConfig.HipInward.Value, Position = HolsterConfig.HipPositionOffset.Value, Rotation = HolsterConfig.HipRotationOffset.Value };
    }
    internal string Encode() {
      float[] values = { Angle, Roll, Up, Forward, Inward, Position.x, Position.y, Position.z, Rotation.x, Rotation.y, Rotation.z };
      // Formatting with "R" and the invariant culture lets each float parse back to the same
      // value. Separating with commas keeps the text free of the colon that ExtraHolsterCodec
      // uses.
      return string.Join(",", System.Array.ConvertAll(values, v => v.ToString("R", CultureInfo.InvariantCulture)));
    }
    internal static bool TryParse(string text, out HipPlacement placement) {
      placement = default;
      // Rejects empty input, or input over 1024 characters, before splitting. Exactly 11 finite
      // numbers in Encode's order are required, so any missing or non-finite value discards the
      // whole placement.
      if (string.IsNullOrEmpty(text) || text.Length > 1024) {
        return false;
      }
      string[] parts = text.Split(',');
      if (parts.Length != 11) {
        return false;
      }
      float[] values = new float[11];
      for (int i = 0; i < values.Length; i++) {
        if (!float.TryParse(
          parts[i], NumberStyles.Float,
          CultureInfo.InvariantCulture, out values[i]
        ) || float.IsNaN(values[i]) || float.IsInfinity(values[i])) {
          return false;
        }
      }
      placement = new HipPlacement {
        Angle = values[0], Roll = values[1], Up = values[2],
        Forward = values[3], Inward = values[4],
        Position = new UnityEngine.Vector3(values[5], values[6], values[7]),
        Rotation = new UnityEngine.Vector3(values[8], values[9], values[10])
      };
      return true;
    }
  }
}
