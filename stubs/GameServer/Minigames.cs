// Stands in for the game server: the six minigames, simulated ~10 times a second.
using System;
using System.Collections.Generic;
using System.Linq;
using MonstersParty.Shared;

namespace MonstersParty.GameServer {
    internal sealed class Minigame {
        const float IntroTime = 3f, PlayTime = 12f, ResultTime = 3f;   // seconds (times Server.Pace)
        const float Speed = 5f;               // arena units per second at full stick
        const float MashStep = 1f / 30f;      // balloon filled per press
        const float Arena = 7f;               // arena radius (bump shrinks it to BumpMin)
        const float BumpMin = 2.5f;
        const float Reach = 1.3f;             // how close two monsters (or a monster and a coin) touch
        const float Bounce = 11f;             // bump knockback speed
        const float RockTop = 9f, RockSpeed = 9f, Danger = 6f;
        const float CrackTime = 1.5f;         // a cracked tile falls after this
        const float FallSpeed = 6f, FallDepth = -6f;

        readonly Room _room;
        public readonly MinigameSnapshot Snap;
        readonly List<string> _ids;
        readonly HashSet<string> _out = new HashSet<string>();
        readonly HashSet<string> _pressed = new HashSet<string>();
        readonly Dictionary<string, float[]> _move = new Dictionary<string, float[]>();
        readonly Dictionary<string, double> _cool = new Dictionary<string, double>();
        readonly Dictionary<int, int> _rockCol = new Dictionary<int, int>();
        readonly Dictionary<int, double> _crack = new Dictionary<int, double>();
        readonly Dictionary<string, int> _goal = new Dictionary<string, int>();
        readonly Dictionary<string, float[]> _knock = new Dictionary<string, float[]>();
        double _end, _last, _start, _signalAt, _nextRock;
        int _nextId, _grid;
        float _tile = 1.8f;
        string _winner;

        public Minigame(Room room, string id) {
            _room = room;
            _ids = room.Game.Players.OrderBy(p => p.Order).Select(p => p.Id).ToList();
            Snap = new MinigameSnapshot { Id = id, Phase = "intro", TimeLeft = PlayTime * Server.Pace };
            (Snap.Name, Snap.Description) = Texts(id);
            _last = Server.Now;
            _end = _last + IntroTime * Server.Pace;
            int n = _ids.Count;
            for (int i = 0; i < n; i++) {
                var a = new ActorState();
                Snap.Actors[_ids[i]] = a;
                Snap.Scores[_ids[i]] = 0;
                double ang = i * Math.PI * 2 / n;
                switch (id) {
                    case MinigameIds.Mash: case MinigameIds.QuickDraw:
                        a.X = (i - (n - 1) / 2f) * 2.2f; a.Yaw = 180f; break;
                    case MinigameIds.Dodge:
                        Snap.Columns = Math.Max(5, n);
                        Snap.Positions[_ids[i]] = (int)((i + 0.5f) * Snap.Columns / n);
                        a.X = ColX(Snap.Positions[_ids[i]]); a.Yaw = 180f; break;
                    default: {
                        float r = id == MinigameIds.Crumble ? 2f * _tile : Arena / 2f;
                        a.X = (float)Math.Cos(ang) * r; a.Z = (float)Math.Sin(ang) * r;
                        a.Yaw = Yaw(-a.X, -a.Z);
                        break;
                    }
                }
            }
            Snap.ArenaRadius = Arena;
            if (id == MinigameIds.Coins) for (int i = 0; i < 12; i++) SpawnCoin();
            if (id == MinigameIds.Crumble) {
                _grid = n <= 4 ? 6 : 7;
                Snap.ArenaRadius = _grid * _tile / 2f + 0.5f;
                for (int r = 0; r < _grid; r++)
                    for (int c = 0; c < _grid; c++)
                        Snap.Items.Add(new ItemState { Id = _nextId++, Kind = "tile", X = (c - (_grid - 1) / 2f) * _tile, Z = (r - (_grid - 1) / 2f) * _tile });
                // Each monster starts in the middle of a tile.
                foreach (var a in Snap.Actors.Values) { var t = TileAt(a); a.X = t.X; a.Z = t.Z; }
            }
        }

