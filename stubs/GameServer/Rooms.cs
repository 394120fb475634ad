// Stands in for the game server: a room in memory, its lobby and the messages to its players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MonstersParty.Shared;

namespace MonstersParty.GameServer {
    // lock (room) guards every field.
    public sealed partial class Room {
        public string Code;
        public GameSnapshot Game;               // null before start
        public string HostId;
        public int Seats;
        public int MaxTurns;
        public string BotLevel;
        public List<PlayerState> Players = new List<PlayerState>();
        internal readonly Dictionary<string, Conn> Conns = new Dictionary<string, Conn>();
        internal bool Closed;

        internal List<PlayerState> All => Game != null ? Game.Players : Players;
        internal PlayerState Find(string id) { return All.FirstOrDefault(p => p.Id == id); }

        internal RoomStatePayload State() {
            return new RoomStatePayload {
                Code = Code, HostId = HostId, BoardId = Boards.SwampId, MaxTurns = MaxTurns, Seats = Seats,
                Started = Game != null, BotLevel = BotLevel, Players = All
            };
        }

        internal void SendAll(string json) { foreach (var c in Conns.Values) c.SendRaw(json); }
        internal void SendRoomState() { SendAll(Envelope.Pack(ServerMsg.RoomState, State())); }

        static string NewCode() {
            var sb = new StringBuilder();
            for (int tries = 0; tries < 20; tries++) {
                sb.Clear();
                for (int i = 0; i < 4; i++) sb.Append((char)('A' + Server.Rnd(0, 26)));
                if (!Server.Rooms.ContainsKey(sb.ToString())) return sb.ToString();
            }
            // Random keeps answering taken codes: the first free one.
            for (int n = 0; ; n++) {
                sb.Clear();
                for (int i = 0, k = n; i < 4; i++, k /= 26) sb.Insert(0, (char)('A' + k % 26));
                if (!Server.Rooms.ContainsKey(sb.ToString())) return sb.ToString();
            }
        }

        static PlayerState NewPlayer(Conn c, string name, string monster) {
            name = name?.Trim();
            return new PlayerState {
                Id = c.PlayerId, Monster = monster, Connected = true,
                Name = string.IsNullOrEmpty(name) ? Monsters.Find(monster).Name : name
            };
        }

        static void LeaveCurrent(Conn c) {
            var old = c.Room;
            if (old != null) lock (old) old.Leave(c, false);
        }

        internal static void Create(Conn c, CreateRoomPayload p) {
            if (p == null || !Monsters.IsValid(p.Monster)) { c.Error("invalid_monster", "Monstro inválido."); return; }
            LeaveCurrent(c);
            var room = new Room {
                HostId = c.PlayerId,
                Seats = Math.Clamp(p.Seats, Math.Max(1, Rules.MinPlayers), Rules.MaxPlayers),
                MaxTurns = p.MaxTurns > 0 ? p.MaxTurns : Rules.DefaultTurns,
                BotLevel = BotLevels.Normalize(p.BotLevel)
            };
            lock (room) {
                do room.Code = NewCode(); while (!Server.Rooms.TryAdd(room.Code, room));
                var me = NewPlayer(c, p.Name, p.Monster);
                me.IsHost = true;
                room.Players.Add(me);
                room.Conns[c.PlayerId] = c;
                c.Room = room;
                room.SendRoomState();
            }
        }

        internal static void Join(Conn c, JoinRoomPayload p) {
            if (p == null || !Monsters.IsValid(p.Monster)) { c.Error("invalid_monster", "Monstro inválido."); return; }
            var room = Server.FindRoom(p.Code);
            if (room == null) { c.Error("room_not_found", "Sala " + (p.Code ?? "").Trim().ToUpperInvariant() + " não encontrada."); return; }
            if (c.Room != room) LeaveCurrent(c);
            lock (room) {
                if (room.Closed) { c.Error("room_not_found", "Sala " + room.Code + " não encontrada."); return; }
                if (room.Find(c.PlayerId) != null) { room.Reconnect(c); return; }
                if (room.Game != null) { c.Error("game_started", "A partida já começou."); return; }
                if (room.Players.Count >= room.Seats) { c.Error("room_full", "A sala está cheia."); return; }
                room.Players.Add(NewPlayer(c, p.Name, p.Monster));
                room.Conns[c.PlayerId] = c;
                c.Room = room;
                room.SendRoomState();
            }
        }

