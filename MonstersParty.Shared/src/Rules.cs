/*
 * Holds shared constants and string identifiers: numeric rule values, enums for space kinds and
 * game phases, and string tables for minigame formats, envelope message types and event names.
 * Enum values go over the wire as member names through the StringEnumConverter in
 * Envelope.Settings. Of the numbers, only DefaultTurns and DefaultSeats are referenced here, as
 * CreateRoomPayload defaults.
 */
namespace MonstersParty.Shared
{
    /// <summary>
    /// These are compile-time constants, so any assembly using them copies the values in when it is
    /// built. After changing one, rebuild client and server together or they will disagree.
    /// </summary>
    public static class Rules
    {
        public const int MaxPlayers = 8;
        public const int DefaultSeats = 4;
        public const int MinPlayers = 1;
        public const int DiceMax = 10;
        public const int StarPrice = 20;
        public const int BlueCoins = 3;
        public const int RedCoins = 3;
        public const int BankDeposit = 5;
        public const int BossCoins = 10;
        public const int MinigameReward = 10;
        public const int LastTurnsDoubled = 5;
        public const int DefaultTurns = 10;
        public const int StartCoins = 10;
        public const int MaxItems = 3;
        public const int MushroomBonus = 3;
        public const int CursedDiceMax = 3;
    }

    /// <summary>
    /// The JSON carries the member name, such as "Blue", so renaming a member changes the text both
    /// sides exchange. Reordering members does not change it.
    /// </summary>
    public enum SpaceType
    {
        Start,
        Blue,
        Red,
        Event,
        Chance,
        Boss,
        Bank,
        Star,
        Lever,
        Shop
    }

    public static class MinigameFormats
    {
        public const string Ffa = "ffa";
        public const string TwoVsTwo = "2v2";
        public const string OneVsThree = "1v3";
    }

    /// <summary>
    /// AwaitShop comes after GameOver, so its numeric value is 7. JSON sends the name instead, so
    /// that ordering only matters where a phase is cast to or from an int.
    /// </summary>
    public enum GamePhase
    {
        Lobby,
        AwaitRoll,
        Moving,
        AwaitBranch,
        AwaitStar,
        Minigame,
        GameOver,
        AwaitShop
    }

    /// <summary>Network message types (envelope "t").</summary>
    public static class ClientMsg
    {
        /// <summary>
        /// These strings go into the "t" field through Envelope.Pack and come back unchanged from
        /// TryUnpack, so sender and receiver must use identical text.
        /// </summary>
        public const string Hello = "hello";
        public const string CreateRoom = "create_room";
        public const string JoinRoom = "join_room";
        public const string LeaveRoom = "leave_room";
        public const string SetReady = "set_ready";
        public const string StartGame = "start_game";
        public const string Roll = "roll";
        public const string ChooseBranch = "choose_branch";
        public const string BuyStar = "buy_star";
        public const string MinigameInput = "minigame_input";
        public const string UseItem = "use_item";
        public const string ShopBuy = "shop_buy";
        public const string Chat = "chat";
    }

    public static class ServerMsg
    {
        public const string Welcome = "welcome";
        public const string RoomState = "room_state";
        public const string GameState = "game_state";
        public const string MinigameState = "minigame_state";
        public const string Error = "error";
        /// <summary>
        /// This is the same string as ClientMsg.Chat, so the "t" value alone does not tell a
        /// client's ChatPayload from the server's ChatMessagePayload.
        /// </summary>
        public const string Chat = "chat";
    }

    public static class EventTypes
    {
        /// <summary>
        /// These are plain strings rather than an enum, so adding a name here needs no change to
        /// the serializer settings.
        /// </summary>
        public const string TurnStart = "turn_start";
        public const string Dice = "dice";
        public const string Move = "move";
        public const string BranchWait = "branch_wait";
        public const string StarOffer = "star_offer";
        public const string StarBought = "star_bought";
        public const string StarMoved = "star_moved";
        public const string Coins = "coins";
        public const string SpaceEffect = "space_effect";
        public const string Teleport = "teleport";
        public const string MinigameStart = "minigame_start";
        public const string MinigameEnd = "minigame_end";
        public const string GameOver = "game_over";
        public const string OrderRoll = "order_roll";
        public const string MapChange = "map_change";
        public const string ItemUsed = "item_used";
        public const string ItemBought = "item_bought";
        public const string Theft = "theft";
        public const string Warp = "warp";
    }
}
