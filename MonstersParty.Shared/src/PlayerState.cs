using System.Collections.Generic;

namespace MonstersParty.Shared {
    // Estatisticas que so servem para a tela de fim de partida.
    public sealed class PlayerStats {
        public int CoinsEarned;      // total de moedas ganhas na partida
        public int MinigameCoins;    // moedas conquistadas nos minijogos
        public int RedSpaces;        // casas vermelhas pisadas
        public int MinigamesWon;     // minijogos vencidos
    }

    public sealed class PlayerState {
        public string Id;
        public string Name;
        public string Monster;
        public bool IsBot;
        public bool Ready;
        /// <summary>
        /// Starts true, so a new player counts as connected until told otherwise.
        /// </summary>
        public bool Connected = true;
        public bool IsHost;
        // Ordem do jogador na partida.
        public int Order;
        public int Coins;
        public int Stars;
        public int SpaceId;

        public int StepsRemaining;
        public List<string> Items = new List<string>();
        // Estatisticas para a tela de fim de partida.
        public PlayerStats Stats = new PlayerStats();
        /// <summary>
        /// Set together with PendingBonus, which holds the steps added to the next roll, as with
        /// Slime Mushroom's +3.
        /// </summary>
        public string PendingDice;
        public int PendingBonus;
        public bool UsedItem;
        // Amaldicoado: o proximo dado vai so de 1 a 3.
        public bool Cursed;
    }
}
