/*
 * Plain data classes that describe a whole match state: board, phase, turn counters, players,
 * bank, pending choices and the current minigame. MinigameSnapshot nests its own per-player maps
 * together with rock, actor and item states. None of them holds logic; they only carry values, so
 * everything depends on whoever fills them in.
 */
using System.Collections.Generic;

namespace MonstersParty.Shared {
    public sealed class BonusStar {
        public string Kind;
        public string Title;
        // Os vencedores daquela estrela.
        public List<string> PlayerIds = new List<string>();
    }

    // Fotografia do jogo que vai inteira para cada cliente.
    public sealed class GameSnapshot {
        public string RoomCode;
        public string BoardId;
        public GamePhase Phase;
        public int Turn;
        public int MaxTurns;
        public string CurrentPlayerId;
        /// <summary>
        /// Players starts as an empty list, while BranchOptions, Minigame, MinigameTeams,
        /// BonusStars, Ranking, ShopOffers and PlayerPositionSwap start as null, so readers must
        /// check those for null.
        /// </summary>
        public List<PlayerState> Players = new List<PlayerState>();
        public int StarSpaceId;
        public int BankCoins;
        public int LastRoll;
        /// <summary>
        /// Space ids of the successors to choose from; null when no choice has been set.
        /// </summary>
        public List<int> BranchOptions;
        public MinigameSnapshot Minigame;
        public string MinigameFormat;
        public Dictionary<string, int> MinigameTeams;
        public List<BonusStar> BonusStars;
        public List<string> Ranking;
        public System.Collections.Generic.List<string> ShopOffers;
        public bool StarTheftOccurred;
        public int CoinTheftAmount;
        public System.Collections.Generic.List<string> PlayerPositionSwap;
        // A ponte comeca aberta.
        public bool BridgeOpen = true;
    }

    // Estado do minijogo em andamento.
    public sealed class MinigameSnapshot {
        public string Id;
        public string Name;
        public string Description;
        public string Phase;
        public float TimeLeft;
        /// <summary>
        /// The Scores, Status, Teams, Positions and Actors maps start empty, not null; Ranking and
        /// Winners start null.
        /// </summary>
        public Dictionary<string, float> Scores = new Dictionary<string, float>();
        public Dictionary<string, string> Status = new Dictionary<string, string>();
        public List<string> Ranking;
        public List<string> Winners;
        /// <summary>
        /// Defaults to "ffa" unless a format is set.
        /// </summary>
        public string Format = "ffa";
        public Dictionary<string, int> Teams = new Dictionary<string, int>();
        public Dictionary<string, int> Positions = new Dictionary<string, int>();
        public List<RockState> Rocks = new List<RockState>();
        public bool Signal;
        public int Columns;
        public float ArenaRadius;
        public Dictionary<string, ActorState> Actors = new Dictionary<string, ActorState>();
        public List<ItemState> Items = new List<ItemState>();
    }

    // Estado de uma pedra.
    public sealed class RockState {
        public int Column;
        public float Y;
    }

    // Estado de um ator no minijogo.
    public sealed class ActorState {
        public float X;
        public float Z;
        public float Yaw;
        public float Value;
        public string Anim = "Idle";
    }

    // Estado de um item no minijogo.
    public sealed class ItemState {
        public int Id;
        public string Kind;
        public float X;
        public float Y;
        public float Z;
    }
}