        static (string, string) Texts(string id) {
            switch (id) {
                case MinigameIds.Mash: return ("Balão Estourado", "Aperte sem parar para encher o balão até estourar!");
                case MinigameIds.QuickDraw: return ("Duelo Relâmpago", "Espere o sinal e aperte primeiro. Apertar antes queima a largada!");
                case MinigameIds.Dodge: return ("Chuva de Pedras", "Vá para os lados e desvie das pedras que caem.");
                case MinigameIds.Coins: return ("Caça às Moedas", "Corra pela arena e pegue o máximo de moedas.");
                case MinigameIds.Bump: return ("Empurra-Empurra", "Empurre os rivais para fora da arena, que vai encolhendo.");
                default: return ("Chão que Desaba", "Os blocos racham e caem onde você pisa. Não fique parado!");
            }
        }

        float ColX(int col) { return (col - (Snap.Columns - 1) / 2f) * _tile; }
        static float Yaw(float x, float z) { return (float)(Math.Atan2(x, z) * 180 / Math.PI); }
        static float Len(float x, float z) { return (float)Math.Sqrt(x * x + z * z); }
        bool Alive(string id) { return !_out.Contains(id); }
        IEnumerable<string> Living => _ids.Where(Alive);
        float Progress(double now) { return PlayTime * Server.Pace <= 0 ? 1f : (float)Math.Clamp((now - _start) / (PlayTime * Server.Pace), 0, 1); }

        void Out(string id) {
            _out.Add(id);
            Snap.Status[id] = "fora";
            Snap.Actors[id].Anim = "Lose";
        }

        void SpawnCoin() {
            double ang = Server.RndF(0, (float)Math.PI * 2);
            float r = (float)Math.Sqrt(Server.RndF(0, 1)) * Arena * 0.85f;
            Snap.Items.Add(new ItemState { Id = _nextId++, Kind = Server.Rnd(0, 5) == 0 ? "coin_big" : "coin", X = (float)Math.Cos(ang) * r, Z = (float)Math.Sin(ang) * r });
        }

        ItemState TileAt(ActorState a) {
            int c = (int)Math.Round(a.X / _tile + (_grid - 1) / 2f), r = (int)Math.Round(a.Z / _tile + (_grid - 1) / 2f);
            c = Math.Clamp(c, 0, _grid - 1); r = Math.Clamp(r, 0, _grid - 1);
            return Snap.Items[r * _grid + c];
        }

        // ---------------------------------------------------------------- input

        public void Input(string id, MinigameInputPayload inp) {
            if (Snap.Phase != "play" || inp == null || !Snap.Actors.ContainsKey(id)) return;
            switch (inp.Action) {
                case "press": Press(id); break;
                case "left": case "right": if (Snap.Id == MinigameIds.Dodge) Shift(id, inp.Action == "left" ? -1 : 1); break;
                case "move":
                    _move[id] = new[] { inp.X, inp.Y };
                    // Dodge: a held stick steps one column at a time.
                    if (Snap.Id == MinigameIds.Dodge && Math.Abs(inp.X) > 0.5f && (!_cool.TryGetValue(id, out var t) || Server.Now >= t)) {
                        Shift(id, inp.X < 0 ? -1 : 1);
                        _cool[id] = Server.Now + 0.2;
                    }
                    break;
            }
        }

        void Press(string id) {
            var a = Snap.Actors[id];
            if (Snap.Id == MinigameIds.Mash && a.Value < 1f) {
                a.Value = Math.Min(1f, a.Value + MashStep);
                Snap.Scores[id]++;
                _pressed.Add(id);
                if (a.Value >= 1f) Snap.Status[id] = "estourou!";
            } else if (Snap.Id == MinigameIds.QuickDraw && _winner == null && Alive(id)) {
                if (!Snap.Signal) { Out(id); Snap.Status[id] = "queimou a largada!"; Snap.Scores[id] = -1; }
                else { _winner = id; Snap.Status[id] = "venceu!"; Snap.Scores[id] = 1; a.Anim = "Win"; }
            }
        }

