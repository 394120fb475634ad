/*
 * Test harness: Player runs the game server in-process on a free loopback port, with a Rigged
 * random source and a short pace, then starts the client into its own temp prefs folder. It steps
 * the client frame by frame at a fixed 1/30 s while the server runs on real threads, so every wait
 * is bounded by wall-clock time. Peer is a second player that speaks the envelope format over a
 * plain ClientWebSocket. Rigged returns the values a test chose by matching the exact bounds of
 * each Next call. Async calls are wrapped in Task.Run(...).Wait() so the tests stay synchronous.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using MonstersParty.Client;
using MonstersParty.GameServer;
using MonstersParty.Shared;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Xunit;

namespace MonstersParty.Tests
{
    // Dice and picks the test decides; everything else stays random.
    public sealed class Rigged : System.Random
    {
        public int Dice;              // every die (1..DiceMax), 0 = random
        public string Minigame;       // the next minigame picked
        public int Chance = -1;       // the chance space's draw (0 give, 1 get, 2 teleport)
        /// <summary>
        /// Draws are told apart only by their exact (min, max) bounds. Any other call with the same
        /// bounds also gets the rigged value, and every other range stays random.
        /// </summary>
        public override int Next(int min, int max)
        {
            // -1 turns this off, because 0 is a valid draw.
            if (Chance >= 0 && min == 0 && max == 3) return Chance;
            // Next's upper bound is exclusive, so (1, DiceMax + 1) is a die roll from 1 to
            // DiceMax.
            if (Dice > 0 && min == 1 && max == Rules.DiceMax + 1) return Dice;
            // The minigame is drawn as an index into MinigameIds.All, so the chosen id is turned
            // back into its index.
            if (Minigame != null && min == 0 && max == MinigameIds.All.Length) return Array.IndexOf(MinigameIds.All, Minigame);
            return base.Next(min, max);
        }
    }

    // Another player on the same server, speaking the wire format by hand.
    public sealed class Peer : IDisposable
    {
        readonly ClientWebSocket _ws = new ClientWebSocket();
        public string Id;

        public Peer(string url)
        {
            System.Threading.Tasks.Task.Run(() => _ws.ConnectAsync(new Uri(url), CancellationToken.None)).Wait();
            // The handshake must finish before any other message: hello, then the welcome reply,
            // which carries this player's id.
            Send(ClientMsg.Hello, new HelloPayload());
            Id = Expect<WelcomePayload>(ServerMsg.Welcome).PlayerId;
        }

        public void Send(string type, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes(Envelope.Pack(type, payload));
            // Each envelope goes out as one complete text frame.
            System.Threading.Tasks.Task.Run(() => _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Wait();
        }

        // Reads messages until one of this type arrives.
        public T Expect<T>(string type, Func<T, bool> match = null)
        {
            var buf = new byte[1 << 20];
            while (true)
            {
                // Each receive has its own 10-second token, so a silent server ends the wait with
                // a cancellation instead of hanging.
                var read = System.Threading.Tasks.Task.Run(() => _ws.ReceiveAsync(new ArraySegment<byte>(buf), new CancellationTokenSource(10000).Token)).Result;
                Envelope.TryUnpack(Encoding.UTF8.GetString(buf, 0, read.Count), out var t, out var payload);
                // Messages of other types are read and thrown away. A message that arrived before
                // Expect was called is lost to later calls.
                if (t != type) continue;
                var value = Envelope.As<T>(payload);
                if (match == null || match(value)) return value;
            }
        }

        public void Dispose() => _ws.Dispose();
    }

    // A client started as the player starts it (a GameObject with Bootstrap), against the server stand-in on a
    // free loopback port, run frame by frame with a fixed step.
    public sealed class Player : IDisposable
    {
        public const float Step = 1f / 30f;
        public readonly WebApplication ServerApp;
        public readonly string Url;
        /// <summary>
        /// Each Player gets its own temp folder for the prefs file and server.txt.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("mp-test").FullName;
        public readonly Rigged Rng = new Rigged();

        public Player(bool saveUrl = true, int seats = 2)
        {
            // Server.Random and Server.Pace are static, so they are set before Build for this
            // test's server.
            Server.Random = Rng;
            Server.Pace = 0.15f;
            int port = FreePort();
            Url = $"ws://127.0.0.1:{port}/ws";
            ServerApp = Server.Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
            System.Threading.Tasks.Task.Run(() => ServerApp.StartAsync()).Wait();
            // The engine is reset before the folder and the prefs path are set, so the client
            // starts with empty prefs, apart from what is seeded below.
            EngineHost.Reset();
            EngineHost.PlayerFolder = Folder;
            EngineHost.PlayerPrefsFile = Path.Combine(Folder, "prefs.json");
            // saveUrl: false leaves no saved address, so the address fallback order can be tested.
            if (saveUrl) PlayerPrefs.SetString("mp_server", Url);
            PlayerPrefs.SetInt("mp_seats", seats);
            Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the server
            // can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The client starts as it does for a real player: one GameObject with Bootstrap.
        /// </summary>
        public void Start() => new GameObject("Bootstrap").AddComponent<Bootstrap>();

        /// <summary>
        /// The prefs file is kept, so a restart reads back everything saved before it.
        /// </summary>
        public void Restart()
        {
            EngineHost.Reset();
            Start();
        }

        /// <summary>
        /// Looked up on each access, so it follows a new GameClient after Restart.
        /// </summary>
        public GameClient Game => UnityEngine.Object.FindFirstObjectByType<GameClient>();
        public GameSnapshot Snapshot => Game.Snapshot;
        public string MyId => Game.MyId;
        public PlayerState Me => Snapshot.Players.First(p => p.Id == MyId);

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame(Step);
        }

        // Frames until the condition holds (wall-clock bound: the server runs in real time).
        public void Until(Func<bool> done, string what, double seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The timeout message lists every visible text to show where the UI stalled.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for: " + what + "\nseen: " + string.Join(" | ", Texts()));
                EngineHost.Frame(Step);
                // Any error the engine logged fails the test at once, instead of only ending in a
                // timeout.
                if (EngineHost.Errors.Count > 0) Assert.Fail(string.Join("\n", EngineHost.Errors));
                // The 1 ms sleep lets the server's threads run between frames.
                Thread.Sleep(1);
            }
        }

        public void Tap(ButtonControl key)
        {
            key.Tap();
            // Two frames are enough for the input system and the UI to react to the tap.
            Frames(2);
        }

        public IEnumerable<string> Texts() => UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Select(t => t.text);
        public bool Sees(string text) => Texts().Any(t => t.Contains(text));
        public void See(string text, double seconds = 60) => Until(() => Sees(text), text, seconds);

        /// <summary>
        /// Matching is by substring, and the first button found wins.
        /// </summary>
        public Button Button(string label) => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text.Contains(label)));

        public List<Button> Buttons(string label) => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .Where(b => b.GetComponentsInChildren<Text>().Any(t => t.text.Contains(label))).ToList();

        public void Click(string label)
        {
            Until(() => Button(label) != null, "button " + label);
            // onClick is invoked directly, so no pointer events or button animation take part.
            Button(label).onClick.Invoke();
            Frames(2);
        }

        /// <summary>
        /// Unlike Button, the placeholder must match exactly.
        /// </summary>
        public InputField Field(string placeholder) => UnityEngine.Object.FindObjectsByType<InputField>(FindObjectsSortMode.None)
            .First(f => ((Text)f.placeholder).text == placeholder);

        public string Selected => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.GetComponentInChildren<Text>()?.text;

        /// <summary>
        /// Once the client has dropped its room, the snapshot's room code is used to find the
        /// server room.
        /// </summary>
        public Room Room => Server.FindRoom(Game.Room?.Code ?? Snapshot?.RoomCode);

        // Title -> main menu, with the keyboard.
        public void ToMainMenu()
        {
            See("BATA NO DADO PARA INICIAR");
            // Ninety frames are 3 s, long enough for the intro to end by itself, so one tap is
            // enough.
            Frames(90);                                  // the logo intro ends by itself
            Tap(Keyboard.current.spaceKey);
            See("Festa Online");
        }

        // Title -> the lobby of a new party (the first monster, the saved settings).
        public void CreateParty()
        {
            ToMainMenu();
            Click("Festa Online");
            Click("Criar sala");
            See("ESCOLHA SEU MONSTRO");
            Tap(Keyboard.current.enterKey);
            See("CONFIGURAR A FESTA");
            Click("Começar a festa");
            Until(() => Game.Room != null, "the lobby");
            See("SALA  " + Game.Room.Code);
        }

        // Lobby -> the game, until it is this player's turn to roll.
        public void StartGame()
        {
            CreateParty();
            Rng.Dice = 1;                                // tied order rolls: the host plays first
            Click("Iniciar partida");
            MyTurn();
        }

        /// <summary>
        /// The roll button is also required because the snapshot can report the turn before the UI
        /// has built it.
        /// </summary>
        public void MyTurn(double seconds = 90) => Until(() => Snapshot != null && Snapshot.CurrentPlayerId == MyId
            && Snapshot.Phase == GamePhase.AwaitRoll && Button("Rolar o dado") != null, "my turn to roll", seconds);

        // Changes the game on the server (under the room's lock) and sends it to the players.
        public void OnServer(Action<Room, GameSnapshot> change)
        {
            var room = Room;
            // The room is locked while it changes, and Flush sends the changed game to every
            // client before the lock is released.
            lock (room) { change(room, room.Game); room.Flush(); }
        }

        public void Dispose()
        {
            EngineHost.Reset();
            System.Threading.Tasks.Task.Run(() => ServerApp.StopAsync()).Wait();
            // A folder that is still locked is left behind instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
