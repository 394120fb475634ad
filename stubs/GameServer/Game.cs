// Stands in for the game server: the board game itself (turns, dice, spaces, items, bots, end).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using MonstersParty.Shared;

namespace MonstersParty.GameServer {
    public sealed partial class Room {
        const float BotPause = 1f;   // seconds (times Server.Pace)
        const int ShopSize = 3;      // items the crow offers

        static BoardDefinition Board => Boards.Swamp;
        readonly List<GameEvent> _events = new List<GameEvent>();
        internal Minigame Mg;
        double _botDue;

        PlayerState Current => Game == null ? null : Find(Game.CurrentPlayerId);
        List<PlayerState> InOrder => Game.Players.OrderBy(p => p.Order).ToList();
        // Bots, and humans who are away, play by themselves.
        internal static bool Auto(PlayerState p) { return p.IsBot || !p.Connected; }
        internal float Skill => (Array.IndexOf(BotLevels.All, BotLevels.Normalize(BotLevel)) + 1f) / (BotLevels.All.Length + 1f);

        GameEvent Emit(string type, string playerId = null, int value = 0, string text = null) {
            var e = new GameEvent(type, playerId, value, text);
            _events.Add(e);
            return e;
        }

        static void Err(Conn c, string code, string message) { c?.Error(code, message); }

        // game_state {state, events} to everyone, after every change.
        internal void Flush() {
            var json = Envelope.Pack(ServerMsg.GameState, new GameStatePayload { State = Game, Events = new List<GameEvent>(_events) });
            _events.Clear();
            SendAll(json);
            _botDue = Server.Now + BotPause * Server.Pace;
            Wake();
        }

        void BeginGame() {
            Game = new GameSnapshot {
                RoomCode = Code, BoardId = Board.Id, Phase = GamePhase.AwaitRoll, Turn = 1, MaxTurns = MaxTurns,
                Players = Players, StarSpaceId = Server.Pick(Board.StarCandidates), BridgeOpen = true
            };
            var rolls = new Dictionary<string, int>();
            foreach (var p in Players) {
                p.Coins = Rules.StartCoins; p.Stars = 0; p.SpaceId = Board.StartId; p.Items.Clear();
                p.Stats = new PlayerStats(); p.Cursed = false; p.PendingDice = null; p.PendingBonus = 0;
                rolls[p.Id] = Server.Rnd(1, Rules.DiceMax + 1);
            }
            // Highest roll first; ties keep the seat order.
            int order = 1;
            foreach (var p in Players.OrderByDescending(p => rolls[p.Id]).ToList()) p.Order = order++;
            foreach (var p in Players) Emit(EventTypes.OrderRoll, p.Id, rolls[p.Id], p.Name + " rolou " + rolls[p.Id]);
            StartTurn(InOrder[0]);
        }

        void StartTurn(PlayerState p) {
            var g = Game;
            g.CurrentPlayerId = p.Id;
            g.Phase = GamePhase.AwaitRoll;
            g.BranchOptions = null; g.ShopOffers = null;
            g.StarTheftOccurred = false; g.CoinTheftAmount = 0; g.PlayerPositionSwap = null;
            p.UsedItem = false;
            Emit(EventTypes.TurnStart, p.Id, g.Turn, "Turno " + g.Turn + ": vez de " + p.Name);
        }

        // Board messages of a player (under the lock).
        void GameInput(Conn c, PlayerState me, string type, JObject pl) {
            if (Game == null) { Err(c, "not_started", "A partida ainda não começou."); return; }
            if (type == ClientMsg.MinigameInput) { Mg?.Input(me.Id, Envelope.As<MinigameInputPayload>(pl)); return; }
            GamePhase need;
            switch (type) {
                case ClientMsg.Roll: case ClientMsg.UseItem: need = GamePhase.AwaitRoll; break;
                case ClientMsg.ChooseBranch: need = GamePhase.AwaitBranch; break;
                case ClientMsg.BuyStar: need = GamePhase.AwaitStar; break;
                case ClientMsg.ShopBuy: need = GamePhase.AwaitShop; break;
                default: Err(c, "unknown", "Mensagem desconhecida: " + type); return;
            }
            if (Game.CurrentPlayerId != me.Id) { Err(c, "not_your_turn", "Não é a sua vez."); return; }
            if (Game.Phase != need) { Err(c, "wrong_phase", "Agora não dá para fazer isso."); return; }
            switch (type) {
                case ClientMsg.Roll: Roll(me); break;
                case ClientMsg.UseItem: var u = Envelope.As<UseItemPayload>(pl); UseItem(c, me, u.ItemId, u.TargetId); break;
                case ClientMsg.ChooseBranch: ChooseBranch(c, me, Envelope.As<ChooseBranchPayload>(pl).SpaceId); break;
                case ClientMsg.BuyStar: BuyStar(c, me, Envelope.As<BuyStarPayload>(pl).Accept); break;
                case ClientMsg.ShopBuy: ShopBuy(c, me, Envelope.As<ShopBuyPayload>(pl).ItemId); break;
            }
        }

