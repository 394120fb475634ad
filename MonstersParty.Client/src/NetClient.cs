/*
 * Runs a WebSocket connection whose receive and send loops run on background tasks, handing
 * messages to the Unity main thread through concurrent queues. Received text goes into _inbox, and
 * Update drains up to 200 entries a frame, dispatching each by its envelope type to the matching
 * event; a null entry is a disconnect marker that raises OnDisconnected with the recorded reason.
 * Send queues a packed envelope and releases a semaphore that wakes SendLoop. ConnectAsync sends a
 * hello carrying the stored token, and the welcome reply stores the new token under a per-profile
 * PlayerPrefs key.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MonstersParty.Shared;

namespace MonstersParty.Client
{
    /// WebSocket client. No libuv dependency — .NET's ClientWebSocket works on
    /// every platform we ship.
    public sealed class NetClient : MonoBehaviour
    {
        public const string OnlineUrl = "wss://game-server.example/ws";
        public const string LocalUrl = "ws://127.0.0.1:7777/ws";
        public const string ClientVersion = "0.1.0"; // keep in sync with Shared

        // Endpoint override, in priority order:
        //   1. command line: -server wss://host/ws   (handy for testing)
        //   2. PlayerPrefs (sticky choice set via UrlKey)
        //   3. server.txt in the game's folder, else the online server
        const string UrlKey = "mp_server";

        /// The default endpoint: the one in a server.txt next to the game when
        /// it holds a ws:// or wss:// address, otherwise the online one.
        public static string DefaultUrl
        {
            get
            {
                try
                {
                    // The parent of Application.dataPath is the folder that holds the game's data
                    // folder.
                    string exeDir = Path.GetDirectoryName(Application.dataPath) ?? ".";
                    string file = Path.Combine(exeDir, "server.txt");
                    if (File.Exists(file))
                    {
                        string url = File.ReadAllText(file).Trim();
                        // Any other content, blank included, falls through to the online endpoint.
                        if (url.StartsWith("ws://") || url.StartsWith("wss://")) return url;
                    }
                }
                catch (Exception) { /* default below */ }
                // Also reached when reading the file throws.
                return OnlineUrl;
            }
        }

        public static string Url
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                // Stopping one short of the end means a trailing "-server" with no value is
                // ignored instead of indexing past the array.
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-server") return a[i + 1];

                // An endpoint the player typed in the lobby beats baked-in defaults.
                string saved = PlayerPrefs.GetString(UrlKey, "");
                // An empty saved value counts as unset.
                return saved.Length > 0 ? saved : DefaultUrl;
            }
            set
            {
                // Typing blank restores the default, and a value that matches the
                // default collapses to "unset" so a later server.txt edit applies.
                string clean = value?.Trim() ?? "";
                // For example, typing spaces only, or exactly the current default, deletes the
                // key.
                if (clean.Length == 0 || clean == DefaultUrl)
                {
                    PlayerPrefs.DeleteKey(UrlKey);
                    return;
                }
                PlayerPrefs.SetString(UrlKey, clean);
            }
        }

        /// <summary>
        /// Raw saved value, empty when none; unlike Url it never falls back.
        /// </summary>
        public static string SavedUrl => PlayerPrefs.GetString(UrlKey, "");

        // Per-profile, so two accounts can log in on the same machine.
        public static string TokenKey
        {
            get
            {
                string[] a = Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length - 1; i++)
                    if (a[i] == "-profile") return "mp_token_" + a[i + 1];
                return "mp_token";
            }
        }

        /// <summary>
        /// These events are raised only from Update through Handle, on the main thread.
        /// </summary>
        public event Action<WelcomePayload> OnWelcome;
        public event Action<RoomStatePayload> OnRoomState;
        public event Action<GameStatePayload> OnGameState;
        public event Action<MinigameSnapshot> OnMinigameState;
        public event Action<ErrorPayload> OnError;
        public event Action<ChatMessagePayload> OnChat;
        /// <summary>
        /// Also raised after a failed ConnectAsync, because it queues the disconnect marker too.
        /// </summary>
        public event Action<string> OnDisconnected;

        /// <summary>
        /// Replaced on each connect; the loops receive the socket as a parameter, so they keep the
        /// instance they started with.
        /// </summary>
        ClientWebSocket _ws;
        CancellationTokenSource _cts;
        /// <summary>
        /// Complete received messages, plus null as the disconnect marker.
        /// </summary>
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<string> _outbox = new ConcurrentQueue<string>();
        /// <summary>
        /// Released once per Send; SendLoop drains the whole queue per wake-up, so leftover counts
        /// only cause empty passes.
        /// </summary>
        readonly SemaphoreSlim _outSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Written on a background task before its null marker is queued, and read when Update
        /// reaches that marker.
        /// </summary>
        string _disconnectReason;

        public string PlayerId { get; private set; }
        public bool Connected => _ws != null && _ws.State == WebSocketState.Open;

        public async Task<bool> ConnectAsync(string url)
        {
            // Drops any earlier connection first.
            Disconnect();
            _ws = new ClientWebSocket();
            _cts = new CancellationTokenSource();

            try
            {
                await _ws.ConnectAsync(new Uri(url), _cts.Token);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Falha ao conectar: " + e.Message);
                // The failure also goes through the queue, so OnDisconnected fires on the main
                // thread in the next Update.
                _inbox.Enqueue(null);
                _disconnectReason = e.Message;
                return false;
            }

            // Neither task is awaited; each ends on cancellation or once the socket stops being
            // open.
            Task.Run(() => ReceiveLoop(_ws, _cts.Token));
            Task.Run(() => SendLoop(_ws, _cts.Token));

            // PlayerPrefs returns null when no token is stored, so a first-time hello carries a
            // null token.
            Send("hello", new HelloPayload
            {
                // Token on the hello frame, not in the URL, so it stays out of
                // proxy access logs.
                Token = PlayerPrefs.GetString(TokenKey, null),
                ClientVersion = ClientVersion,
            });
            return true;
        }

        public void Disconnect()
        {
            if (_ws == null) return;
            // Cancelling wakes loops blocked in WaitAsync or ReceiveAsync; errors are swallowed so
            // Disconnect itself cannot throw. A cancelled receive ends in the
            // OperationCanceledException catch, which queues no marker.
            try { _cts?.Cancel(); } catch { }
            try { _ws.Abort(); } catch { }
            _ws.Dispose();
            _ws = null;
        }

        public void Send(string type, object payload)
        {
            // Messages sent while no socket exists are dropped.
            if (_ws == null) return;
            _outbox.Enqueue(Envelope.Pack(type, payload));
            _outSignal.Release();
        }

        async Task SendLoop(ClientWebSocket ws, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    await _outSignal.WaitAsync(ct);
                    while (_outbox.TryDequeue(out string msg))
                    {
                        var bytes = Encoding.UTF8.GetBytes(msg);
                        // Each message goes out as one complete text frame.
                        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
                    }
                }
            }
            catch (Exception) { /* socket closed */ }
        }

        async Task ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
        {
            // The 64 KB buffer is reused; longer messages are assembled from several reads into
            // the stream.
            var buffer = new byte[64 * 1024];
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A close frame records a reason, queues the marker and ends the loop.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            _disconnectReason = "Servidor fechou a conexão.";
                            _inbox.Enqueue(null);
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    _inbox.Enqueue(Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other failure records its message as the reason.
                _disconnectReason = e.Message;
                _inbox.Enqueue(null);
            }
        }

        void Update()
        {
            // Capping work at 200 messages a frame spreads a burst over several frames instead of
            // stalling one.
            int budget = 200;
            while (budget-- > 0 && _inbox.TryDequeue(out string json))
            {
                if (json == null)
                {
                    OnDisconnected?.Invoke(_disconnectReason ?? "desconectado");
                    // Draining continues after a marker, so later messages in the queue are still
                    // handled.
                    continue;
                }
                Handle(json);
            }
        }

        void Handle(string json)
        {
            if (!Envelope.TryUnpack(json, out string type, out JObject payload))
            {
                Debug.LogWarning("Mensagem inválida do servidor: " + json);
                return;
            }

            // A throwing handler is logged instead of aborting the Update loop
            // with the rest of the queued messages unread.
            try
            {
                switch (type)
                {
                    case "welcome":
                        var welcome = Envelope.As<WelcomePayload>(payload);
                        PlayerId = welcome.PlayerId;
                        // Saved and flushed so the next ConnectAsync's hello carries this token
                        // for the current profile.
                        PlayerPrefs.SetString(TokenKey, welcome.Token);
                        PlayerPrefs.Save();
                        OnWelcome?.Invoke(welcome);
                        break;
                    case "room_state":     OnRoomState?.Invoke(Envelope.As<RoomStatePayload>(payload)); break;
                    case "game_state":     OnGameState?.Invoke(Envelope.As<GameStatePayload>(payload)); break;
                    // Only the inner Minigame snapshot reaches listeners.
                    case "minigame_state": OnMinigameState?.Invoke(Envelope.As<MinigameStatePayload>(payload).Minigame); break;
                    case "error":          OnError?.Invoke(Envelope.As<ErrorPayload>(payload)); break;
                    case "chat":           OnChat?.Invoke(Envelope.As<ChatMessagePayload>(payload)); break;
                    default: Debug.Log("Mensagem desconhecida: " + type); break;
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("Erro ao tratar " + type + ": " + e); }
        }

        /// <summary>
        /// Destroying the component closes the socket and stops both loops.
        /// </summary>
        void OnDestroy() { Disconnect(); }
    }
}
