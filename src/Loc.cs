using UnityEngine;

namespace ValheimHolster;

// ============================================================
// Localization: picks English or Portuguese based on the config (Auto follows the
// game's selected language).
// ============================================================

internal static class Loc
{
    public static bool Portuguese
    {
        get
        {
            // A config entry not yet bound is treated as Auto.
            TextLanguage want = HolsterConfig.Language != null ? (TextLanguage)HolsterConfig.Language.Value : TextLanguage.Auto;
            if (want == TextLanguage.English) return false;
            if (want == TextLanguage.Portuguese) return true;

            // The game language is re-read at most every 5 s of unscaled time, so pausing doesn't
            // freeze it.
            if (_gameLang == null || Time.unscaledTime - _checkedAt > 5f)
            {
                _checkedAt = Time.unscaledTime;
                // Any failure is stored as an empty name and reads as English until the next
                // check.
                try { _gameLang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : ""; }
                catch { _gameLang = ""; }
            }
            // This is a prefix match, so any language name beginning with "Portuguese" counts.
            return _gameLang != null && _gameLang.StartsWith("Portuguese");
        }
    }

    public static string T(string en, string pt) { return Portuguese ? pt : en; }

    private static string _gameLang;
    private static float _checkedAt = -10f;
}