        // ---------------------------------------------------------------- dice and moving

        void Roll(PlayerState p) {
            var e = Emit(EventTypes.Dice, p.Id);
            int v;
            e.Kind = "normal";
            if (p.Cursed) { v = Server.Rnd(1, Rules.CursedDiceMax + 1); e.Kind = "cursed"; p.Cursed = false; }
            else if (p.PendingDice == ItemIds.DoubleDice) {
                int a = Server.Rnd(1, Rules.DiceMax + 1), b = Server.Rnd(1, Rules.DiceMax + 1);
                v = a + b; e.Kind = "double"; e.Path = new List<int> { a, b };
            }
            else if (p.PendingDice == ItemIds.MonsterDice) { v = Server.Pick(Items.FacesFor(p.Monster)); e.Kind = "monster"; }
            else v = Server.Rnd(1, Rules.DiceMax + 1);
            if (p.PendingBonus > 0) {
                v += p.PendingBonus;
                e.Text = "+" + p.PendingBonus + " do " + Items.Find(ItemIds.SlimeMushroom).Name;
            }
            p.PendingDice = null; p.PendingBonus = 0;
            e.Value = v;
            Game.LastRoll = v;
            p.StepsRemaining = v;
            Game.Phase = GamePhase.Moving;
            Advance(p, -1);
            Flush();
        }

        void MoveEvent(PlayerState p, List<int> path) {
            if (path.Count == 0) return;
            Emit(EventTypes.Move, p.Id, path[path.Count - 1]).Path = new List<int>(path);
            path.Clear();
        }

        // Steps along the board; stops at a crossroads or the star, else lands.
        void Advance(PlayerState p, int first) {
            var g = Game;
            var path = new List<int>();
            while (p.StepsRemaining > 0) {
                int next = first;
                first = -1;
                if (next < 0) {
                    var options = Board.NextFrom(p.SpaceId, g.BridgeOpen);
                    if (options.Count > 1) {
                        MoveEvent(p, path);
                        g.Phase = GamePhase.AwaitBranch;
                        g.BranchOptions = options;
                        Emit(EventTypes.BranchWait, p.Id).Path = new List<int>(options);
                        return;
                    }
                    next = options[0];
                }
                p.SpaceId = next;
                p.StepsRemaining--;
                path.Add(next);
                if (next == g.StarSpaceId) {
                    MoveEvent(p, path);
                    g.Phase = GamePhase.AwaitStar;
                    Emit(EventTypes.StarOffer, p.Id, Rules.StarPrice, "Comprar a estrela por " + Rules.StarPrice + " moedas?");
                    return;
                }
                if (Board.Get(next).Type == SpaceType.Bank && p.StepsRemaining > 0) {
                    MoveEvent(p, path);
                    int d = -AddCoins(p, -Rules.BankDeposit, "depósito no banco");
                    g.BankCoins += d;
                }
            }
            MoveEvent(p, path);
            Land(p);
        }

        void ChooseBranch(Conn c, PlayerState p, int spaceId) {
            if (Game.BranchOptions == null || !Game.BranchOptions.Contains(spaceId)) { Err(c, "bad_branch", "Esse caminho não existe."); return; }
            Game.BranchOptions = null;
            Game.Phase = GamePhase.Moving;
            Advance(p, spaceId);
            Flush();
        }