        void Shift(string id, int dir) {
            if (!Alive(id)) return;
            int col = Math.Clamp(Snap.Positions[id] + dir, 0, Snap.Columns - 1);
            Snap.Positions[id] = col;
            var a = Snap.Actors[id];
            a.X = ColX(col);
            a.Yaw = dir < 0 ? -90f : 90f;
        }

        // ---------------------------------------------------------------- clock

        public void Tick(double now) {
            float dt = (float)Math.Min(now - _last, 0.25);
            _last = now;
            var s = Snap;
            if (s.Phase == "intro") {
                if (now >= _end) {
                    s.Phase = "play";
                    _start = _nextRock = now;
                    _end = now + PlayTime * Server.Pace;
                    _signalAt = now + Server.RndF(0.2f, 0.8f) * PlayTime * Server.Pace;
                }
            } else if (s.Phase == "play") {
                Bots(now);
                Step(dt, now);
                s.TimeLeft = (float)Math.Max(0, _end - now);
                if (now >= _end || Over()) Finish(now);
            } else if (now >= _end) {
                _room.EndMinigame();
                return;
            }
            _room.SendAll(Envelope.Pack(ServerMsg.MinigameState, new MinigameStatePayload { Minigame = s }));
        }

        void Step(float dt, double now) {
            var s = Snap;
            bool survival = s.Id == MinigameIds.Dodge || s.Id == MinigameIds.Bump || s.Id == MinigameIds.Crumble;
            if (survival) foreach (var id in Living) s.Scores[id] = (float)Math.Round(now - _start, 1);
            switch (s.Id) {
                case MinigameIds.Mash:
                    foreach (var id in _ids) s.Actors[id].Anim = _pressed.Contains(id) ? "Pump" : s.Actors[id].Value >= 1f ? "Win" : "Idle";
                    _pressed.Clear();
                    break;
                case MinigameIds.QuickDraw:
                    // After the signal everyone gets time to react, even when the clock was late.
                    if (!s.Signal && now >= _signalAt) { s.Signal = true; _end = Math.Max(_end, now + PlayTime * Server.Pace / 4); }
                    break;
                case MinigameIds.Dodge: {
                    if (now >= _nextRock) {
                        int col = Server.Rnd(0, s.Columns);
                        var rock = new ItemState { Id = _nextId++, Kind = "rock", X = ColX(col), Y = RockTop };
                        s.Items.Add(rock);
                        _rockCol[rock.Id] = col;
                        _nextRock = now + 0.7 - 0.4 * Progress(now);
                    }
                    foreach (var rock in s.Items.ToList()) {
                        rock.Y -= RockSpeed * dt;
                        if (rock.Y > 0.5f) continue;
                        foreach (var id in Living.ToList()) if (s.Positions[id] == _rockCol[rock.Id]) Out(id);
                        s.Items.Remove(rock);
                    }
                    s.Rocks = s.Items.Select(r => new RockState { Column = _rockCol[r.Id], Y = r.Y }).ToList();
                    break;
                }
                case MinigameIds.Coins:
                    Walk(dt);
                    foreach (var id in _ids) {
                        var a = s.Actors[id];
                        foreach (var coin in s.Items.Where(c => Len(c.X - a.X, c.Z - a.Z) < Reach).ToList()) {
                            s.Scores[id] += coin.Kind == "coin_big" ? 3 : 1;
                            s.Items.Remove(coin);
                            SpawnCoin();
                        }
                    }
                    break;
                case MinigameIds.Bump: {
                    s.ArenaRadius = Arena - (Arena - BumpMin) * Progress(now);
                    Walk(dt);
                    var live = Living.ToList();
                    for (int i = 0; i < live.Count; i++)
                        for (int j = i + 1; j < live.Count; j++) {
                            ActorState a = s.Actors[live[i]], b = s.Actors[live[j]];
                            float dx = b.X - a.X, dz = b.Z - a.Z, d = Len(dx, dz);
                            if (d >= Reach) continue;
                            if (d < 0.01f) { dx = 1; dz = 0; d = 1; }
                            // Pulled apart, then knocked away for a moment.
                            float push = (Reach - d) / 2f;
                            a.X -= dx / d * push; a.Z -= dz / d * push;
                            b.X += dx / d * push; b.Z += dz / d * push;
                            Knock(live[i], -dx / d, -dz / d);
                            Knock(live[j], dx / d, dz / d);
                        }
                    foreach (var kv in _knock) {
                        var a = s.Actors[kv.Key];
                        a.X += kv.Value[0] * dt; a.Z += kv.Value[1] * dt;
                        kv.Value[0] *= 0.75f; kv.Value[1] *= 0.75f;
                    }
                    foreach (var id in live) if (Len(s.Actors[id].X, s.Actors[id].Z) > s.ArenaRadius) Out(id);
                    Sink(dt);
                    break;
                }
                case MinigameIds.Crumble: {
                    Walk(dt);
                    foreach (var kv in _crack.ToList())
                        if (now - kv.Value >= CrackTime) { s.Items[kv.Key].Kind = "tile_fall"; _crack.Remove(kv.Key); }
                    float edge = (_grid - 1) / 2f * _tile + _tile / 2f - 0.1f;
                    foreach (var id in Living.ToList()) {
                        var a = s.Actors[id];
                        a.X = Math.Clamp(a.X, -edge, edge); a.Z = Math.Clamp(a.Z, -edge, edge);
                        var t = TileAt(a);
                        if (t.Kind == "tile_fall") Out(id);
                        else if (t.Kind == "tile") { t.Kind = "tile_crack"; _crack[t.Id] = now; }
                    }
                    Sink(dt);
                    break;
                }
            }
        }

