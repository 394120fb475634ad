/*
 * Three fixed bot difficulty keys, with Normalize folding any other value, null included, to
 * normal and Label giving the display name.
 */
namespace MonstersParty.Shared {
    // O quanto o computador joga bem.
    public static class BotLevels {
        public const string Easy = "easy";
        public const string Normal = "normal";
        public const string Hard = "hard";

        /// <summary>
        /// The comparison is exact and case-sensitive, so "Hard" becomes "normal".
        /// </summary>
        public static string Normalize(string level) {
            return level == Easy || level == Hard ? level : Normal;
        }

        public static readonly string[] All = { Easy, Normal, Hard };

        public static string Label(string level) {
            if (level == Easy) return "Fácil";
            if (level == Hard) return "Difícil";
            return "Normal";
        }
    }
}