        void BuyStar(Conn c, PlayerState p, bool accept) {
            if (accept && p.Coins < Rules.StarPrice) Err(c, "no_coins", "Você precisa de " + Rules.StarPrice + " moedas para comprar a estrela.");
            else if (accept) {
                p.Coins -= Rules.StarPrice;
                p.Stars++;
                Emit(EventTypes.StarBought, p.Id, p.Stars, p.Name + " comprou uma estrela!");
                var others = Board.StarCandidates.Where(s => s != Game.StarSpaceId).ToList();
                Game.StarSpaceId = Server.Pick(others.Count > 0 ? others : Board.StarCandidates);
                Emit(EventTypes.StarMoved, p.Id, Game.StarSpaceId, "A estrela mudou de lugar!");
            }
            Game.Phase = GamePhase.Moving;
            Advance(p, -1);
            Flush();
        }

        // Coins can't go below zero; returns the real change and tells it with a coins event.
        int AddCoins(PlayerState p, int delta, string why) {
            if (delta < 0) delta = -Math.Min(-delta, p.Coins);
            p.Coins += delta;
            if (delta > 0) p.Stats.CoinsEarned += delta;
            if (delta != 0) Emit(EventTypes.Coins, p.Id, delta, why);
            return delta;
        }

        PlayerState Rival(PlayerState p) {
            var others = Game.Players.Where(o => o != p).ToList();
            return others.Count > 0 ? Server.Pick(others) : null;
        }

        void FlipBridge(PlayerState p) {
            Game.BridgeOpen = !Game.BridgeOpen;
            Emit(EventTypes.MapChange, p.Id, Game.BridgeOpen ? 1 : 0,
                Game.BridgeOpen ? "A ponte baixou: o atalho está aberto!" : "A ponte subiu: o atalho fechou!").Kind = "bridge";
        }

        void Land(PlayerState p) {
            var g = Game;
            int k = g.Turn > g.MaxTurns - Rules.LastTurnsDoubled ? 2 : 1;
            switch (Board.Get(p.SpaceId).Type) {
                case SpaceType.Blue: AddCoins(p, Rules.BlueCoins * k, "casa azul"); break;
                case SpaceType.Red: p.Stats.RedSpaces++; AddCoins(p, -Rules.RedCoins * k, "casa vermelha"); break;
                case SpaceType.Event: {
                    int v = Server.Rnd(1, Rules.DiceMax + 1);
                    bool good = Server.Rnd(0, 2) == 0;
                    Emit(EventTypes.SpaceEffect, p.Id, v, good ? "Vaga-lumes trazem " + v + " moedas!" : "A névoa do pântano engoliu " + v + " moedas!").Kind = good ? "wisp" : "fog";
                    AddCoins(p, good ? v : -v, "evento");
                    break;
                }
                case SpaceType.Chance: {
                    var r = Rival(p);
                    int roll = r == null ? 2 : Server.Rnd(0, 3);
                    int v = Server.Rnd(1, Rules.DiceMax + 1);
                    if (roll == 0) {
                        v = Math.Min(v, p.Coins);
                        var e = Emit(EventTypes.SpaceEffect, p.Id, v, "Azar! " + p.Name + " dá " + v + " moedas para " + r.Name + ".");
                        e.Kind = "chance_give"; e.TargetId = r.Id;
                        AddCoins(p, -v, "sorte ou azar"); AddCoins(r, v, "sorte ou azar");
                    } else if (roll == 1) {
                        v = Math.Min(v, r.Coins);
                        var e = Emit(EventTypes.SpaceEffect, p.Id, v, "Sorte! " + r.Name + " dá " + v + " moedas para " + p.Name + ".");
                        e.Kind = "chance_get"; e.TargetId = r.Id;
                        AddCoins(r, -v, "sorte ou azar"); AddCoins(p, v, "sorte ou azar");
                    } else {
                        var spaces = Board.Spaces.Where(s => s.Id != p.SpaceId).ToList();
                        p.SpaceId = Server.Pick(spaces).Id;
                        Emit(EventTypes.SpaceEffect, p.Id, p.SpaceId, "Um redemoinho leva " + p.Name + " para outra casa!").Kind = "chance_teleport";
                        Emit(EventTypes.Teleport, p.Id, p.SpaceId);
                    }
                    break;
                }
                case SpaceType.Boss:
                    Emit(EventTypes.SpaceEffect, p.Id, Rules.BossCoins, "O chefe do pântano cobra " + Rules.BossCoins + " moedas!").Kind = "boss";
                    AddCoins(p, -Rules.BossCoins, "chefe do pântano");
                    break;
                case SpaceType.Lever: FlipBridge(p); break;
                case SpaceType.Bank:
                    AddCoins(p, g.BankCoins, "banco");
                    g.BankCoins = 0;
                    break;
                case SpaceType.Shop: {
                    var left = ItemIds.All.ToList();
                    g.ShopOffers = new List<string>();
                    while (g.ShopOffers.Count < ShopSize && left.Count > 0) {
                        var id = Server.Pick(left);
                        left.Remove(id);
                        g.ShopOffers.Add(id);
                    }
                    g.Phase = GamePhase.AwaitShop;
                    return;
                }
            }
            EndTurn();
        }

