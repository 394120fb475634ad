namespace MonstersParty.Shared {
    // Os minijogos que podem aparecer na partida.
    public static class MinigameIds {
        public const string Mash = "mash";
        public const string QuickDraw = "quickdraw";
        public const string Dodge = "dodge";
        public const string Coins = "coins";
        public const string Bump = "bump";
        public const string Crumble = "crumble";

        // Todos os minijogos disponiveis.
        public static readonly string[] All = { Mash, QuickDraw, Dodge, Coins, Bump, Crumble };
    }
}