        // Messages of a player in this room (under the lock).
        internal void Handle(Conn c, string type, JObject p) {
            var me = Find(c.PlayerId);
            if (me == null) { c.Error("no_room", "Você não está em uma sala."); return; }
            switch (type) {
                case ClientMsg.SetReady:
                    me.Ready = Envelope.As<SetReadyPayload>(p).Ready;
                    SendRoomState();
                    break;
                case ClientMsg.LeaveRoom: Leave(c, true); break;
                case ClientMsg.StartGame: Start(c); break;
                default: GameInput(c, me, type, p); break;
            }
        }

        // leave_room (or joining/creating another room). In a running game the player stays, disconnected.
        internal void Leave(Conn c, bool tell) {
            var me = Find(c.PlayerId);
            if (Conns.TryGetValue(c.PlayerId, out var cur) && cur == c) Conns.Remove(c.PlayerId);
            c.Room = null;
            if (tell) c.Send(ServerMsg.RoomState, new RoomStatePayload());
            if (me == null) return;
            Server.PlayerRooms.TryRemove(me.Id, out _);
            if (Game == null) Players.Remove(me);
            else me.Connected = false;
            Changed();
        }

        // The socket closed: out of the lobby, or disconnected in the game (may come back with hello).
        internal void Disconnected(Conn c) {
            if (!Conns.TryGetValue(c.PlayerId, out var cur) || cur != c) return;
            Conns.Remove(c.PlayerId);
            var me = Find(c.PlayerId);
            if (me == null) return;
            if (Game == null) Players.Remove(me);
            else me.Connected = false;
            Changed();
        }

        internal void Reconnect(Conn c) {
            var me = Find(c.PlayerId);
            if (me == null || Closed) return;
            if (Conns.TryGetValue(c.PlayerId, out var old) && old != c) old.Room = null;
            Conns[c.PlayerId] = c;
            c.Room = this;
            me.Connected = true;
            Changed();
        }

        // After a player came or went: new host, room closed when no human is left, states to all.
        void Changed() {
            var humans = All.Where(p => !p.IsBot && (Game == null || Server.PlayerRooms.ContainsKey(p.Id))).ToList();
            if (humans.Count == 0) {
                Closed = true;
                Server.Rooms.TryRemove(Code, out _);
                foreach (var p in All) Server.PlayerRooms.TryRemove(p.Id, out _);
                Wake();
                return;
            }
            if (!humans.Any(p => p.Id == HostId)) {
                HostId = humans[0].Id;
                foreach (var p in All) p.IsHost = p.Id == HostId;
            }
            SendRoomState();
            if (Game != null) Flush();
        }

        void Start(Conn c) {
            if (c.PlayerId != HostId) { c.Error("not_host", "Só o anfitrião pode começar a partida."); return; }
            if (Game != null) { c.Error("game_started", "A partida já começou."); return; }
            // Empty seats become bots, with monsters nobody has.
            var free = Monsters.All.Where(m => Players.All(p => p.Monster != m.Id)).ToList();
            for (int i = 0; Players.Count < Seats; i++) {
                var m = i < free.Count ? free[i] : Monsters.All[i % Monsters.All.Length];
                Players.Add(new PlayerState { Id = Server.NewId("bot"), Name = m.Name, Monster = m.Id, IsBot = true, Ready = true, Connected = true });
            }
            foreach (var p in Players) if (!p.IsBot) Server.PlayerRooms[p.Id] = this;
            BeginGame();
            SendRoomState();
            Flush();
            Task.Run(Drive);
        }

        // The room's clock: bots' moves and minigame ticks (~10 a second).
        readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        internal void Wake() { if (_wake.CurrentCount == 0) _wake.Release(); }

        async Task Drive() {
            while (true) {
                int wait;
                lock (this) {
                    if (Closed || Game == null || Game.Phase == GamePhase.GameOver) return;
                    try { wait = Pump(); }
                    catch (Exception e) { Console.Error.WriteLine("[server] room " + Code + ": " + e); wait = 100; }
                }
                await _wake.WaitAsync(wait);
            }
        }
    }
}