        // Living monsters follow their stick.
        void Walk(float dt) {
            foreach (var id in Living) {
                var a = Snap.Actors[id];
                float[] v = _move.TryGetValue(id, out var m) ? m : new float[2];
                float x = v[0], z = v[1], l = Len(x, z);
                if (l > 1f) { x /= l; z /= l; }
                a.X += x * Speed * dt; a.Z += z * Speed * dt;
                if (l > 0.1f) { a.Yaw = Yaw(x, z); a.Anim = "Run"; } else a.Anim = "Idle";
                float r = Len(a.X, a.Z), max = Arena * 0.95f;
                if (Snap.Id == MinigameIds.Coins && r > max) { a.X *= max / r; a.Z *= max / r; }
            }
        }

        void Knock(string id, float x, float z) {
            if (!_knock.TryGetValue(id, out var k)) _knock[id] = k = new float[2];
            float f = Bounce * Server.RndF(0.5f, 1.5f);   // uneven, so a head-on bump has a loser
            k[0] += x * f; k[1] += z * f;
        }

        // Monsters that are out fall below the floor (value = height).
        void Sink(float dt) {
            foreach (var id in _out) Snap.Actors[id].Value = Math.Max(FallDepth, Snap.Actors[id].Value - FallSpeed * dt);
        }

        void Toward(string id, float x, float z, float speed) {
            var a = Snap.Actors[id];
            float dx = x - a.X, dz = z - a.Z, d = Len(dx, dz);
            _move[id] = d < 0.2f ? new float[2] : new[] { dx / d * speed, dz / d * speed };
        }

