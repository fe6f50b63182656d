/*
 * Looks up UI texts by key from plain "key = text" files in the plug-in's Translations config
 * folder. Init writes the built-in languages as files where they are missing, and Reload clears
 * both caches. Get picks a language from the config or the game, maps it to a file through
 * FileFor, reads that file once through Texts, and falls back to English and then to the key.
 * Parsed files and name-to-file choices are cached until Reload. Portuguese and T form a separate
 * two-way switch that does not read the files at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimHolster;

// ============================================================
// Localization: texts by key from the translation files in the plug-in's config folder,
// in the language the config names (Auto follows the game's selected language).
// The older English/Portuguese switch (Portuguese, T) stays beside it.
// ============================================================

internal static class Loc
{
    public static bool Portuguese
    {
        get
        {
            // A missing config entry or a value that is not a TextLanguage name counts as Auto.
            TextLanguage want = HolsterConfig.Language != null && Enum.TryParse(HolsterConfig.Language.Value, out TextLanguage parsed) ? parsed : TextLanguage.Auto;
            if (want == TextLanguage.English) return false;
            if (want == TextLanguage.Portuguese) return true;

            // Auto is true for any game language whose name starts with "Portuguese", such as
            // Portuguese_Brazilian.
            return GameLanguage().StartsWith("Portuguese");
        }
    }

    public static string T(string en, string pt) { return Portuguese ? pt : en; }

    private static string GameLanguage()
    {
        // The selected language is re-read at most once every five seconds of unscaled time. A
        // check at 12 s serves every call until after 17 s.
        if (_gameLang == null || Time.unscaledTime - _checkedAt > 5f)
        {
            _checkedAt = Time.unscaledTime;
            // With no Localization instance, or when the call throws, the name is empty.
            // Portuguese then reads false, and an empty name matches no file by prefix.
            try { _gameLang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : ""; }
            catch { _gameLang = ""; }
        }
        return _gameLang ?? "";
    }

    private static string _gameLang;
    private static float _checkedAt = -10f;

    /// <summary>
    /// Creates the Translations folder, writes the built-in files that are missing and loads the
    /// chosen language.
    /// </summary>
    public static void Init()
    {
        // Only missing files are written, so edited or added files are never overwritten.
        Directory.CreateDirectory(Folder);
        foreach (KeyValuePair<string, Dictionary<string, string>> kv in BuiltIn)
        {
            string path = Path.Combine(Folder, kv.Key + Extension);
            if (File.Exists(path)) continue;
            var sb = new StringBuilder();
            // Header lines start with '#', which Texts skips when it reads the file back.
            sb.AppendLine("# " + Plugin.ModName + " texts, one \"key = text\" a line. {0}, {1}... are filled in by the mod, \\n starts a new line.");
            sb.AppendLine("# Copy this file under another name and set Language to that name to use it.");
            foreach (KeyValuePair<string, string> text in kv.Value)
                sb.AppendLine(text.Key + " = " + text.Value.Replace("\n", "\\n"));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
        // Files are not read here; Get loads each one on first use.
        Reload();
    }

    /// <summary>
    /// Drops what was loaded, so a changed setting or an edited file takes effect.
    /// </summary>
    public static void Reload()
    {
        // Both caches are cleared together, or a cached file choice could point at texts that are
        // no longer loaded.
        _loaded.Clear();
        _fileFor.Clear();
    }

    /// <summary>
    /// The text of a key in the chosen language, else in English, else the key itself. A text
    /// whose placeholders don't fit the args falls back the same way, so this never throws.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        try
        {
            string want = HolsterConfig.Language != null ? HolsterConfig.Language.Value : "Auto";
            // An empty value or "Auto" in any letter case uses the game's selected language name.
            if (string.IsNullOrEmpty(want) || want.Equals("Auto", StringComparison.OrdinalIgnoreCase)) want = GameLanguage();
            // A key missing from the chosen file, or a text that fails to format, falls through to
            // English. The English texts hold every built-in key.
            if (TryText(Texts(FileFor(want)), key, args, out string text)) return text;
            if (TryText(Texts("English"), key, args, out text)) return text;
        }
        catch (Exception) { }
        return key;
    }

    private const string Extension = ".txt";
    private static string Folder => Path.Combine(Paths.ConfigPath, Plugin.ModName, "Translations");
    /// <summary>
    /// File names and language names are compared ignoring case, so "english" and "English" share
    /// one entry.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _loaded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> _fileFor = new(StringComparer.OrdinalIgnoreCase);

    private static bool TryText(Dictionary<string, string> texts, string key, object[] args, out string text)
    {
        text = null;
        if (!texts.TryGetValue(key, out string format)) return false;
        // Null args become an empty list. A text with {0} given no args throws FormatException and
        // reports false, so the caller falls back: "mark_on" called without args returns English
        // or the key.
        try { text = string.Format(format, args ?? Array.Empty<object>()); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// The file a language name reads: its own, else one whose name shares its prefix (the part
    /// before '_', so Portuguese_European or Portuguese take Portuguese_Brazilian), else English.
    /// </summary>
    private static string FileFor(string language)
    {
        // Every answer is cached, including a fall-back to English, so a file added later is found
        // only after Reload.
        if (_fileFor.TryGetValue(language, out string name)) return name;
        name = "English";
        if (File.Exists(Path.Combine(Folder, language + Extension))) name = language;
        else if (Directory.Exists(Folder))
        {
            // The prefix is the part before the first '_': "Portuguese_European" gives
            // "Portuguese", and so does "Portuguese".
            string prefix = language.Split('_')[0];
            var files = new List<string>(Directory.GetFiles(Folder, "*" + Extension));
            // Files are sorted ordinally, so when several share a prefix the first name in that
            // order is chosen every time.
            files.Sort(StringComparer.Ordinal);
            foreach (string file in files)
            {
                string other = Path.GetFileNameWithoutExtension(file);
                // An empty prefix matches nothing, so an empty language name stays on English.
                if (prefix.Length > 0 && other.Split('_')[0].Equals(prefix, StringComparison.OrdinalIgnoreCase)) { name = other; break; }
            }
        }
        _fileFor[language] = name;
        return name;
    }

    /// <summary>
    /// The texts of one file, read once until Reload. English starts from the built-in texts, so
    /// an older English file still has every key.
    /// </summary>
    private static Dictionary<string, string> Texts(string name)
    {
        if (_loaded.TryGetValue(name, out Dictionary<string, string> texts)) return texts;
        // English starts from a copy of the built-in table, so its file only overrides keys, and
        // edits never change BuiltIn itself.
        texts = name.Equals("English", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<string, string>(BuiltIn["English"]) : new Dictionary<string, string>();
        string path = Path.Combine(Folder, name + Extension);
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                // Comment lines and lines with no '=' or with '=' first are skipped.
                if (line.TrimStart().StartsWith("#") || eq <= 0) continue;
                // Only the first '=' splits, so "a = b = c" stores key "a" with text "b = c". A
                // repeated key keeps its last value.
                texts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
            }
        }
        _loaded[name] = texts;
        return texts;
    }

    /// <summary>
    /// These tables are written out by Init. Only the English table is also used at run time, as
    /// the base for English texts.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> BuiltIn = new()
    {
        ["English"] = new Dictionary<string, string>
        {
            ["wheel_hint_gamepad"] = "Right stick: spin   ·   release to equip   ·   B: cancel",
            ["wheel_hint_dual"] = "Left click: left hand   ·   right click: right hand   ·   middle: cancel",
            ["wheel_hint"] = "Release R to equip   ·   right click: cancel",
            ["wheel_holstered"] = "holstered",
            ["kind_staff"] = "Staff",
            ["kind_crossbow"] = "Crossbow",
            ["kind_bow"] = "Bow",
            ["kind_shield"] = "Shield",
            ["kind_twohanded"] = "Two-handed",
            ["kind_spear"] = "Spear",
            ["kind_knife"] = "Knife",
            ["kind_onehanded"] = "One-handed",
            ["kind_torch"] = "Torch",
            ["kind_tool"] = "Tool",
            ["tooltip_marked"] = "<color=orange>Stays on body</color> <color=#999999>({0} to unmark)</color>",
            ["tooltip_unmarked"] = "<color=#999999>{0}: keep on body</color>",
            ["mark_cant"] = "This item can't stay on your body.",
            ["mark_tools"] = "Tools never stay on your body.",
            ["mark_on"] = "{0}: stays on your body",
            ["mark_off"] = "{0}: won't stay on your body",
            ["adjust_saved"] = "Adjust mode closed, positions saved to the config file.",
            ["adjust_degrees"] = "tilt {0}°   roll {1}°",
            ["adjust_title"] = "Adjusting: {0}   ({1}/{2})",
            ["adjust_help"] = "Left drag: move   ·   right drag: turn   ·   wheel: in and out   ·   arrows: small steps (Alt turns)\nShift: finer   ·   Ctrl: coarser   ·   Page Down / Page Up: next part   ·   Backspace: reset part   ·   {0}: save and close",
            ["part_sword"] = "Hip weapons",
            ["part_knife"] = "Knife",
            ["part_axe"] = "Axe and mace",
            ["part_club"] = "Maces on the back",
            ["part_quiver"] = "Quiver",
            ["part_shield"] = "Shield",
        },
        ["Portuguese_Brazilian"] = new Dictionary<string, string>
        {
            ["wheel_hint_gamepad"] = "Analógico direito: girar   ·   solte pra equipar   ·   B: cancelar",
            ["wheel_hint_dual"] = "Clique esq.: mão esquerda   ·   dir.: mão direita   ·   meio: cancelar",
            ["wheel_hint"] = "Solte o R pra equipar   ·   botão direito: cancelar",
            ["wheel_holstered"] = "guardada",
            ["kind_staff"] = "Cajado",
            ["kind_crossbow"] = "Besta",
            ["kind_bow"] = "Arco",
            ["kind_shield"] = "Escudo",
            ["kind_twohanded"] = "Duas mãos",
            ["kind_spear"] = "Lança",
            ["kind_knife"] = "Faca",
            ["kind_onehanded"] = "Uma mão",
            ["kind_torch"] = "Tocha",
            ["kind_tool"] = "Ferramenta",
            ["tooltip_marked"] = "<color=orange>Fica no corpo</color> <color=#999999>({0} pra desmarcar)</color>",
            ["tooltip_unmarked"] = "<color=#999999>{0}: deixar no corpo</color>",
            ["mark_cant"] = "Esse item não pode ficar no corpo.",
            ["mark_tools"] = "Ferramentas nunca são guardadas no corpo.",
            ["mark_on"] = "{0}: fica no corpo",
            ["mark_off"] = "{0}: não fica no corpo",
            ["adjust_saved"] = "Modo de ajuste fechado, posições salvas no arquivo de config.",
            ["adjust_degrees"] = "inclinação {0}°   giro {1}°",
            ["adjust_title"] = "Ajustando: {0}   ({1}/{2})",
            ["adjust_help"] = "Arrastar com o esquerdo: mover   ·   com o direito: girar   ·   roda: pra dentro e pra fora   ·   setas: passos pequenos (Alt gira)\nShift: mais fino   ·   Ctrl: mais grosso   ·   Page Down / Page Up: próxima parte   ·   Backspace: resetar parte   ·   {0}: salvar e fechar",
            ["part_sword"] = "Armas no quadril",
            ["part_knife"] = "Faca",
            ["part_axe"] = "Machado e maça",
            ["part_club"] = "Maças nas costas",
            ["part_quiver"] = "Aljava",
            ["part_shield"] = "Escudo",
        },
    };
}