        void ShopBuy(Conn c, PlayerState p, string itemId) {
            if (!string.IsNullOrEmpty(itemId)) {
                var info = Items.Find(itemId);
                if (info == null || Game.ShopOffers == null || !Game.ShopOffers.Contains(itemId)) Err(c, "bad_item", "Esse item não está à venda.");
                else if (p.Items.Count >= Rules.MaxItems) Err(c, "too_many_items", "Você já tem " + Rules.MaxItems + " itens.");
                else if (p.Coins < info.Price) Err(c, "no_coins", "Moedas insuficientes para " + info.Name + ".");
                else {
                    p.Coins -= info.Price;
                    p.Items.Add(itemId);
                    Emit(EventTypes.ItemBought, p.Id, info.Price, p.Name + " comprou " + info.Name + "!").Kind = itemId;
                }
            }
            EndTurn();
            Flush();
        }

        // ---------------------------------------------------------------- items

        void UseItem(Conn c, PlayerState p, string itemId, string targetId) {
            var info = Items.Find(itemId);
            if (info == null || !p.Items.Contains(itemId)) { Err(c, "no_item", "Você não tem esse item."); return; }
            if (p.UsedItem) { Err(c, "item_used", "Você já usou um item neste turno."); return; }
            PlayerState t = null;
            if (info.Targeted) {
                t = Find(targetId);
                if (t == null || t == p) { Err(c, "no_target", "Escolha um rival."); return; }
                if (itemId == ItemIds.PhantasmSnatcher && t.Stars == 0) { Err(c, "no_stars", t.Name + " não tem estrelas para roubar."); return; }
                if (itemId == ItemIds.SlimeBurglar && t.Coins == 0) { Err(c, "no_coins_target", t.Name + " não tem moedas para roubar."); return; }
            }
            var g = Game;
            p.Items.Remove(itemId);
            p.UsedItem = true;
            var e = Emit(EventTypes.ItemUsed, p.Id, 0, p.Name + " usou " + info.Name + (t != null ? " em " + t.Name + "!" : "!"));
            e.Kind = itemId; e.TargetId = t?.Id;
            switch (itemId) {
                case ItemIds.DoubleDice: case ItemIds.MonsterDice: p.PendingDice = itemId; break;
                case ItemIds.SlimeMushroom: p.PendingDice = itemId; p.PendingBonus = Rules.MushroomBonus; break;
                case ItemIds.CursedDice: t.Cursed = true; break;
                case ItemIds.SkeletonKey: FlipBridge(p); break;
                case ItemIds.PhantasmSnatcher:
                    t.Stars--; p.Stars++;
                    g.StarTheftOccurred = true;
                    e = Emit(EventTypes.Theft, p.Id, 1, p.Name + " roubou 1 estrela de " + t.Name + "!");
                    e.Kind = "star"; e.TargetId = t.Id;
                    break;
                case ItemIds.SlimeBurglar: {
                    int v = Math.Min(Server.Rnd(Items.BurglarMin, Items.BurglarMax + 1), t.Coins);
                    t.Coins -= v; p.Coins += v; p.Stats.CoinsEarned += v;
                    g.CoinTheftAmount = v;
                    e = Emit(EventTypes.Theft, p.Id, v, p.Name + " roubou " + v + " moedas de " + t.Name + "!");
                    e.Kind = "coins"; e.TargetId = t.Id;
                    break;
                }
                case ItemIds.WarpTotem:
                    (p.SpaceId, t.SpaceId) = (t.SpaceId, p.SpaceId);
                    g.PlayerPositionSwap = new List<string> { p.Id, t.Id };
                    e = Emit(EventTypes.Warp, p.Id, 0, p.Name + " trocou de lugar com " + t.Name + "!");
                    e.TargetId = t.Id; e.Path = new List<int> { p.SpaceId, t.SpaceId };
                    break;
            }
            Flush();
        }

