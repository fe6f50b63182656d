using System.IO;
using Xunit;

namespace ValheimHolster.Tests
{
    public class LocTests
    {
        private static readonly string Translations = Path.Combine(Game.Folder, "BepInEx", "config", "ValheimHolster", "Translations");

        /// <summary>Marks and unmarks the sword; returns what the game showed.</summary>
        private static string MarkTwice()
        {
            Game.Run("inventory open", "hover SwordIron", "tap H", "tap H");
            string tooltip = Game.Run("tooltip SwordIron");
            Game.Run("inventory close");
            return Game.Run("show") + tooltip;
        }

        [Fact]
        public void TextsFollowTheGameLanguageAFileOfThePlayerAndFallBackToEnglish()
        {
            Assert.True(File.Exists(Path.Combine(Translations, "English.txt")));
            Assert.True(File.Exists(Path.Combine(Translations, "Portuguese_Brazilian.txt")));
            Game.NewPlayer();
            Game.Run("item SwordIron OneHandedWeapon Swords");

            // Auto follows the game's language, read again within 5 s.
            Game.Run("config 1 - General|Language|Auto", "language Portuguese_Brazilian", "wait 5.1");
            string pt = MarkTwice();
            Assert.Contains("SwordIron: fica no corpo", pt);
            Assert.Contains("H: deixar no corpo", pt);
            // A language with no file of its own takes the file that shares its prefix.
            Game.Run("language Portuguese_European", "wait 5.1");
            Assert.Contains("SwordIron: não fica no corpo", MarkTwice());
            Game.Run("language Klingon", "wait 5.1");
            Assert.Contains("SwordIron: won't stay on your body", MarkTwice());

            Game.Run("config 1 - General|Language|English");
            string en = MarkTwice();
            Assert.Contains("SwordIron: stays on your body", en);
            Assert.Contains("H: keep on body", en);

            // A copy the player wrote, with one text changed and one that doesn't fit its args.
            string copy = File.ReadAllText(Path.Combine(Translations, "English.txt"))
                .Replace("mark_on = {0}: stays on your body", "mark_on = {0} be lashed to yer back")
                .Replace("mark_off = {0}: won't stay on your body", "mark_off = {0} {1} walks the plank");
            File.WriteAllText(Path.Combine(Translations, "Pirate.txt"), copy);
            Game.Run("config 1 - General|Language|Pirate");
            string pirate = MarkTwice();
            Assert.Contains("SwordIron be lashed to yer back", pirate);
            Assert.Contains("SwordIron: won't stay on your body", pirate);
            // An edited file takes effect when the setting changes, with no restart.
            File.WriteAllText(Path.Combine(Translations, "Pirate.txt"), copy.Replace("be lashed to yer back", "sails with ye"));
            Game.Run("config 1 - General|Language|English", "config 1 - General|Language|Pirate");
            Assert.Contains("SwordIron sails with ye", MarkTwice());

            Assert.Equal("no_such_key", Loc.Get("no_such_key", 1));
            Game.Run("config 1 - General|Language|English");
        }
    }
}
