// Stands in for the game server (the real one is not part of this project): WebSocket at /ws,
// rooms in memory, every rule taken from the shared library. See shared/server-protocol.md.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using MonstersParty.Shared;

namespace MonstersParty.GameServer {
    public static class Program {
        public static void Main(string[] args) { Server.Build(args).Run(); }
    }

    public static class Server {
        public const string DefaultUrl = "http://127.0.0.1:7777";
        public const string Version = "0.1.0";

        // Every random choice goes through it (tests may swap it).
        public static Random Random { get; set; } = new Random();
        // Multiplies every wait (bot pauses, minigame phases); the tick interval stays.
        public static float Pace { get; set; } = 1f;

        internal static readonly ConcurrentDictionary<string, Room> Rooms = new ConcurrentDictionary<string, Room>();
        internal static readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();
        // Player id -> room of a started game (for coming back with the token).
        internal static readonly ConcurrentDictionary<string, Room> PlayerRooms = new ConcurrentDictionary<string, Room>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly object RandomLock = new object();
        static int _ids;

        internal static double Now => Clock.Elapsed.TotalSeconds;
        internal static string NewId(string prefix) { return prefix + Interlocked.Increment(ref _ids); }

        // min..max-1, kept in range even if a replaced Random answers outside it.
        internal static int Rnd(int min, int max) {
            lock (RandomLock) return Math.Clamp(Random.Next(min, max), min, Math.Max(min, max - 1));
        }
        internal static float RndF(float min, float max) {
            lock (RandomLock) return min + (float)Random.NextDouble() * (max - min);
        }
        internal static T Pick<T>(System.Collections.Generic.IList<T> list) { return list[Rnd(0, list.Count)]; }

        public static Room FindRoom(string code) {
            return code != null && Rooms.TryGetValue(code.Trim().ToUpperInvariant(), out var r) ? r : null;
        }

        public static WebApplication Build(string[] args) {
            var builder = WebApplication.CreateBuilder(args);
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/ws", (RequestDelegate)(async ctx => {
                if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                await new Conn(ws).Run();
            }));
            return app;
        }

        // One message from a connection.
        internal static void Handle(Conn c, string type, JObject p) {
            if (type == ClientMsg.Hello) { Hello(c, Envelope.As<HelloPayload>(p)); return; }
            if (c.PlayerId == null) { c.Error("no_hello", "Conecte-se primeiro."); return; }
            if (type == ClientMsg.CreateRoom) { Room.Create(c, Envelope.As<CreateRoomPayload>(p)); return; }
            if (type == ClientMsg.JoinRoom) { Room.Join(c, Envelope.As<JoinRoomPayload>(p)); return; }
            var room = c.Room;
            if (room == null) {
                if (type == ClientMsg.LeaveRoom) c.Send(ServerMsg.RoomState, new RoomStatePayload());
                else c.Error("no_room", "Você não está em uma sala.");
                return;
            }
            lock (room) room.Handle(c, type, p);
        }

        // A known token gets its player id back (and its seat in a running game).
        static void Hello(Conn c, HelloPayload h) {
            string token = h?.Token;
            if (string.IsNullOrEmpty(token) || !Tokens.TryGetValue(token, out string id)) {
                id = NewId("p");
                token = Guid.NewGuid().ToString("N");
                Tokens[token] = id;
            }
            c.PlayerId = id;
            c.Send(ServerMsg.Welcome, new WelcomePayload { PlayerId = id, Token = token, ServerVersion = Version });
            if (PlayerRooms.TryGetValue(id, out var room)) lock (room) room.Reconnect(c);
        }

        internal static void Closed(Conn c) {
            var room = c.Room;
            if (room != null) lock (room) room.Disconnected(c);
        }
    }

    // One WebSocket: a receive loop and a send queue (one send at a time).
    internal sealed class Conn {
        readonly WebSocket _ws;
        readonly Channel<string> _out = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        public string PlayerId;
        public Room Room;

        public Conn(WebSocket ws) { _ws = ws; }

        public void SendRaw(string json) { _out.Writer.TryWrite(json); }
        public void Send(string type, object payload) { SendRaw(Envelope.Pack(type, payload)); }
        public void Error(string code, string message) { Send(ServerMsg.Error, new ErrorPayload { Code = code, Message = message }); }

        public async Task Run() {
            var sending = SendLoop();
            var buf = new byte[16 * 1024];
            var ms = new MemoryStream();
            try {
                while (_ws.State == WebSocketState.Open) {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(ms.ToArray());
                    ms.SetLength(0);
                    if (!Envelope.TryUnpack(text, out string type, out JObject payload)) { Error("bad_message", "Mensagem inválida."); continue; }
                    try { Server.Handle(this, type, payload); }
                    catch (Exception e) { Console.Error.WriteLine("[server] " + type + ": " + e); Error("bad_message", "Mensagem inválida."); }
                }
            } catch (Exception) { /* connection lost */ }
            Server.Closed(this);
            _out.Writer.TryComplete();
            await sending;
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
        }

        async Task SendLoop() {
            try {
                await foreach (var msg in _out.Reader.ReadAllAsync()) {
                    if (_ws.State != WebSocketState.Open) continue;
                    var bytes = Encoding.UTF8.GetBytes(msg);
                    await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            } catch (Exception) { /* socket closed */ }
        }
    }
}