        // ---------------------------------------------------------------- rounds, minigames, end

        void EndTurn() {
            Game.BranchOptions = null;
            Game.ShopOffers = null;
            var order = InOrder;
            int i = order.FindIndex(p => p.Id == Game.CurrentPlayerId);
            if (i >= 0 && i + 1 < order.Count) { StartTurn(order[i + 1]); return; }
            // The round is over: a minigame.
            Game.Phase = GamePhase.Minigame;
            Mg = new Minigame(this, Server.Pick(MinigameIds.All));
            Game.Minigame = Mg.Snap;
            Game.MinigameFormat = MinigameFormats.Ffa;
            Emit(EventTypes.MinigameStart, null, 0, Mg.Snap.Name).Kind = Mg.Snap.Id;
        }

        internal void EndMinigame() {
            var m = Mg.Snap;
            Mg = null;
            foreach (var id in m.Winners ?? new List<string>()) {
                var p = Find(id);
                if (p == null) continue;
                p.Stats.MinigamesWon++;
                p.Stats.MinigameCoins += Rules.MinigameReward;
                AddCoins(p, Rules.MinigameReward, "minigame " + m.Name);
            }
            Emit(EventTypes.MinigameEnd, null, 0, m.Name).Kind = m.Id;
            Game.Minigame = null;
            Game.MinigameFormat = null;
            if (Game.Turn >= Game.MaxTurns) GameOver();
            else { Game.Turn++; StartTurn(InOrder[0]); }
            Flush();
        }

        BonusStar Bonus(string kind, string title, Func<PlayerStats, int> stat) {
            var b = new BonusStar { Kind = kind, Title = title };
            int best = Game.Players.Max(p => stat(p.Stats));
            if (best > 0) b.PlayerIds = Game.Players.Where(p => stat(p.Stats) == best).Select(p => p.Id).ToList();
            return b;
        }

        void GameOver() {
            var g = Game;
            g.Phase = GamePhase.GameOver;
            g.CurrentPlayerId = null;
            g.BonusStars = new List<BonusStar> {
                Bonus("coins", "Mais moedas ganhas", s => s.CoinsEarned),
                Bonus("minigames", "Mestre dos minigames", s => s.MinigamesWon),
                Bonus("red", "Mais casas vermelhas", s => s.RedSpaces)
            };
            foreach (var b in g.BonusStars) foreach (var id in b.PlayerIds) Find(id).Stars++;
            g.Ranking = g.Players.OrderByDescending(p => p.Stars).ThenByDescending(p => p.Coins).ThenBy(p => p.Order).Select(p => p.Id).ToList();
            var w = Find(g.Ranking[0]);
            Emit(EventTypes.GameOver, w.Id, w.Stars, w.Name + " venceu a festa!");
            Console.WriteLine("[server] sala " + Code + ": fim da festa, " + w.Name + " venceu");
        }

        // ---------------------------------------------------------------- the clock

        // One step of the room's clock; returns how long to sleep (ms).
        int Pump() {
            double now = Server.Now;
            if (Mg != null) { Mg.Tick(now); return 100; }
            var p = Current;
            var ph = Game.Phase;
            bool waiting = ph == GamePhase.AwaitRoll || ph == GamePhase.AwaitBranch || ph == GamePhase.AwaitStar || ph == GamePhase.AwaitShop;
            if (p == null || !waiting || !Auto(p)) return 100;
            if (now < _botDue) return (int)Math.Clamp((_botDue - now) * 1000, 1, 100);
            switch (ph) {
                case GamePhase.AwaitRoll: Roll(p); break;
                case GamePhase.AwaitBranch:
                    if (Game.BranchOptions == null || Game.BranchOptions.Count == 0) Game.BranchOptions = Board.NextFrom(p.SpaceId, Game.BridgeOpen);
                    ChooseBranch(null, p, Game.BranchOptions[0]);
                    break;
                case GamePhase.AwaitStar: BuyStar(null, p, p.Coins >= Rules.StarPrice); break;
                case GamePhase.AwaitShop: ShopBuy(null, p, null); break;
            }
            return 1;
        }
    }
}
