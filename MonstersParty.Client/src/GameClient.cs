/*
 * Connects the network client, the 3D board, the camera and the UI for one player. Server
 * callbacks store the latest lobby state in Room and the game state in Snapshot. Each game_state's
 * events go into a queue, and ProcessEvents, a single long-running coroutine, plays them as
 * animations one at a time. While that runs, _animating is true and action buttons stay cleared.
 * Once the queue empties, pawns are reconciled and buttons rebuilt. Player input goes out through
 * Net.Send and returns only as later server state. An optional -demo mode drives the same public
 * methods automatically.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using MonstersParty.Shared;

namespace MonstersParty.Client
{
    /// <summary>Top-level controller: connects the UI, the 3D world, and the server.</summary>
    public sealed class GameClient : MonoBehaviour
    {
        /// <summary>
        /// Start and the event handlers use these four without null checks, so they must be
        /// assigned before Start runs.
        /// </summary>
        public NetClient Net;
        public BoardView Board;
        public UiController Ui;
        public CameraRig Camera;

        /// <summary>
        /// Lobby state from the last room_state. It is null when not in a room, and is cleared by
        /// LeaveRoom, by a disconnect and by a room_state whose Code is null.
        /// </summary>
        public RoomStatePayload Room { get; private set; }
        /// <summary>
        /// Latest game state. It is null until the first game_state, and OnGameState treats the
        /// change from null as the start of the game. OnMinigameState also overwrites its Minigame
        /// field in place.
        /// </summary>
        public GameSnapshot Snapshot { get; private set; }
        /// <summary>
        /// CreateRoom and JoinRoom treat a non-null Net.PlayerId as "welcome already received".
        /// </summary>
        public string MyId => Net.PlayerId;

        /// <summary>
        /// Filled only by OnGameState and drained only by ProcessEvents, in arrival order.
        /// </summary>
        private readonly Queue<GameEvent> _events = new Queue<GameEvent>();
        /// <summary>
        /// True while ProcessEvents drains the queue. It suppresses RefreshActions in OnGameState,
        /// rolling from SpacePressed, branch clicks in Update and the demo pilot's moves.
        /// </summary>
        private bool _animating;
        private bool _boardBuilt;
        /// <summary>
        /// Only one pending request exists: a later CreateRoom or JoinRoom replaces it.
        /// FlushPending sends it at once if the welcome already arrived, otherwise from OnWelcome.
        /// </summary>
        private string _pendingAction;
        private CreateRoomPayload _pendingCreate;
        private JoinRoomPayload _pendingJoin;
        /// <summary>
        /// Value of the -demo flag. "host" creates a room; "tour" plays the front-end tour and then
        /// hosts. Any other value takes the joining path, including "tour" when Ui.Front is null.
        /// </summary>
        private string _demo;

        /// <summary>
        /// Read directly where a stage must not be created just to hide it; the Stage property
        /// creates it on demand.
        /// </summary>
        private MinigameStage _stage;
        /// <summary>
        /// Time.time deadline set by each order_roll; turn_start waits until it passes.
        /// </summary>
        private float _orderFxUntil;

        /// <summary>Whether the minigame_start cue has played for the current minigame.
        /// Cleared again at minigame_end.</summary>
        private bool _minigameCue;

        /// <summary>Camera distance for board shots.</summary>
        private const float BoardDistance = 16f;
        /// <summary>
        /// Closer camera distance used while dice hover over a pawn, for order rolls and turn
        /// starts.
        /// </summary>
        private const float DiceDistance = 10.5f;

        // ------------------------------------------------------------------ startup

        private void Start()
        {
            // All handlers are subscribed before the event coroutine starts, so no server message
            // arrives unhandled.
            Net.OnWelcome += OnWelcome;
            Net.OnRoomState += OnRoomState;
            Net.OnGameState += OnGameState;
            Net.OnMinigameState += OnMinigameState;
            // Roll, UseItem and BuyStar clear the action buttons before sending. When the server
            // refuses with no_stars or no_coins_target, RefreshActions puts the buttons back;
            // otherwise the player would be left with none.
            Net.OnError += e =>
            {
                Ui.SetMenuStatus(e.Message);
                Ui.Log("<color=#FF8080>" + e.Message + "</color>", "icon_warn");
                Ui.ShowToast(e.Message, "icon_warn");
                if (e.Code == "no_stars")
                {
                    Sfx.Play("error");
                    Ui.Front?.Splash("word_sem_estrelas", 1.3f);
                }
                if (e.Code == "no_stars" || e.Code == "no_coins_target") RefreshActions();
            };
            // Resets to the same menu state as LeaveRoom without sending anything. It also clears
            // _boardBuilt so the next game rebuilds the board.
            Net.OnDisconnected += reason =>
            {
                Ui.SetMenuStatus("Desconectado: " + reason);
                Ui.ShowToast("Desconectado: " + reason, "icon_warn");
                if (_stage != null) _stage.Hide();
                Room = null;
                Snapshot = null;
                _events.Clear();
                Board.Clear();
                _boardBuilt = false;
                Ui.ShowMenu();
                Camera.SnapToOverview();
            };
            // Runs for the life of the component and is the only consumer of _events.
            StartCoroutine(ProcessEvents());
            _demo = CommandLineValue("-demo");
            if (_demo != null) StartCoroutine(DemoPilot());
        }

        /// <summary>File through which the demo host hands its room code to the demo joiner.</summary>
        private static string DemoCodeFile =>
            CommandLineValue("-demofile") ?? Path.Combine(Path.GetTempPath(), "monstersparty-demo-room.txt");

        /// <summary>
        /// Returns the argument after the first occurrence of the flag. The loop stops one short of
        /// the end, so a flag given last with no value yields null. Example: args "game -demo host"
        /// give "host" for "-demo".
        /// </summary>
        private static string CommandLineValue(string flag)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == flag) return args[i + 1];
            return null;
        }

        /// <summary>Demo mode: hosts (or joins) a room and then plays every turn automatically.</summary>
        private IEnumerator DemoPilot()
        {
            // CodeReady accepts only a code file written after this instance started, so a file
            // left over from an earlier run is not used.
            var startedAt = System.DateTime.Now;
            bool CodeReady() => File.Exists(DemoCodeFile) && File.GetLastWriteTime(DemoCodeFile) > startedAt;

            // Every non-joiner deletes the old code file first; failures such as a missing file
            // are ignored.
            if (_demo != "join")
            {
                try { File.Delete(DemoCodeFile); } catch { }
            }
            yield return new WaitForSeconds(4f);
            string url = NetClient.Url;
            if (_demo == "tour" && Ui.Front != null)
            {
                yield return Ui.Front.Tour();
                _demo = "host";
            }

            if (_demo == "host")
            {
                // A missing or non-numeric -turns value falls back to Rules.DefaultTurns.
                int turns = int.TryParse(CommandLineValue("-turns"), out var parsed) ? parsed : Rules.DefaultTurns;
                CreateRoom("Brasa", Monsters.All[0].Id, url, 2, turns, "normal");
                while (Room == null) yield return null;
                File.WriteAllText(DemoCodeFile, Room.Code);
                float waited = 0f;
                // Waits for a second player for up to 20 seconds, measured by summing
                // Time.deltaTime, then 4 more seconds before starting the game.
                while (Room != null && Room.Players.Count < 2 && waited < 20f) { waited += Time.deltaTime; yield return null; }
                yield return new WaitForSeconds(4f);
                if (Room != null && !Room.Started) StartGame();
            }
            else
            {
                // The joiner waits up to 90 seconds for a fresh code file and gives up silently if
                // none appears.
                float waited = 0f;
                while (!CodeReady() && waited < 90f) { waited += Time.deltaTime; yield return null; }
                if (!CodeReady()) yield break;
                JoinRoom(File.ReadAllText(DemoCodeFile).Trim(), "Zoio", Monsters.All[Monsters.All.Length - 1].Id, url);
            }

            // The pilot acts every 0.45 s, but never while events are animating or the front-end
            // overlay is blocking.
            var tick = new WaitForSeconds(0.45f);
            while (true)
            {
                yield return tick;
                if (Snapshot == null || _animating || (Ui.Front != null && Ui.Front.Blocking)) continue;
                bool mine = Snapshot.CurrentPlayerId == MyId;
                switch (Snapshot.Phase)
                {
                    case GamePhase.AwaitRoll:
                        if (!mine) break;
                        yield return new WaitForSeconds(1.2f);
                        // Re-checked after the delay because new state may have arrived meanwhile.
                        if (_animating || Snapshot.Phase != GamePhase.AwaitRoll) break;
                        var me = Snapshot.Players.FirstOrDefault(p => p.Id == MyId);
                        // Uses the first held item once per turn; targeted items aim at the first
                        // other player found. It then waits and re-checks the phase before
                        // rolling.
                        if (me != null && me.Items.Count > 0 && !me.UsedItem)
                        {
                            string item = me.Items[0];
                            var other = Snapshot.Players.FirstOrDefault(p => p.Id != MyId);
                            UseItem(item, (Items.Find(item)?.Targeted ?? false) ? other?.Id : null);
                            yield return new WaitForSeconds(2.5f);
                            if (_animating || Snapshot.Phase != GamePhase.AwaitRoll) break;
                        }
                        Roll();
                        break;
                    case GamePhase.AwaitShop:
                        if (!mine || Snapshot.ShopOffers == null) break;
                        yield return new WaitForSeconds(2.2f);
                        var buyer = Snapshot.Players.FirstOrDefault(p => p.Id == MyId);
                        // Picks the first offer the player can afford. When none is affordable, or
                        // the player is missing, FirstOrDefault yields null and that null id is
                        // sent.
                        ShopBuy(Snapshot.ShopOffers.FirstOrDefault(id => buyer != null && Items.Find(id).Price <= buyer.Coins));
                        break;
                    case GamePhase.AwaitBranch:
                        if (!mine || Snapshot.BranchOptions == null || Snapshot.BranchOptions.Count <= 0) break;
                        yield return new WaitForSeconds(1.5f);
                        // Always takes the first branch option.
                        ChooseBranch(Snapshot.BranchOptions[0]);
                        break;
                    case GamePhase.AwaitStar:
                        if (!mine) break;
                        yield return new WaitForSeconds(1.2f);
                        // Always accepts the star offer.
                        BuyStar(true);
                        break;
                    case GamePhase.Minigame:
                        // Only acts in the play phase. For dodge it steps in a random direction on
                        // about 35% of ticks; for quickdraw it presses only once Signal is set;
                        // for any other minigame it presses every tick.
                        var mg = Snapshot.Minigame;
                        if (mg == null || mg.Phase != "play") break;
                        if (mg.Id == "dodge")
                        {
                            if (Random.value < 0.35f) MinigameMove(Random.value < 0.5f ? -1 : 1);
                        }
                        else if (mg.Id == "quickdraw")
                        {
                            if (mg.Signal) MinigamePress();
                        }
                        else MinigamePress();
                        break;
                }
            }
        }

        // ------------------------------------------------------------------ connection / navigation

        public async void CreateRoom(string name, string monster, string url, int seats = Rules.DefaultSeats, int maxTurns = Rules.DefaultTurns, string botLevel = "normal")
        {
            // The request is stored before connecting so it can be sent from OnWelcome if the
            // welcome arrives after ConnectAsync returns.
            Ui.SetMenuStatus("Conectando…");
            _pendingAction = "create";
            _pendingCreate = new CreateRoomPayload { Name = name, Monster = monster, Seats = seats, MaxTurns = maxTurns, BotLevel = botLevel };
            if (!Net.Connected && !await Net.ConnectAsync(url))
            { Ui.SetMenuStatus("Não conectou em " + url); return; }
            // Already welcomed on an existing connection: no new welcome will come, so the request
            // is sent now.
            if (Net.PlayerId != null) FlushPending();
        }

        public async void JoinRoom(string code, string name, string monster, string url)
        {
            // An empty code is rejected locally without touching the connection.
            if (string.IsNullOrEmpty(code)) { Ui.SetMenuStatus("Digite o código da sala."); return; }
            Ui.SetMenuStatus("Conectando…");
            _pendingAction = "join";
            _pendingJoin = new JoinRoomPayload { Code = code, Name = name, Monster = monster };
            if (!Net.Connected && !await Net.ConnectAsync(url))
            { Ui.SetMenuStatus("Não conectou em " + url); return; }
            if (Net.PlayerId != null) FlushPending();
        }

        private void OnWelcome(WelcomePayload w) => FlushPending();

        /// <summary>
        /// Sends at most the one stored request and clears it. A welcome with nothing pending only
        /// clears the menu status.
        /// </summary>
        private void FlushPending()
        {
            if (_pendingAction == "create") Net.Send("create_room", _pendingCreate);
            else if (_pendingAction == "join") Net.Send("join_room", _pendingJoin);
            _pendingAction = null;
            Ui.SetMenuStatus("");
        }

        public void StartGame() => Net.Send("start_game", null);
        public void SetReady(bool ready) => Net.Send("set_ready", new SetReadyPayload { Ready = ready });

        /// <summary>
        /// Sends leave_room and resets local state right away without waiting for a reply.
        /// </summary>
        public void LeaveRoom()
        {
            if (_stage != null) _stage.Hide();
            Net.Send("leave_room", null);
            Room = null;
            Snapshot = null;
            _events.Clear();
            Board.Clear();
            _boardBuilt = false;
            Ui.ClearLog();
            Ui.ShowMenu();
            Camera.SnapToOverview();
        }

        /// <summary>
        /// A room_state with a null Code means the player is in no room.
        /// </summary>
        private void OnRoomState(RoomStatePayload room)
        {
            if (room.Code == null)
            {
                Room = null;
                Ui.ShowMenu();
                return;
            }
            Room = room;
            // In the lobby the board is built for preview and the camera uses its overview. Once
            // the room has started, OnGameState handles the board instead.
            if (!room.Started)
            {
                Ui.ShowLobby(room, MyId);
                EnsureBoard(Boards.Get(room.BoardId));
                Camera.Overview = true;
            }
        }

        /// <summary>
        /// Rebuilds only when no board is built or the board id differs. Leaving or disconnecting
        /// clears _boardBuilt after Board.Clear, which forces a rebuild next time.
        /// </summary>
        private void EnsureBoard(BoardDefinition def)
        {
            if (_boardBuilt && Board.Board != null && Board.Board.Id == def.Id) return;
            Board.Build(def);
            _boardBuilt = true;
            if (Camera.Anchor == null) Camera.SnapToOverview();
        }

        private void OnGameState(GameStatePayload g)
        {
            // Checked before Snapshot is replaced; true only for the first game_state after
            // joining, leaving or disconnecting.
            bool first = Snapshot == null;
            Snapshot = g.State;
            EnsureBoard(Boards.Get(g.State.BoardId));

            // Pawns are ensured in turn order, and each gets its index in that order as the second
            // argument.
            var players = g.State.Players.OrderBy(p => p.Order).ToList();
            for (int i = 0; i < players.Count; i++) Board.EnsurePawn(players[i], i);

            // On the first state, pawns are snapped straight to their spaces and the star, bridge
            // and HUD are set without animation.
            if (first)
            {
                Ui.ShowHud();
                Ui.ClearLog();
                Ui.Log("A festa começou! Tabuleiro: " + Board.Board.Name);
                Board.SetStar(g.State.StarSpaceId);
                foreach (var p in g.State.Players) Board.Pawn(p.Id).SnapTo(p.SpaceId);
                Camera.Overview = false;
                Board.Themed?.SetBridge(g.State.BridgeOpen);
                Ui.Front?.BeginGame(g.State);
            }
            Ui.UpdateHud(g.State, MyId);

            // Order rolls are reported to the front end as soon as they arrive, ahead of their
            // animation. Every event is then queued for ProcessEvents.
            foreach (var ev in g.Events) { if (ev.Type == "order_roll") Ui.Front?.NoteOrderRoll(ev.PlayerId, ev.Value); _events.Enqueue(ev); }
            if (g.State.Minigame != null)
            {
                // The stage is raised from the snapshot itself; ShowMinigameAll decides whether it is shown yet.
                ShowMinigameAll(g.State.Minigame, g.State, MyId);
            }
            // While events are queued or playing, buttons are not rebuilt here; ProcessEvents
            // rebuilds them after the queue drains.
            if (!_animating && _events.Count == 0) RefreshActions();
        }

        // ------------------------------------------------------------------ minigame

        /// <summary>Full-screen minigame renderer (built on first use).</summary>
        public MinigameStage Stage => _stage != null ? _stage : (_stage = MinigameStage.Create(this));

        /// <summary>
        /// A null minigame hides the stage only if one exists. Ui.ShowMinigame is called in every
        /// case, including with null.
        /// </summary>
        private void ShowMinigameAll(MinigameSnapshot m, GameSnapshot s, string myId)
        {
            if (m == null) { if (_stage != null) _stage.Hide(); }
            // Show once the cue has played, or right away when no events are pending (e.g. joining mid-minigame).
            else if (MinigameStage.Active || _minigameCue || (!_animating && _events.Count == 0)) Stage.Show(m, s, myId);
            Ui.ShowMinigame(m, s, myId);
        }

        /// <summary>
        /// Pawns on the same space are sorted by Slot to give each die its place. Example with five
        /// pawns: perRow is 3. Indices 0–2 form row 0 with horizontal offsets −1.15, 0 and +1.15.
        /// Indices 3 and 4 form row 1 with rowLen 2, offsets −0.575 and +0.575, raised by 1.1.
        /// </summary>
        private IEnumerator OrderRollFx(PawnView pawn, int value)
        {
            var dice = DiceView.Create(Board.transform);
            // Pawns sharing a space get their dice spread along the camera's right axis:
            // one row for up to 4, two rows when there are more.
            var group = Board.Pawns.Where(p => p.SpaceId == pawn.SpaceId).OrderBy(p => p.Slot).ToList();
            int k = group.IndexOf(pawn), n = group.Count;
            if (n > 1 && k >= 0)
            {
                // The right vector is flattened to the ground plane, so the spread stays
                // horizontal whatever the camera pitch.
                var right = Camera.transform.right; right.y = 0f; right.Normalize();
                int perRow = n > 4 ? (n + 1) / 2 : n;
                int row = k / perRow, col = k % perRow, rowLen = row == 0 ? perRow : n - perRow;
                dice.Offset = right * ((col - (rowLen - 1) * 0.5f) * 1.15f) + Vector3.up * (row * 1.1f);
            }
            dice.ShowOver(pawn.transform);
            yield return new WaitForSeconds(0.7f);
            yield return dice.Roll(pawn, value, 2.2f);
            if (pawn.Animated) pawn.Play("Idle", 0.2f);
            // Checked because the dice object may already have been destroyed while the roll
            // played.
            if (dice != null) Destroy(dice.gameObject);
        }

        /// <summary>
        /// Filled when a minigame reaches its result phase and consumed at minigame_end to choose
        /// the win or lose poses.
        /// </summary>
        private readonly HashSet<string> _lastWinners = new HashSet<string>();

        private void OnMinigameState(MinigameSnapshot m)
        {
            // Minigame updates are ignored until a game snapshot exists.
            if (Snapshot == null) return;
            Snapshot.Minigame = m;
            if (m != null && m.Phase == "result" && m.Winners != null) { _lastWinners.Clear(); _lastWinners.UnionWith(m.Winners); }
            ShowMinigameAll(m, Snapshot, MyId);
        }

        /// <summary>
        /// Waits while nothing is queued or the front-end overlay blocks. Once started, it drains
        /// the whole queue, including events added during playback, before reconciling and
        /// rebuilding buttons.
        /// </summary>
        private IEnumerator ProcessEvents()
        {
            while (true)
            {
                if (_events.Count == 0 || (Ui.Front != null && Ui.Front.Blocking)) { yield return null; continue; }
                _animating = true;
                // Buttons are removed for the whole playback; RefreshActions restores them
                // afterwards.
                Ui.ClearActions();
                while (_events.Count > 0)
                {
                    var ev = _events.Dequeue();
                    yield return Handle(ev);
                }
                _animating = false;
                Reconcile();
                RefreshActions();
            }
        }

        /// <summary>
        /// Falls back to the raw id, then to "?", when the player or the id is unknown.
        /// </summary>
        private string NameOf(string id) => Snapshot?.Players.FirstOrDefault(p => p.Id == id)?.Name ?? id ?? "?";
        private PawnView PawnOf(string id) => id == null ? null : Board.Pawn(id);

        /// <summary>Bridge-control tile triggered by this move: show the message, then pull the lever and
        /// raise/lower the bridge while the camera cuts to it.</summary>
        private IEnumerator MapChange(GameEvent ev, PawnView pawn)
        {
            // A Value of 1 means the bridge ends up open. Anything other than a bridge change on a
            // board with a bridge just shows the message for 1.2 s.
            var themed = Board.Themed;
            bool open = ev.Value == 1; // bridge_open_after
            Ui.SetMessage(ev.Text, "icon_event"); Ui.Log(NameOf(ev.PlayerId) + ": " + ev.Text, "icon_event");
            Sfx.Play("event");
            if (themed == null || themed.Bridge == null || ev.Kind != "bridge") { yield return new WaitForSeconds(1.2f); yield break; }

            // Without a pawn the space is −1, so no tile is triggered and no lever is found.
            int tileSpace = pawn != null ? pawn.SpaceId : -1;
            var tileGo = pawn != null ? Board.TileObject(tileSpace) : null;
            bool tileTriggered = false;
            if (tileGo != null)
            {
                // Adds the tile component when missing. Its callback sets tileTriggered, which the
                // wait below polls.
                var tile = tileGo.GetComponent<BoardEventTile>(); if (tile == null) tile = tileGo.AddComponent<BoardEventTile>();
                tile.Configure(() => tileTriggered = true, 0.45f, true);
                tile.OnMonsterStepOnTile(pawn.gameObject);
            }

            // Cut to the lever while it swings.
            float d0 = Camera.Distance, yaw0 = Camera.Yaw, sm0 = Camera.Smooth;
            Camera.Distance = 9f; Camera.Smooth = 3f;
            if (themed.Levers.TryGetValue(tileSpace, out var lever))
                yield return lever.Pull();

            // Wait for the tile's signal, with a safety cap.
            float wait = 0f;
            // Waits for the tile signal for at most 1 s of accumulated frame time; skipped
            // entirely when there is no tile object.
            while (!tileTriggered && tileGo != null && wait < 1.0f) { wait += Time.deltaTime; yield return null; }

            // Pan + pull back onto the bridge while it animates.
            var prevTarget = Camera.Target;
            // A temporary transform at the bridge serves as the camera target and is destroyed at
            // the end.
            var look = new GameObject("BridgeCam").transform; look.position = themed.Bridge.transform.position;
            Camera.Target = look; Camera.Smooth = 2.4f;
            float t = 0f;
            // Eases the distance from 9 to 14 over 0.8 s.
            while (t < 0.8f) { float u = Mathf.SmoothStep(0, 1, t / 0.8f); Camera.Distance = Mathf.Lerp(9f, 14f, u); yield return null; t += Time.deltaTime; }
            Camera.Shake(0.15f, 0.4f);
            if (themed.Eye != null) StartCoroutine(themed.Eye.Startle());
            bool moving = true;
            // Orbit the camera while the bridge moves.
            StartCoroutine(Orbit(() => moving, yaw0, 28f));
            yield return themed.Bridge.Animate(open);
            moving = false;
            Ui.Front?.Banner(open ? "A PONTE BAIXOU!" : "A PONTE SUBIU!", open ? "O atalho do pântano está aberto" : "O atalho do pântano fechou", 1.8f);
            yield return new WaitForSeconds(1.2f);

            // Back to the move chase.
            Camera.Target = prevTarget;
            // Eases the distance back to the saved value over 0.6 s. The exact saved values are
            // then set, because the loop can end just short of u = 1.
            t = 0f; while (t < 0.6f) { float u = Mathf.SmoothStep(0, 1, t / 0.6f); Camera.Distance = Mathf.Lerp(14f, d0, u); Camera.Yaw = Mathf.LerpAngle(Camera.Yaw, yaw0, u); yield return null; t += Time.deltaTime; }
            Camera.Distance = d0; Camera.Yaw = yaw0; Camera.Smooth = sm0;
            Destroy(look.gameObject);
        }

        /// <summary>Slow-motion hit-stop: the brief freeze on big moments.</summary>
        private IEnumerator HitStop(float seconds)
        {
            // Scaled time nearly stops, so the realtime wait keeps the freeze short: 0.08 s from
            // the dice call. The time scale is then set to 1, not to any earlier value.
            Time.timeScale = 0.05f;
            yield return new WaitForSecondsRealtime(seconds);
            Time.timeScale = 1f;
        }

        /// <summary>Slow dramatic camera orbit while a big scene plays. `active()` ends it.</summary>
        private IEnumerator Orbit(System.Func<bool> active, float yaw0, float span)
        {
            float t = 0f;
            // Yaw approaches yaw0 + span exponentially. After 1 s it has covered 1 − e^−0.9 ≈ 59%
            // of the span, about 16.6° of 28°.
            while (active()) { t += Time.deltaTime; Camera.Yaw = yaw0 + span * (1f - Mathf.Exp(-t * 0.9f)); yield return null; }
        }

        /// <summary>
        /// Plays one event and finishes when its animation is done; event types not listed do
        /// nothing.
        /// </summary>
        private IEnumerator Handle(GameEvent ev)
        {
            var pawn = PawnOf(ev.PlayerId);
            switch (ev.Type)
            {
                case "order_roll":
                    // Turn-order roll: without a pawn there is nothing to show.
                    if (pawn == null) yield break;
                    Camera.Target = pawn.transform; Camera.Distance = DiceDistance;
                    // Runs in parallel so consecutive order rolls overlap.
                    StartCoroutine(OrderRollFx(pawn, ev.Value));
                    // One shared deadline that turn_start waits for.
                    _orderFxUntil = Time.time + 3.4f;
                    yield return new WaitForSeconds(0.35f);
                    break;

                case "turn_start":
                    // Let the order-roll dice finish before the turn opens.
                    while (Time.time < _orderFxUntil) yield return null;
                    // Only the pawn whose turn starts stays highlighted.
                    foreach (var p in Board.Pawns) p.SetHighlighted(p.PlayerId == ev.PlayerId);
                    if (pawn != null)
                    {
                        Camera.Target = pawn.transform; Camera.Distance = DiceDistance;
                        Board.Dice?.ShowOver(pawn.transform);
                        StartCoroutine(pawn.FaceCamera(0.3f));
                    }
                    Ui.SetMessage(ev.PlayerId == MyId ? "Sua vez!" : "Vez de " + NameOf(ev.PlayerId),
                        ev.PlayerId == MyId ? "cursor_sheet_4x16x16" : null, 6f);
                    Ui.Log($"Turno {ev.Value}: vez de {NameOf(ev.PlayerId)}", "icon_dice");
                    if (ev.PlayerId == MyId) { Sfx.Play("myturn"); Ui.Front?.Splash("word_suavez", 1.3f); }
                    else Sfx.Play("turn");
                    yield return new WaitForSeconds(0.4f);
                    break;

                case "map_change":
                    yield return MapChange(ev, pawn);
                    break;

                case "item_used":
                    Ui.Front?.ClearSplashes();
                    Ui.SetMessage(ev.Text, "item_" + ev.Kind);
                    Ui.Log(ev.Text, "icon_event");
                    Sfx.Play(ev.Kind == "cursed_dice" ? "bad" : "event");
                    if (pawn != null) ItemFx.Show(pawn.transform, "item_" + ev.Kind);
                    if (pawn != null && pawn.Animated) StartCoroutine(pawn.PlayOnce("Pump"));
                    // A targeted item (Cursed Dice) also hits the target pawn.
                    var target = ev.Kind == "cursed_dice" ? PawnOf(ev.TargetId) : null;
                    if (target != null)
                    {
                        yield return new WaitForSeconds(0.5f);
                        ItemFx.Show(target.transform, "dice_cursed");
                        if (target.Animated) StartCoroutine(target.PlayOnce("Hurt"));
                        Camera.Shake(0.12f, 0.3f);
                    }
                    // Sets the board die's look for the coming roll; any other item kind resets it
                    // to the normal die.
                    Board.Dice?.SetKind(ev.Kind == "double_dice" ? "double" : ev.Kind == "monster_dice" ? "monster" : null);
                    yield return new WaitForSeconds(1.1f);
                    break;

                case "theft":
                    Ui.Front?.ClearSplashes();
                    Ui.SetMessage(ev.Text, ev.Kind == "star" ? "item_phantasm_snatcher" : "item_slime_burglar");
                    Ui.Log(ev.Text, ev.Kind == "star" ? "icon_star" : "icon_coin");
                    if (ev.Kind == "star") yield return SabotageFx.StarTheft(this, pawn, PawnOf(ev.TargetId));
                    else yield return SabotageFx.CoinTheft(this, pawn, PawnOf(ev.TargetId), ev.Value);
                    break;

                case "warp":
                    Ui.Front?.ClearSplashes();
                    Ui.SetMessage(ev.Text, "item_warp_totem");
                    Ui.Log(ev.Text, "icon_event");
                    // The swap needs exactly two entries in Path: the two spaces.
                    if (ev.Path is not { Count: 2 }) break; // malformed event: no positions to swap
                    yield return SabotageFx.Warp(this, pawn, PawnOf(ev.TargetId), ev.Path[0], ev.Path[1]);
                    break;

                case "item_bought":
                    Ui.SetMessage(ev.Text, "item_" + ev.Kind);
                    Ui.Log(ev.Text, "icon_coin");
                    Sfx.Play("select");
                    if (pawn != null) ItemFx.Show(pawn.transform, "item_" + ev.Kind);
                    if (pawn != null && pawn.Animated) StartCoroutine(pawn.PlayOnce("Win"));
                    yield return new WaitForSeconds(0.9f);
                    break;

                case "dice":
                    string diceKind = ev.Kind ?? "normal";
                    string diceIcon = diceKind switch { "cursed" => "dice_cursed", "double" => "dice_double", "monster" => "dice_monster", _ => "dice_sheet_6x16x16" };
                    // Individual faces are listed only when more than one die was rolled, e.g. "
                    // (3 + 5)".
                    string faces = ev.Path != null && ev.Path.Count > 1 ? $" ({string.Join(" + ", ev.Path)})" : "";
                    string note = string.IsNullOrEmpty(ev.Text) ? "" : $" <color=#5aff6a>{ev.Text}</color>";
                    // The icon frame is the value minus one, clamped to 0–5. A 1 shows frame 0,
                    // and a 6 or 9 both show frame 5.
                    Ui.SetMessage($"{NameOf(ev.PlayerId)} rolou {ev.Value}!{faces}{note}", diceIcon, 0f, Mathf.Clamp(ev.Value - 1, 0, 5));
                    Board.Dice?.SetKind(diceKind == "normal" ? null : diceKind);
                    if (pawn != null && Board.Dice != null)
                    {
                        Sfx.Play("dice");
                        // The callback fires on impact with a camera shake and a short hit-stop.
                        yield return Board.Dice.Roll(pawn, ev.Value, 0.9f, () => { Camera.Shake(0.18f, 0.3f); StartCoroutine(HitStop(0.08f)); });
                        Camera.Distance = BoardDistance;
                        Sfx.Play("pop");
                        pawn.ShowSteps(ev.Value);
                    }
                    else
                    {
                        Ui.ShowDice(ev.Value);
                        if (pawn != null) yield return pawn.Bounce();
                        yield return new WaitForSeconds(0.5f);
                        Ui.ShowDice(0);
                    }
                    break;

                case "move":
                    if (pawn == null || ev.Path == null) break;
                    Camera.Target = pawn.transform; Camera.Distance = BoardDistance;
                    yield return pawn.MoveAlong(ev.Path);
                    break;

                case "branch_wait":
                    Ui.SetMessage(ev.PlayerId == MyId ? "Escolha o caminho" : NameOf(ev.PlayerId) + " está escolhendo o caminho…");
                    if (ev.Path == null) break;
                    Board.HighlightOptions(ev.Path);
                    break;

                case "star_offer":
                    Ui.SetMessage(ev.PlayerId == MyId ? $"Comprar a estrela por {ev.Value} moedas?" : NameOf(ev.PlayerId) + " achou a estrela…");
                    break;

                case "star_bought":
                    Ui.Log($"{NameOf(ev.PlayerId)} comprou uma estrela! ({ev.Value})", "icon_star");
                    Ui.SetMessage(NameOf(ev.PlayerId) + " comprou uma estrela!", "star_sheet_4x16x16", 6f);
                    Sfx.Play("star");
                    Ui.Front?.Splash("word_estrela", 1.4f);
                    if (pawn != null) { if (pawn.Animated) yield return pawn.PlayOnce("Win"); else yield return pawn.Bounce(); }
                    break;

                case "star_moved":
                    Board.SetStar(ev.Value);
                    break;

                case "coins":
                    // A zero change shows nothing.
                    if (ev.Value == 0) break;
                    Ui.Log($"{NameOf(ev.PlayerId)} {(ev.Value > 0 ? "+" : "")}{ev.Value} moedas ({ev.Text})", ev.Value > 0 ? "icon_coin" : "icon_space_red");
                    Sfx.Play(ev.Value > 0 ? "coin" : "coin_lose");
                    if (ev.Value < 0 && pawn != null && pawn.Animated) StartCoroutine(pawn.PlayOnce("Hurt"));
                    if (pawn != null)
                    {
                        FloatingText.Spawn(pawn.transform.position + Vector3.up * 2.2f,
                            (ev.Value > 0 ? "+" : "") + ev.Value,
                            ev.Value > 0 ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.4f, 0.4f),
                            UiKit.Frames("coin_sheet_6x16x16"));
                        // One coin particle per three coins, rounded down: 10 coins give 3, and 2
                        // give none.
                        if (ev.Value > 0) CoinPop.Burst(pawn.transform.position + Vector3.up * 0.8f, ev.Value / 3);
                    }
                    yield return new WaitForSeconds(0.35f);
                    break;

                case "space_effect":
                {
                    Ui.SetMessage(ev.Text);
                    // Boss, fog and chance_give effects count as bad; they shake the camera and
                    // play a lose or surprise pose.
                    bool bad = ev.Kind != null && (ev.Kind.StartsWith("boss") || ev.Kind == "fog" || ev.Kind == "chance_give");
                    Sfx.Play(bad ? "bad" : "event");
                    if (bad) Camera.Shake(0.18f, 0.35f);
                    if (pawn != null && pawn.Animated) StartCoroutine(pawn.PlayOnce(bad ? (pawn.Has("Surprise") ? "Surprise" : "Lose") : "Win"));
                    Ui.Log($"{NameOf(ev.PlayerId)}: {ev.Text}", "icon_event");
                    yield return new WaitForSeconds(1.4f);
                    break;
                }

                case "teleport":
                    if (pawn != null) yield return pawn.Jump(ev.Value);
                    if (pawn != null) StartCoroutine(pawn.FaceCamera(0.3f));
                    break;

                case "minigame_start":
                    Ui.SetMessage("Hora do minigame!", "clock_sheet_4x16x16", 4f);
                    Sfx.Play("whoosh");
                    // Branch highlights are removed before the minigame covers the board.
                    Board.ClearHighlights();
                    yield return new WaitForSeconds(0.8f);
                    // Set only after the 0.8 s cue, so ShowMinigameAll may now raise a stage it
                    // held back earlier.
                    _minigameCue = true;
                    if (Snapshot?.Minigame != null) ShowMinigameAll(Snapshot.Minigame, Snapshot, MyId);
                    break;

                case "minigame_end":
                    // Cleared first, so later snapshots no longer count the cue as played.
                    _minigameCue = false;
                    // Drop the stage as soon as the result is in, then play the win/lose poses on the board.
                    ShowMinigameAll(null, Snapshot, MyId);
                    foreach (var p in Board.Pawns) if (p.Animated) StartCoroutine(p.PlayOnce(_lastWinners.Contains(p.PlayerId) ? "Win" : "Lose"));
                    _lastWinners.Clear();
                    break;

                // The leader plays the win pose with the camera on it; everyone else plays the lose pose.
                case "game_over":
                    Ui.SetMessage(NameOf(ev.PlayerId) + " venceu a festa!");
                    // The first entry of Ranking is the leader.
                    if (Snapshot?.Ranking != null)
                        foreach (var p in Board.Pawns)
                            if (p.PlayerId == Snapshot.Ranking[0]) { p.PlayWin(); Camera.Target = p.transform; }
                            else p.PlayLose();
                    yield return new WaitForSeconds(1.0f);
                    // The game-over screen waits 1 s so the poses can be seen.
                    if (Snapshot != null) Ui.ShowGameOver(Snapshot, MyId);
                    break;
            }
        }

        /// <summary>Snap any pawn that drifted out of sync to its authoritative square.</summary>
        private void Reconcile()
        {
            // Pawns still moving are left alone and snapped on a later pass. Star, bridge and HUD
            // are re-applied from the snapshot.
            if (Snapshot == null) return;
            foreach (var p in Snapshot.Players)
            {
                var pawn = Board.Pawn(p.Id);
                if (pawn != null && !pawn.Moving && pawn.SpaceId != p.SpaceId) pawn.SnapTo(p.SpaceId);
            }
            Board.SetStar(Snapshot.StarSpaceId);
            Board.Themed?.SetBridge(Snapshot.BridgeOpen);
            Ui.UpdateHud(Snapshot, MyId);
        }

        // ------------------------------------------------------------------ actions

        private void RefreshActions()
        {
            // Always starts from no buttons, so only the current phase's actions are offered, and
            // only to the current player.
            Ui.ClearActions();
            if (Snapshot == null) return;
            var s = Snapshot;
            bool mine = s.CurrentPlayerId == MyId;
            // Branch highlights survive only in the branch phase.
            if (s.Phase != GamePhase.AwaitBranch) Board.ClearHighlights();
            switch (s.Phase)
            {
                case GamePhase.AwaitRoll:
                    if (mine)
                    {
                        var me = s.Players.FirstOrDefault(p => p.Id == MyId);
                        Ui.SetMessage(me != null && me.Cursed ? "Você está amaldiçoado: o dado vai só até 3!" : "Sua vez! Role o dado.");
                        // The roll panel receives both callbacks, so items can be used before
                        // rolling.
                        Ui.ActionRoll(Roll, me, UseItem);
                    }
                    else Ui.SetMessage("Vez de " + NameOf(s.CurrentPlayerId) + "…");
                    break;
                case GamePhase.AwaitShop:
                    if (mine && s.ShopOffers != null)
                    {
                        Ui.SetMessage("Loja do Corvo: escolha um item!", "shop_crow");
                        var me = s.Players.FirstOrDefault(p => p.Id == MyId);
                        Ui.ShowShop(s.ShopOffers, me, ShopBuy);
                    }
                    else Ui.SetMessage(NameOf(s.CurrentPlayerId) + " está na Loja do Corvo…", "shop_crow");
                    break;
                case GamePhase.AwaitBranch:
                    if (mine && s.BranchOptions != null)
                    {
                        Ui.SetMessage("Escolha o caminho");
                        Board.HighlightOptions(s.BranchOptions);
                        Ui.ActionBranch(s.BranchOptions, Board.Board, ChooseBranch);
                    }
                    else Ui.SetMessage(NameOf(s.CurrentPlayerId) + " está escolhendo o caminho…");
                    break;
                case GamePhase.AwaitStar:
                    if (mine)
                    {
                        Ui.SetMessage($"Comprar a estrela por {Rules.StarPrice} moedas?");
                        Ui.ActionStar(BuyStar);
                    }
                    else Ui.SetMessage(NameOf(s.CurrentPlayerId) + " está decidindo sobre a estrela…");
                    break;
                case GamePhase.Minigame:
                    Ui.SetMessage("Minigame!");
                    if (s.Minigame != null) ShowMinigameAll(s.Minigame, s, MyId);
                    break;
                case GamePhase.GameOver:
                    Ui.ShowGameOver(s, MyId);
                    break;
            }
        }

        /// <summary>
        /// Each action clears the buttons before sending; they return only when RefreshActions runs
        /// on later state or on a handled error.
        /// </summary>
        public void Roll() { Ui.ClearActions(); Net.Send("roll", null); }
        public void UseItem(string itemId, string targetId)
        {
            Ui.ClearActions();
            Net.Send("use_item", new UseItemPayload { ItemId = itemId, TargetId = targetId });
        }
        public void ShopBuy(string itemId)
        {
            Ui.HideShop();
            Ui.ClearActions();
            Net.Send("shop_buy", new ShopBuyPayload { ItemId = itemId });
        }
        public void ChooseBranch(int spaceId) { Ui.ClearActions(); Board.ClearHighlights(); Net.Send("choose_branch", new ChooseBranchPayload { SpaceId = spaceId }); }
        public void BuyStar(bool accept) { Ui.ClearActions(); Net.Send("buy_star", new BuyStarPayload { Accept = accept }); }

        /// <summary>Main action: press during a minigame (and pulse the world button).</summary>
        public void MinigamePress() { Net.Send("minigame_input", new MinigameInputPayload { Action = "press" }); _button?.Press(); }

        private ButtonProp _button;

        /// <summary>The 3D button prop under the main camera; always hidden while the minigame stage is active.</summary>
        public void ShowButtonProp(bool on)
        {
            // The stage takes precedence: the prop is always hidden while it is active.
            if (MinigameStage.Active) on = false;
            if (_button == null)
            {
                // Without a main camera, nothing is created and the call does nothing.
                var cam = UnityEngine.Camera.main; if (cam == null) return;
                _button = ButtonProp.Create(cam.transform);
            }
            _button.Show(on);
        }

        /// <summary>Dodge: step left or right while the minigame is in play.</summary>
        public void MinigameMove(int dir)
        {
            // Ignored outside the play phase of a minigame.
            if (Snapshot?.Minigame == null || Snapshot.Minigame.Phase != "play") return;
            Net.Send("minigame_input", new MinigameInputPayload { Action = dir < 0 ? "left" : "right" });
        }

        /// <summary>Space/Enter: the main action (roll on your turn, press during a minigame).</summary>
        public void SpacePressed()
        {
            if (Snapshot == null) return;
            // While the minigame UI is visible, Space only presses, and only in the play phase; it
            // never rolls.
            if (Ui.MinigameVisible) { if (Snapshot.Minigame?.Phase == "play") MinigamePress(); return; }
            if (!_animating && Snapshot.Phase == GamePhase.AwaitRoll && Snapshot.CurrentPlayerId == MyId) Roll();
        }

        private void Update()
        {
            // Click a highlighted branch space to choose it.
            if (Snapshot == null || Snapshot.Phase != GamePhase.AwaitBranch) return;
            if (Snapshot.CurrentPlayerId != MyId || _animating) return;
            var mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            var cam = UnityEngine.Camera.main;
            if (cam == null) return;
            var ray = cam.ScreenPointToRay(mouse.position.ReadValue());
            // The ray reaches 500 units, and only a SpaceMarker listed in BranchOptions counts as
            // a choice.
            if (Physics.Raycast(ray, out var hit, 500f))
            {
                var marker = hit.collider.GetComponent<SpaceMarker>();
                if (marker != null && Snapshot.BranchOptions != null && Snapshot.BranchOptions.Contains(marker.SpaceId))
                    ChooseBranch(marker.SpaceId);
            }
        }
    }
}
