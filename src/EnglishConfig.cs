/*
 * Rewrites a settings file from its older section and key names to English ones, and separately
 * removes four retired settings. Translate and RetireControls are pure text transforms: they split
 * the text on "\n" and track the current "[section]" header line by line. Migrate and
 * MigrateControls wrap them with file I/O, writing only when the text changed and keeping a
 * one-time backup. RetireControls matches English names only, so on a file still using the old
 * names it removes nothing until Migrate has run.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimHolster {
  internal static class EnglishConfig {
    /// <summary>
    /// Maps each old section header to its English header. The old and new names are identical for
    /// the hotbar and menu sections, so those headers come out unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Sections = new Dictionary<string, string> {
      { "1 - Geral", "1 - General" },
      { "2 - Corpo", "2 - Body" },
      { "3 - Tecla R", "3 - R key" },
      { "4 - Quadril", "4 - Hips" },
      { "5 - Escudo", "5 - Shield" },
      { "6 - Hotbar", "6 - Hotbar" },
      { "7 - Menu", "7 - Menu" },
      { "8 - Recarga", "8 - Reloading" }
    };
    /// <summary>
    /// Keyed by the old section, then "/", then the old key, and mapped to the English key alone.
    /// The English section name comes from Sections when the header line itself is rewritten.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new Dictionary<string, string> {
      { "1 - Geral/Ativado", "Enabled" },
      { "1 - Geral/Log detalhado", "Detailed logging" },
      { "2 - Corpo/Tecla marcar", "Mark key" },
      { "2 - Corpo/So armas marcadas ficam no corpo", "Only marked weapons on body" },
      { "2 - Corpo/Guardar ao trocar de arma", "Holster when switching weapons" },
      { "2 - Corpo/Mostrar todas as marcadas", "Show all marked weapons" },
      { "2 - Corpo/Maximo de armas extras", "Maximum extra weapons" },
      { "2 - Corpo/Cruzar armas grandes", "Cross large weapons" },
      { "2 - Corpo/Ferramentas no corpo", "Holster tools" },
      { "2 - Corpo/Mostrar no tooltip", "Show mark in tooltip" },
      { "3 - Tecla R/Toque troca de arma", "Tap to switch weapons" },
      { "3 - Tecla R/Dois toques esvaziam a mao", "Double tap to empty hands" },
      { "3 - Tecla R/Tempo entre os dois toques", "Double tap interval" },
      { "3 - Tecla R/Segurar abre a roda", "Hold to open weapon wheel" },
      { "3 - Tecla R/Tempo segurando", "Wheel hold time" },
      { "3 - Tecla R/Roda so com armas marcadas", "Only marked weapons in wheel" },
      { "4 - Quadril/Arma de uma mao no quadril", "One-handed weapons on hips" },
      { "4 - Quadril/Usar os dois lados", "Use both hips" },
      { "4 - Quadril/Inclinacao pra tras", "Backward tilt" },
      { "4 - Quadril/Giro pra fora", "Outward rotation" },
      { "4 - Quadril/Altura", "Height" },
      { "4 - Quadril/Frente", "Forward offset" },
      { "4 - Quadril/Aproximar do corpo", "Inward offset" },
      { "4 - Quadril/Faca - inclinacao", "Knife - backward tilt" },
      { "4 - Quadril/Faca - giro pra fora", "Knife - outward rotation" },
      { "4 - Quadril/Faca - aproximar da coxa", "Knife - inward offset" },
      { "4 - Quadril/Faca - altura", "Knife - height" },
      { "4 - Quadril/Faca - frente", "Knife - forward offset" },
      { "4 - Quadril/Ajuste de posicao", "Position adjustment" },
      { "4 - Quadril/Ajuste de rotacao", "Rotation adjustment" },
      { "5 - Escudo/Escudo junto com arma de uma mao", "Auto-equip shield with one-handed weapon" },
      { "5 - Escudo/Exceto com machado", "Exclude axes" },
      { "5 - Escudo/Escudo acompanha a arma", "Unequip shield with weapon" },
      { "6 - Hotbar/Numero so equipa", "Hotbar numbers only equip" },
      { "7 - Menu/Mostrar armas no menu", "Show weapons in main menu" },
      { "7 - Menu/Maos livres no menu", "Empty hands in main menu" },
      { "8 - Recarga/Continua carregada ao guardar", "Keep loaded when holstered" },
      { "8 - Recarga/Recarregar correndo", "Reload while running" },
      { "8 - Recarga/So recarrega com municao", "Require ammunition to reload" },
      { "8 - Recarga/Velocidade de recarga", "Reload speed" }
    };
    internal static string Translate(string input) {
      string[] lines = input.Replace("\r\n", "\n").Split('\n');
      string section = "";
      for (int i = 0; i < lines.Length; i++) {
        string trimmed = lines[i].Trim();
        if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) {
          // section keeps the old header text rather than the translated one, because every Keys
          // entry is built on old section names.
          section = trimmed.Substring(1, trimmed.Length - 2);
          if (Sections.TryGetValue(section, out string englishSection)) {
            lines[i] = "[" + englishSection + "]";
          }
        } else if (!trimmed.StartsWith("#") && !trimmed.StartsWith(";")) {
          int equals = lines[i].IndexOf('=');
          if (equals >= 0
            && Keys.TryGetValue(section + "/" + lines[i].Substring(0, equals).Trim(), out string englishKey)) {
            // Substring(equals) keeps the "=" and the value, so "Altura = 0.1" under "[4 -
            // Quadril]" becomes "Height = 0.1".
            lines[i] = englishKey + " " + lines[i].Substring(equals);
          }
        }
      }
      // The output always uses "\n" line endings, even when the input used "\r\n".
      return string.Join("\n", lines);
    }
    internal static void Migrate(string file) {
      if (!File.Exists(file)) {
        return;
      }
      string original = File.ReadAllText(file);
      string translated = Translate(original);
      // Comparing against the normalized original means a file that differs only in line endings
      // is not rewritten. A file that is already in English has no matching keys and is left
      // alone.
      if (original.Replace("\r\n", "\n") == translated) {
        return;
      }
      string backup = file + ".before-english.bak";
      // The backup is made only the first time, so a later run never overwrites the copy of the
      // untouched file.
      if (!File.Exists(backup)) {
        File.Copy(file, backup);
      }
      // Written as UTF-8 without a byte order mark.
      File.WriteAllText(file, translated, new UTF8Encoding(false));
    }
    internal static string RetireControls(string input) {
      List<string> kept = new List<string>();
      string section = "";
      foreach (string line in input.Replace("\r\n", "\n").Split('\n')) {
        string trimmed = line.Trim();
        if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) {
          section = trimmed.Substring(1, trimmed.Length - 2);
        }
        // Header lines normally have no "=", which gives an empty key that matches no retired
        // name.
        int equals = line.IndexOf('=');
        string key = equals >= 0 ? line.Substring(0, equals).Trim() : "";
        bool comment = trimmed.StartsWith("#") || trimmed.StartsWith(";");
        // Comment lines are never treated as retired, even when their text looks like a retired
        // key.
        bool retired = !comment && (
          section == "3 - R key" && (
            key == "Tap to switch weapons" ||
            key == "Double tap to empty hands" ||
            key == "Double tap interval"
          ) ||
          section == "2 - Body" && key == "Holster when switching weapons"
        );
        // Besides dropping the setting, this pops the blank and comment lines directly above it,
        // stopping at the nearest setting or header. For "[3 - R key]", "", "# text", "Tap to
        // switch weapons = true", only the header remains.
        if (retired) {
          while (kept.Count > 0) {
            string last = kept[kept.Count - 1].Trim();
            if (last.Length != 0 && !last.StartsWith("#") && !last.StartsWith(";")) {
              break;
            }
            kept.RemoveAt(kept.Count - 1);
          }
        } else {
          kept.Add(line);
        }
      }
      return string.Join("\n", kept);
    }
    internal static void MigrateControls(string file) {
      if (!File.Exists(file)) {
        return;
      }
      string original = File.ReadAllText(file);
      string retired = RetireControls(original);
      if (original.Replace("\r\n", "\n") == retired) {
        return;
      }
      // Uses a different backup name from Migrate, so each step keeps its own copy of the file
      // from before that step.
      string backup = file + ".before-native-controls.bak";
      if (!File.Exists(backup)) {
        File.Copy(file, backup);
      }
      File.WriteAllText(file, retired, new UTF8Encoding(false));
    }
  }
}