        // Bots (and players who are away) press and move by themselves, better at higher levels.
        void Bots(double now) {
            var s = Snap;
            float skill = _room.Skill, speed = 0.4f + 0.6f * skill;
            foreach (var id in Living.ToList()) {
                var p = _room.Find(id);
                if (p == null || !Room.Auto(p)) continue;
                var a = s.Actors[id];
                switch (s.Id) {
                    case MinigameIds.Mash: if (Server.RndF(0, 1) < skill) Press(id); break;
                    case MinigameIds.QuickDraw: if (s.Signal && Server.RndF(0, 1) < skill) Press(id); break;
                    case MinigameIds.Dodge: {
                        bool Danger(int col) => s.Items.Any(r => _rockCol[r.Id] == col && r.Y < Minigame.Danger);
                        int mine = s.Positions[id];
                        if (!Danger(mine) || Server.RndF(0, 1) >= skill) break;
                        int dir = Server.Rnd(0, 2) == 0 ? -1 : 1;
                        int to = mine + dir;
                        if (to < 0 || to >= s.Columns || Danger(to)) dir = -dir;
                        Shift(id, dir);
                        break;
                    }
                    case MinigameIds.Coins: {
                        var coin = s.Items.OrderBy(c => Len(c.X - a.X, c.Z - a.Z)).FirstOrDefault();
                        if (coin != null) Toward(id, coin.X, coin.Z, speed);
                        break;
                    }
                    case MinigameIds.Bump: {
                        var rival = Living.Where(o => o != id).Select(o => s.Actors[o]).OrderBy(o => Len(o.X - a.X, o.Z - a.Z)).FirstOrDefault();
                        if (rival == null || Len(a.X, a.Z) > s.ArenaRadius * 0.5f) Toward(id, 0, 0, speed);
                        else Toward(id, rival.X, rival.Z, speed);
                        break;
                    }
                    case MinigameIds.Crumble: {
                        // Off a cracking tile in time, onto a free whole tile next to it.
                        var here = TileAt(a);
                        bool leave = _crack.TryGetValue(here.Id, out var since) && now - since > CrackTime * 0.5f * (1 - skill);
                        if (_goal.TryGetValue(id, out var g) && (g == here.Id || s.Items[g].Kind != "tile")) _goal.Remove(id);
                        if (leave && !_goal.ContainsKey(id)) {
                            var taken = Living.Where(o => o != id).Select(o => TileAt(s.Actors[o])).ToList();
                            var near = s.Items.Where(t => t.Kind == "tile" && !taken.Contains(t) && Len(t.X - here.X, t.Z - here.Z) < _tile * 1.5f).ToList();
                            var side = near.Where(t => Len(t.X - here.X, t.Z - here.Z) < _tile * 1.1f).ToList();
                            if (side.Count > 0 || near.Count > 0) _goal[id] = Server.Pick(side.Count > 0 ? side : near).Id;
                        }
                        var to = _goal.TryGetValue(id, out g) ? s.Items[g] : here;
                        Toward(id, to.X, to.Z, speed);
                        break;
                    }
                }
            }
        }

        bool Over() {
            int alive = Living.Count();
            switch (Snap.Id) {
                case MinigameIds.Mash: return Snap.Actors.Values.Any(a => a.Value >= 1f);
                case MinigameIds.QuickDraw: return _winner != null || alive == 0;
                case MinigameIds.Coins: return false;
                default: return alive == 0 || _ids.Count > 1 && alive <= 1;
            }
        }

        void Finish(double now) {
            var s = Snap;
            s.Phase = "result";
            s.TimeLeft = 0;
            _end = now + ResultTime * Server.Pace;
            Func<string, float> key = id => s.Id == MinigameIds.Mash ? s.Actors[id].Value : s.Scores[id];
            float top = _ids.Count > 0 ? _ids.Max(key) : 0;
            switch (s.Id) {
                case MinigameIds.Mash: case MinigameIds.Coins:
                    s.Winners = top > 0 ? _ids.Where(id => key(id) == top).ToList() : new List<string>(); break;
                case MinigameIds.QuickDraw:
                    s.Winners = _winner != null ? new List<string> { _winner } : new List<string>(); break;
                default: s.Winners = Living.ToList(); break;
            }
            s.Ranking = _ids.OrderByDescending(id => s.Winners.Contains(id)).ThenByDescending(key).ToList();
            foreach (var id in _ids) s.Actors[id].Anim = s.Winners.Contains(id) ? "Win" : "Lose";
        }
    }
}
