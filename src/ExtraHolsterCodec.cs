/*
 * Serializes one extra-holster entry to a colon-separated string and parses it back. The fields
 * are joint, hash, variant and quality, followed by an optional Base64 appearance and an optional
 * hip placement. Base64 text and the comma-joined placement contain no colons, so Split(':')
 * recovers each field intact.
 */
using System;
using System.Globalization;
using System.Text;

namespace ValheimHolster {
  internal static class ExtraHolsterCodec {
    internal static void Append(StringBuilder output, ExtraEntry entry) {
      output.Append((int)entry.Joint).Append(':').Append(entry.Hash).Append(':')
        .Append(entry.Variant).Append(':').Append(entry.Quality);
      // An appearance longer than MaxAppearanceLength is silently left out of the output.
      bool hasAppearance = !string.IsNullOrEmpty(entry.Appearance)
        && entry.Appearance.Length <= GooCosmeticsCompat.MaxAppearanceLength;
      // When only a placement is present, an empty fifth field keeps the placement at index 5:
      // "3:123:0:2::" followed by the placement.
      if (hasAppearance || entry.Placement.HasValue) {
        output.Append(':').Append(
          hasAppearance ? Convert.ToBase64String(Encoding.UTF8.GetBytes(entry.Appearance)) : ""
        );
      }
      if (entry.Placement.HasValue) {
        output.Append(':').Append(entry.Placement.Value.Encode());
      }
    }
    internal static bool TryParse(string text, out ExtraEntry entry) {
      entry = default;
      string[] parts = text.Split(':');
      int joint, hash;
      if (
        parts.Length < 4 ||
        !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out joint) ||
        joint < 1 || joint > 10 ||
        !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out hash) ||
        hash == 0
      ) {
        return false;
      }
      int variant;
      // A variant or quality that fails to parse becomes 0 instead of rejecting the entry.
      int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out variant);
      int quality;
      int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out quality);
      entry = new ExtraEntry {
        Joint = (HolsterJoint)joint, Hash = hash, Variant = variant, Quality = quality
      };
      // 11200 is the Base64 length of 2100 × 4 bytes, so it caps the decode before the decoded
      // length is checked.
      if (parts.Length >= 5 && parts[4].Length <= 11200) {
        try {
          string appearance = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(parts[4]));
          if (appearance.Length > 0 && appearance.Length <= GooCosmeticsCompat.MaxAppearanceLength) {
            entry.Appearance = appearance;
          }
        } catch (FormatException) {
        } catch (DecoderFallbackException) {
        }
      }
      HipPlacement placement;
      if (parts.Length >= 6 && HipPlacement.TryParse(parts[5], out placement)) {
        entry.Placement = placement;
      }
      return true;
    }
  }
}
