/*
 * Builds and runs the game's menu screens over a 3D stage: a title with a one-time boot animation,
 * main, online, options, monster select, party setup, join-by-code, lobby and results, plus an
 * overlay for the opening camera tour, turn-order card, turn banners and splashes. Every screen
 * comes from Screen(), is listed in _screens and is switched through Show(), which hides the
 * others, sets the Stage mode and points the game camera at a stage anchor. Build must run once
 * before any Show call; it reads saved preferences first so the builders can display them. Choices
 * go to PlayerPrefs as soon as they change, and the create/join path runs title → main → online →
 * select → setup or join. Room and game state arrive through ShowLobby, BeginGame, NoteOrderRoll,
 * OnTurn and ShowResults, and while the opening plays, Blocking holds back turn banners and order
 * redraws until it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MonstersParty.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MonstersParty.Client
{
    /// <summary>Menus do jogo em cena sobre o cenário 3D: título, opções, escolha de monstro, sala, abertura e resultados.</summary>
    public sealed class FrontEnd : MonoBehaviour
    {
        /// <summary>
        /// Owner that supplies the GameClient (through Game), toasts, HUD visibility and the
        /// minigame view; Build sets it, so Game is unavailable before Build runs.
        /// </summary>
        public UiController Ui;

        // telas
        readonly List<GameObject> _screens = new();
        /// <summary>
        /// Title screen; Update checks whether it is active to react to the start button.
        /// </summary>
        GameObject _title;
        /// <summary>
        /// One root per screen, each made by Screen() and listed in _screens, so after Show only
        /// one of them is active.
        /// </summary>
        GameObject _main, _online, _options, _select, _setup, _join, _lobby, _results;
        /// <summary>
        /// Overlay root for captions, the turn-order card, banners, splashes and the start banner;
        /// it is not created through Screen(), so HideAll and Show never turn it off.
        /// </summary>
        GameObject _overlay;

        /// <summary>
        /// Shortcut through the owner; valid only after Build has set Ui.
        /// </summary>
        GameClient Game => Ui.Game;
        /// <summary>
        /// 3D backdrop behind the menus; Show switches its mode and the camera follows one of its
        /// anchor transforms.
        /// </summary>
        Stage _stage;
        RectTransform _root;

        /// <summary>
        /// Chosen on the online menu and read by ConfirmSeq to decide whether the setup screen or
        /// the join screen follows the monster pick.
        /// </summary>
        string _flow = "create";           // create | join
        /// <summary>
        /// Id of the highlighted monster; HighlightSelect keeps it in step with the grid and it is
        /// sent with create and join requests.
        /// </summary>
        string _monster;
        /// <summary>
        /// Local copy of the ready flag; ToggleReady flips it and ShowLobby overwrites it with the
        /// server's value for this player.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Makes the boot animation run only the first time the title is shown in a session.
        /// </summary>
        bool _booted;
        /// <summary>
        /// True during the 0.9 s confirm sequence so repeated confirm presses do not start it
        /// again.
        /// </summary>
        bool _confirming;
        /// <summary>
        /// Set by Update on a press during the boot animation; the drop and hold loops stop early
        /// but the fade still plays.
        /// </summary>
        bool _skipBoot;
        /// <summary>
        /// Root of the boot overlay while it exists; Hide destroys it and the Boot coroutine exits
        /// when it finds it null.
        /// </summary>
        GameObject _boot;
        /// <summary>
        /// Press-start banner; LeaveTitle pops its scale while its Pulse is switched off.
        /// </summary>
        GameObject _pressBanner;
        /// <summary>
        /// Last room state received by ShowLobby.
        /// </summary>
        RoomStatePayload _room;

        // criação da festa
        int _seats = Rules.DefaultSeats, _turns = Rules.DefaultTurns;
        /// <summary>
        /// Bot difficulty key; Build normalizes the saved value and SetBotLevel then picks an entry
        /// of BotLevels.All.
        /// </summary>
        string _botLevel = "normal";
        /// <summary>
        /// Row of seat icons rebuilt by SetSeats; null until BuildSetup creates it, which SetSeats
        /// checks before rebuilding.
        /// </summary>
        GameObject _seatBadges;
        InputField _setupName;
        Text _seatsText, _turnsText, _botText;

        // entrar
        InputField _joinName, _joinCode;

        // opções
        InputField _optUrl;
        /// <summary>
        /// Value labels of the options rows; ApplyOptions checks them for null before writing.
        /// </summary>
        Text _volText, _fullText, _resText;
        /// <summary>
        /// Position in the deduplicated list from ResList; SetResolution wraps it and ApplyOptions
        /// recomputes it from the saved size.
        /// </summary>
        int _resIndex;

        // escolha de monstro
        Image _selPortrait;
        /// <summary>
        /// Info card fields filled by HighlightSelect for the monster under focus.
        /// </summary>
        Text _selName, _selKind, _selPhrase, _selDice;

        /// <summary>
        /// Flavor line per monster id shown under the name; an id without an entry shows an empty
        /// line.
        /// </summary>
        static readonly Dictionary<string, string> Phrases = new()
        {
            { "brasa", "\"Vai esquentar!\"" },
            { "bizu", "\"Bzzz! Eu chego primeiro!\"" },
            { "tetra", "\"Quatro olhos, zero surpresas.\"" },
            { "mimi", "\"Miau… cuidado com as garras.\"" },
            { "bigode", "\"Com licença, o bigode passa.\"" },
            { "rocha", "\"Devagar, mas eu chego.\"" },
            { "garra", "\"Quatro braços, quatro estrelas!\"" },
            { "zoio", "\"De olho em tudo!\"" },
        };

        // sala de espera
        GameObject _lobbySeats;
        /// <summary>
        /// Header, summary line and connection status of the lobby; the status is set before create
        /// or join requests and cleared on each room update.
        /// </summary>
        Text _lobbyTitle, _lobbyHint, _lobbyStatus;
        /// <summary>
        /// _lobbyStart is shown only to the host; ShowLobby toggles it on every room update.
        /// </summary>
        Button _lobbyStart, _lobbyReady;

        // legenda, ordem e banners
        GameObject _overlayCaptionBox, _overlayOrder, _bannerBox;
        /// <summary>
        /// Caption text and the two lines of the top banner, rewritten for each caption or banner.
        /// </summary>
        Text _overlayCaption, _bannerText, _bannerSub;
        /// <summary>
        /// Handle of the running banner sequence so a new banner or turn banner can stop it first;
        /// only one sequence drives the banner box at a time.
        /// </summary>
        Coroutine _bannerCo;
        /// <summary>
        /// Handles of started splash coroutines, kept so ClearSplashes can stop ones still waiting
        /// or animating.
        /// </summary>
        readonly List<Coroutine> _splashes = new();
        /// <summary>
        /// Splash objects currently on screen; each SplashCo removes its own when done, and
        /// ClearSplashes destroys the rest.
        /// </summary>
        readonly List<GameObject> _splashGos = new();

        // resultados
        GameObject _resultsBox, _resultsList;
        Text _resultsTitle, _resultsSub;
        /// <summary>
        /// Running results sequence; ShowResults stops a previous one before starting again.
        /// </summary>
        Coroutine _resultsCo;

        // abertura e ordem dos turnos
        readonly Dictionary<string, int> _orderRolls = new();
        /// <summary>
        /// _lastTurn drops duplicate turn notices; _pendingTurn (with _pendingMax) holds the newest
        /// turn that arrived while Blocking, with -1 meaning none.
        /// </summary>
        int _lastTurn = -1, _pendingTurn = -1;
        int _pendingMax;

        /// <summary>Há uma cutscene/banner na tela: o jogo não puxa a rede por cima.</summary>
        public bool Blocking { get; private set; }

        /// <summary>
        /// Creates the stage and the canvas root, loads saved choices, then builds every screen and
        /// hides them all. Preferences are read before the builders because BuildSetup calls
        /// SetSeats, SetTurns and SetBotLevel on the loaded values. A saved monster id that
        /// Monsters.IsValid rejects falls back to the first monster, and seats are clamped to
        /// 2..Rules.MaxPlayers.
        /// </summary>
        public void Build(UiController ui, Transform canvas)
        {
            Ui = ui;
            _stage = Stage.Create();

            var go = new GameObject("FrontEnd", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            // Full-stretch root under the canvas that every screen and the overlay hang from.
            _root = UiKit.Rect(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            _monster = PlayerPrefs.GetString("mp_monster", Monsters.All[0].Id);
            if (!Monsters.IsValid(_monster)) _monster = Monsters.All[0].Id;
            _seats = Mathf.Clamp(PlayerPrefs.GetInt("mp_seats", Rules.DefaultSeats), 2, Rules.MaxPlayers);
            // Turns are not range-checked here; SetTurns(0) in BuildSetup snaps any value outside
            // TurnChoices to the first choice, so a saved 12 becomes 10.
            _turns = PlayerPrefs.GetInt("mp_turns", Rules.DefaultTurns);
            _botLevel = BotLevels.Normalize(PlayerPrefs.GetString("mp_bots", "normal"));

            BuildTitle();
            BuildMain();
            BuildOnline();
            BuildOptions();
            BuildSelect();
            BuildSetup();
            BuildJoin();
            BuildLobby();
            BuildResults();
            BuildOverlay();
            // Runs after BuildOptions so the volume, fullscreen and resolution labels get text;
            // false leaves the window mode untouched and only applies the volume.
            ApplyOptions(false);
            // Nothing is visible until one of the Show methods runs.
            HideAll();
        }

        /// <summary>
        /// Makes a full-stretch screen root under _root, gives it the MenuNav that Show focuses,
        /// and registers it in _screens so HideAll covers it.
        /// </summary>
        GameObject Screen(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_root, false);
            UiKit.Rect(go, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            go.AddComponent<MenuNav>();
            _screens.Add(go);
            return go;
        }

        /// <summary>Painel de um menu simples (o 3D aparece em volta).</summary>
        static GameObject Box(Transform parent, Vector2 anchor, Vector2 pos, Vector2 size, string sprite = "panel")
        {
            var box = UiKit.Panel(parent, "Box", UiKit.PanelColor, true, sprite);
            UiKit.Place(box, anchor, pos, size);
            UiKit.VList(box, 10f, 18);
            UiKit.Appear(box);
            return box;
        }

        /// <summary>
        /// Dim one-line hint placed under a menu box, drawn at 60% opacity.
        /// </summary>
        static Text Hint(Transform parent, string text)
        {
            var t = UiKit.Text(parent, text, 14, TextAnchor.MiddleCenter);
            t.color = new Color(1f, 1f, 1f, 0.6f);
            UiKit.Size(t.gameObject, 20f);
            return t;
        }

        /// <summary>
        /// Standard tall menu button; the color defaults to UiKit.ButtonColor when none is passed.
        /// </summary>
        static Button Big(Transform parent, string label, UnityEngine.Events.UnityAction onClick,
                          Color? color = null, int fontSize = 24)
        {
            var b = UiKit.Button(parent, label, onClick, color ?? UiKit.ButtonColor, fontSize, true);
            UiKit.Size(b.gameObject, 56f);
            return b;
        }

        // ------------------------------------------------------------ navegação

        void HideAll()
        {
            foreach (var s in _screens) s.SetActive(false);
        }

        /// <summary>
        /// Common screen switch: hides all screens, shows one, sets the stage mode and aims the
        /// camera at the given anchor. With snap the camera jumps straight to the anchor; a null
        /// anchor never snaps. Focus goes to the screen's MenuNav last, once the screen is active.
        /// </summary>
        void Show(GameObject screen, string stageMode, Transform cam, bool snap = false)
        {
            HideAll();
            screen.SetActive(true);
            _stage.SetMode(stageMode);
            Game.Camera.Anchor = cam;
            if (snap && cam != null) Game.Camera.SnapToAnchor();
            screen.GetComponent<MenuNav>().Focus();
        }

        /// <summary>
        /// Leaves menu mode: removes a boot overlay still playing, hides every screen, sets the
        /// stage to "none" and clears the camera anchor. BeginGame calls it before the opening.
        /// </summary>
        public void Hide()
        {
            if (_boot != null) { Destroy(_boot); _boot = null; }
            HideAll();
            _stage.SetMode("none");
            Game.Camera.Anchor = null;
        }

        // ------------------------------------------------------------- título

        void BuildTitle()
        {
            _title = Screen("Title");
            // Vignette drawn first so the logo and banner sit on top of it.
            UiKit.FullImage(_title.transform, "vignette", 0.6f);

            var logoBox = new GameObject("LogoBox", typeof(RectTransform));
            logoBox.transform.SetParent(_title.transform, false);
            UiKit.Place(logoBox, new Vector2(0.5f, 1f), new Vector2(0f, -24f), new Vector2(760f, 286f));
            UiKit.VList(logoBox, 0f, 0);
            UiKit.Logo(logoBox.transform, "MONSTERS PARTY", 286f, 64);
            logoBox.AddComponent<Pulse>();

            // "aperte o botão": banner com brilho animado por trás
            _pressBanner = UiKit.Panel(_title.transform, "PressStart", UiKit.PanelColor, true,
                "panel_slime");
            _pressBanner.GetComponent<Image>().color = Color.white;
            UiKit.Place(_pressBanner, new Vector2(0.5f, 0f), new Vector2(0f, 70f), new Vector2(560f, 74f));

            // Animated glow behind the banner content: ignoreLayout keeps the horizontal list from
            // positioning it, the rect stretches 10 units past each edge, and SetAsFirstSibling
            // draws it first, beneath the icons and label.
            var glow = UiKit.Animated(_pressBanner.transform, "button_glow_sheet_4x48x48", 10f, 8f, null, true);
            glow.GetComponent<LayoutElement>().ignoreLayout = true;
            UiKit.Rect(glow.gameObject, Vector2.zero, Vector2.one, new Vector2(-10f, -10f), new Vector2(10f, 10f));
            glow.type = Image.Type.Sliced;
            glow.preserveAspect = false;
            glow.color = new Color(0.5f, 1f, 0.5f, 0.75f);
            glow.transform.SetAsFirstSibling();

            var bannerLayout = UiKit.HList(_pressBanner, 10f, 12);
            bannerLayout.childForceExpandWidth = false;
            bannerLayout.childAlignment = TextAnchor.MiddleCenter;
            bannerLayout.padding.top = 14;
            UiKit.Icon(_pressBanner.transform, "key_space", 44f, preserveAspect: false);
            UiKit.Icon(_pressBanner.transform, "pad_a", 32f, preserveAspect: false);
            var pressLabel = UiKit.Text(_pressBanner.transform, "BATA NO DADO PARA INICIAR", 24, TextAnchor.MiddleCenter, FontStyle.Bold);
            pressLabel.color = UiKit.Accent;
            pressLabel.gameObject.AddComponent<LayoutElement>().preferredWidth = 380f;
            pressLabel.gameObject.AddComponent<Blink>();
            _pressBanner.AddComponent<Pulse>();

            // The footer shows the current year from the local clock.
            var ver = UiKit.Text(_title.transform, $"v0.8 · Monsters Party · {DateTime.Now.Year}", 13, TextAnchor.LowerRight);
            ver.color = new Color(1f, 1f, 1f, 0.5f);
            UiKit.Rect(ver.gameObject, Vector2.zero, Vector2.one, new Vector2(10f, 6f), new Vector2(-12f, -6f));
        }

        /// <summary>
        /// Shows the title with the camera snapped to the title anchor and re-arms the leave guard
        /// so the next press can open the main menu again. The boot animation starts only on the
        /// first call.
        /// </summary>
        public void ShowTitle()
        {
            Show(_title, "title", _stage.CamTitle, snap: true);
            _leavingTitle = false;
            if (!_booted) { _booted = true; StartCoroutine(Boot()); }   // uma vez, na primeira vez
        }

        /// <summary>
        /// Set while LeaveTitle is playing so Update does not start it twice; ShowTitle clears it.
        /// </summary>
        bool _leavingTitle;

        // ------------------------------------------------------------ boot

        /// <summary>
        /// Marca animada do logo caindo de cima com um quique, num fundo escuro.
        /// Roda uma vez por sessão; qualquer tecla pula.
        /// </summary>
        IEnumerator Boot()
        {
            // Full-screen dark cover with a CanvasGroup so the final fade can lower the alpha of
            // the whole overlay at once.
            _boot = new GameObject("Boot", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            _boot.transform.SetParent(_root, false);
            _boot.transform.SetAsLastSibling();                 // fica por cima do Title
            UiKit.Rect(_boot, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _boot.GetComponent<Image>().color = new Color(0.05f, 0.03f, 0.08f, 1f);
            var group = _boot.GetComponent<CanvasGroup>();

            // Uses the slime logo when present, else the plain logo; with neither, the image is
            // made fully transparent instead of showing an empty white box.
            var logo = UiKit.Sprite("logo_slime") ?? UiKit.Sprite("logo");
            var logoGo = new GameObject("BootLogo", typeof(RectTransform), typeof(Image));
            logoGo.transform.SetParent(_boot.transform, false);
            var art = logoGo.GetComponent<Image>();
            art.sprite = logo;
            art.preserveAspect = true;
            art.raycastTarget = false;
            if (logo == null) art.color = new Color(0f, 0f, 0f, 0f);
            // When the sprite sheet has frames, a SpriteAnimator set to loop at 6 fps is given
            // them.
            var frames = UiKit.Frames("logo_slime_sheet_4x320x120");
            if (frames.Length > 0)
            {
                var anim = logoGo.AddComponent<SpriteAnimator>();
                anim.Frames = frames;
                anim.Fps = 6f;
                anim.Loop = true;
            }
            var rt = (RectTransform)logoGo.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(640f, 240f);
            // The slogan starts with zero alpha and fades in during the hold.
            var sub = UiKit.Text(_boot.transform, "uma festa de monstros", 22, TextAnchor.MiddleCenter, FontStyle.Italic);
            sub.color = new Color(0.6f, 1f, 0.55f, 0f);
            UiKit.Place(sub.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0f, -150f), new Vector2(600f, 34f));

            // Cleared before the animation starts so only a press made during this run can skip
            // it.
            _skipBoot = false;
            yield return null;                                  // deixa o layout assentar
            Sfx.Play("whoosh", 1f, 0.04f, 0.03f);
            // queda do alto até o centro, com quique
            bool landed = false;
            const float Total = 0.75f;
            // t runs 0→1 over Total seconds of unscaled time, so a zero time scale does not freeze
            // the intro. The logo falls from y = 520 to 0 along EaseOutBounce; the squash window
            // 0.36–0.46 opens at the curve's first impact at t = 1/2.75 ≈ 0.364, and the pop sound
            // plays once on entering it.
            for (float t = 0f; t < 1f && !_skipBoot; t += Time.unscaledDeltaTime / Total)
            {
                float e = EaseOutBounce(t);
                rt.anchoredPosition = new Vector2(0f, Mathf.Lerp(520f, 0f, e));
                bool bouncing = t > 0.36f && t < 0.46f;
                rt.localScale = bouncing ? new Vector3(1.12f, 0.86f, 1f) : Vector3.one;
                if (bouncing && !landed) { landed = true; Sfx.Play("pop", 0.9f, 0.04f, 0.03f); }
                yield return null;
                // Hide may destroy the overlay mid-animation; the check after each frame ends the
                // coroutine instead of touching destroyed objects.
                if (_boot == null) yield break;
            }
            // Snaps to the exact end pose, which also covers a skip that left the logo mid-fall or
            // squashed.
            rt.anchoredPosition = Vector2.zero;
            rt.localScale = Vector3.one;

            // descanso com o logo inteiro e o slogan aparecendo
            if (!_skipBoot) Sfx.Play("fanfare", 0.6f, 0.04f, 0.03f);
            const float Hold = 1.3f;
            for (float t = 0f; t < Hold && !_skipBoot; t += Time.unscaledDeltaTime)
            {
                // Alpha is t × 2 clamped, so the slogan is fully visible after 0.5 s of the 1.3 s
                // hold.
                sub.color = new Color(0.6f, 1f, 0.55f, Mathf.Clamp01(t * 2f));
                yield return null;
                if (_boot == null) yield break;
            }

            // sumiço
            const float Fade = 0.45f;
            // This loop ignores _skipBoot, so even a skipped boot fades out over 0.45 s; Update
            // keeps treating presses as skips until _boot is cleared below.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / Fade)
            {
                group.alpha = 1f - t;
                yield return null;
                if (_boot == null) yield break;
            }
            Destroy(_boot);
            _boot = null;
        }

        // queda com micro-quique no final
        static float EaseOutBounce(float t)
        {
            // Four parabolic pieces of the usual bounce ease: the first rises as n·t² until t =
            // 1/d, the later ones are smaller arcs that each touch 1 at their ends. At t = 1, t
            // becomes 1 − 2.625/2.75 ≈ 0.04545, n·t² ≈ 0.015625, and adding 0.984375 gives exactly
            // 1.
            const float n = 7.5625f, d = 2.75f;
            if (t < 1f / d) return n * t * t;
            if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d; return n * t * t + 0.984375f;
        }

        /// <summary>
        /// Plays the select sound and a 0.22 s scale pop on the press banner, peaking at 1.18 at
        /// the middle of the sine, restores its Pulse, then opens the main menu.
        /// </summary>
        IEnumerator LeaveTitle()
        {
            _leavingTitle = true;
            Sfx.Play("select", 1f, 0.04f, 0.03f);
            // pequeno "pop" antes de trocar de tela
            var pulse = _pressBanner.GetComponent<Pulse>();
            // Pulse is switched off during the pop so only this loop sets the banner's scale.
            if (pulse != null) pulse.enabled = false;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.22f)
            {
                _pressBanner.transform.localScale = Vector3.one * (1f + 0.18f * Mathf.Sin(t * Mathf.PI));
                yield return null;
            }
            _pressBanner.transform.localScale = Vector3.one;
            if (pulse != null) pulse.enabled = true;
            ShowMainMenu();
        }

        // -------------------------------------------------------- menu principal

        void BuildMain()
        {
            _main = Screen("MainMenu");
            var box = Box(_main.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(380f, 300f));
            UiKit.TitleBar(box.transform, "MONSTERS PARTY");
            var nav = _main.GetComponent<MenuNav>();
            // Buttons join the navigation in the order they appear, top to bottom.
            nav.Add(Big(box.transform, "Festa Online", ShowOnline));
            nav.Add(Big(box.transform, "Opções", ShowOptions, UiKit.ButtonAlt));
            nav.Add(Big(box.transform, "Sair", () => Application.Quit(), UiKit.ButtonDanger));
            Hint(box.transform, "↑ ↓ navegar · Enter confirmar · Esc voltar");
            // Escape from the main menu returns to the title, where ShowTitle re-arms the leave
            // guard.
            nav.OnBack = ShowTitle;
        }

        public void ShowMainMenu() => Show(_main, "title", _stage.CamTitle);

        // ------------------------------------------------------ menu online

        void BuildOnline()
        {
            _online = Screen("Online");
            var box = Box(_online.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(380f, 300f));
            UiKit.TitleBar(box.transform, "FESTA ONLINE");
            var nav = _online.GetComponent<MenuNav>();
            // Each entry records the flow before the monster pick; ConfirmSeq reads it afterwards
            // to choose the next screen.
            nav.Add(Big(box.transform, "Criar sala", () => { _flow = "create"; ShowSelect(); }));
            nav.Add(Big(box.transform, "Entrar com código", () => { _flow = "join"; ShowSelect(); }, UiKit.ButtonAlt));
            nav.Add(Big(box.transform, "Voltar", ShowMainMenu, UiKit.ButtonDanger));
            Hint(box.transform, "Quem cria a sala escolhe cadeiras, turnos e tabuleiro.");
            nav.OnBack = ShowMainMenu;
        }

        void ShowOnline() => Show(_online, "title", _stage.CamTitle);

        // ------------------------------------------------------------ opções

        void BuildOptions()
        {
            _options = Screen("Options");
            var box = Box(_options.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -10f), new Vector2(520f, 420f));
            UiKit.TitleBar(box.transform, "OPÇÕES");
            var nav = _options.GetComponent<MenuNav>();
            // Two navigation columns, matching the minus/plus button pair of each row.
            nav.Columns = 2;

            Button Arrows(string label, out Text value, string minus, string plus,
                          UnityEngine.Events.UnityAction onMinus, UnityEngine.Events.UnityAction onPlus)
            {
                // Builds a label, minus button, value text and plus button row, registers both
                // buttons with nav left to right, and hands back the value text through the out
                // parameter so the caller can keep it in a field.
                var row = UiKit.Row(box.transform, 44f);
                var l = UiKit.Text(row.transform, label, 18, TextAnchor.MiddleLeft);
                l.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
                var b1 = UiKit.Button(row.transform, minus, onMinus, UiKit.ButtonAlt, 20, false);
                b1.gameObject.AddComponent<LayoutElement>().preferredWidth = 56f;
                value = UiKit.Text(row.transform, "", 18, TextAnchor.MiddleCenter);
                value.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var b2 = UiKit.Button(row.transform, plus, onPlus, UiKit.ButtonAlt, 20, false);
                b2.gameObject.AddComponent<LayoutElement>().preferredWidth = 56f;
                nav.Add(b1);
                nav.Add(b2);
                return b2;
            }

            // Each step moves the volume by 0.1; SetVolume rounds and clamps the result.
            Arrows("Volume", out _volText, "−", "+", () => SetVolume(Volume - 0.1f),
                                                      () => SetVolume(Volume + 0.1f));
            Arrows("Tela cheia", out _fullText, "Não", "Sim", () => SetFullscreen(false),
                                                              () => SetFullscreen(true));
            // Index steps wrap around in SetResolution, so ◄ on the first entry goes to the last.
            Arrows("Resolução", out _resText, "◄", "►", () => SetResolution(_resIndex - 1),
                                                          () => SetResolution(_resIndex + 1));

            // servidor próprio (IP informado na hora)
            var netRow = UiKit.Row(box.transform, 44f);
            var netLabel = UiKit.Text(netRow.transform, "Servidor", 18, TextAnchor.MiddleLeft);
            netLabel.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
            // The server field starts from NetClient.SavedUrl and writes NetClient.Url when
            // editing ends; its placeholder labels an empty field as the official server.
            _optUrl = UiKit.Input(netRow.transform, "oficial (vazio)", NetClient.SavedUrl, 16);
            _optUrl.onEndEdit.AddListener(v => NetClient.Url = v);

            var back = Big(box.transform, "Voltar", ShowMainMenu, UiKit.ButtonDanger, 24);
            // Added twice so the single back button fills both columns of its navigation row, like
            // the two-button rows above it.
            nav.Add(back);
            nav.Add(back);
            Hint(box.transform, "As opções são salvas na hora.");
            nav.OnBack = ShowMainMenu;
        }

        /// <summary>
        /// Saved volume in 0..1, or 0.8 when nothing has been stored.
        /// </summary>
        float Volume => PlayerPrefs.GetFloat("mp_volume", 0.8f);

        void SetVolume(float v)
        {
            // Rounded to tenths before clamping: 0.8 − 0.1 gives 0.7000001, which rounds to 0.7; 0
            // − 0.1 gives −0.1, which clamps to 0. ApplyOptions(false) then pushes it to the
            // AudioListener and the label.
            PlayerPrefs.SetFloat("mp_volume", Mathf.Clamp01(Mathf.Round(v * 10f) / 10f));
            ApplyOptions(false);
        }

        void SetFullscreen(bool on)
        {
            // Stores 1 or 0, then re-applies with screen changes so the window switches right away
            // at the saved resolution.
            PlayerPrefs.SetInt("mp_fullscreen", on ? 1 : 0);
            ApplyOptions(true);
        }

        /// <summary>
        /// Lists the display modes at least 1024 pixels wide, keeping one entry per width×height
        /// pair, so modes that differ only in refresh rate collapse to the first seen. If nothing
        /// qualifies, a single 1280×720 entry is returned, so callers can always index the list and
        /// the wrap arithmetic never divides by zero.
        /// </summary>
        static Resolution[] ResList()
        {
            var seen = new HashSet<string>();
            var list = new List<Resolution>();
            foreach (var r in UnityEngine.Screen.resolutions)
            {
                if (r.width < 1024) continue;
                string key = r.width + "x" + r.height;
                if (seen.Add(key)) list.Add(r);
            }
            if (list.Count == 0) list.Add(new Resolution { width = 1280, height = 720 });
            return list.ToArray();
        }

        void SetResolution(int index)
        {
            var list = ResList();
            // Wraps in both directions: with 3 entries, index −1 gives ((−1 % 3) + 3) % 3 = 2 and
            // index 3 gives 0.
            _resIndex = ((index % list.Length) + list.Length) % list.Length;
            // The size is saved as text in the same "WxH" form that ApplyOptions matches against.
            PlayerPrefs.SetString("mp_res", list[_resIndex].width + "x" + list[_resIndex].height);
            ApplyOptions(true);
        }

        /// <summary>
        /// Reads every option back from PlayerPrefs and refreshes the audio volume and the labels;
        /// the window is resized only when applyScreen is true.
        /// </summary>
        void ApplyOptions(bool applyScreen)
        {
            AudioListener.volume = Volume;
            // Shown as a whole percentage, so 0.7 reads 70%.
            if (_volText != null) _volText.text = Mathf.RoundToInt(Volume * 100f) + "%";

            // With no saved preference, the window's current fullscreen state is used.
            bool full = PlayerPrefs.GetInt("mp_fullscreen", UnityEngine.Screen.fullScreen ? 1 : 0) == 1;
            if (_fullText != null) _fullText.text = full ? "Sim" : "Não";

            var list = ResList();
            string saved = PlayerPrefs.GetString("mp_res", UnityEngine.Screen.width + "x" + UnityEngine.Screen.height);
            // The saved size, or the current window size when none is saved, is looked up in the
            // current mode list; a size no longer offered gives −1.
            _resIndex = Array.FindIndex(list, r => r.width + "x" + r.height == saved);
            if (_resIndex < 0) _resIndex = list.Length - 1;   // sem salvar: o máximo é o nativo
            if (_resText != null) _resText.text = $"{list[_resIndex].width} × {list[_resIndex].height}";

            if (applyScreen)
                UnityEngine.Screen.SetResolution(list[_resIndex].width, list[_resIndex].height, full);
        }

        /// <summary>
        /// Refreshes the labels from PlayerPrefs before the options screen is shown.
        /// </summary>
        void ShowOptions()
        {
            ApplyOptions(false);
            Show(_options, "title", _stage.CamTitle);
        }

        // ------------------------------------------------------ escolha de monstro

        readonly List<Button> _selButtons = new();

        /// <summary>
        /// Lays out the select screen: a title strip at the top and a card along the bottom with
        /// the large portrait, a text column and the portrait grid, leaving the stage in the middle
        /// visible.
        /// </summary>
        void BuildSelect()
        {
            _select = Screen("CharacterSelect");
            // faixa do topo com o título
            var top = UiKit.Panel(_select.transform, "Top", UiKit.PanelColor, true, "titlebar");
            UiKit.Place(top, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(520f, 44f));
            var title = UiKit.Text(top.transform, "ESCOLHA SEU MONSTRO", 22, TextAnchor.MiddleCenter, FontStyle.Bold);
            title.color = UiKit.Accent;
            UiKit.Rect(title.gameObject, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // cartão grande embaixo — não cobre o palco
            var box = UiKit.Panel(_select.transform, "Info", UiKit.PanelColor, true, "panel");
            UiKit.Place(box, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(900f, 170f));
            var hRow = UiKit.HList(box, 14f, 14);
            hRow.childForceExpandWidth = false;

            _selPortrait = UiKit.Icon(box.transform, "portrait_brasa_big", 120f, preserveAspect: false);

            var col = new GameObject("Col", typeof(RectTransform));
            col.transform.SetParent(box.transform, false);
            col.AddComponent<LayoutElement>().preferredWidth = 330f;
            UiKit.VList(col, 2f, 0);
            _selName = UiKit.Text(col.transform, "", 34, TextAnchor.MiddleLeft, FontStyle.Bold);
            UiKit.Size(_selName.gameObject, 44f);
            _selKind = UiKit.Text(col.transform, "", 18, TextAnchor.MiddleLeft);
            UiKit.Size(_selKind.gameObject, 26f);
            _selPhrase = UiKit.Text(col.transform, "", 16, TextAnchor.MiddleLeft, FontStyle.Italic);
            _selPhrase.color = new Color(1f, 1f, 1f, 0.8f);
            UiKit.Size(_selPhrase.gameObject, 30f);
            var diceRow = UiKit.Row(col.transform, 24f, 6f);
            var drLayout = diceRow.GetComponent<HorizontalLayoutGroup>();
            drLayout.childForceExpandWidth = false;
            drLayout.childAlignment = TextAnchor.MiddleLeft;
            UiKit.Icon(diceRow.transform, "dice_monster", 20f, preserveAspect: false);
            _selDice = UiKit.Text(diceRow.transform, "", 15, TextAnchor.MiddleLeft, FontStyle.Bold);
            _selDice.color = UiKit.Accent;
            _selDice.gameObject.AddComponent<LayoutElement>().preferredWidth = 290f;
            var hintRow = UiKit.Text(col.transform, "◄ ► escolher · Enter confirmar · Esc voltar", 13, TextAnchor.MiddleLeft);
            hintRow.color = new Color(1f, 1f, 1f, 0.55f);
            UiKit.Size(hintRow.gameObject, 18f);

            // grade 4x2 com as cabecinhas
            var grid = new GameObject("Grid", typeof(RectTransform));
            grid.transform.SetParent(box.transform, false);
            grid.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var gridLayout = grid.AddComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(70f, 70f);
            gridLayout.spacing = new Vector2(6f, 6f);
            gridLayout.childAlignment = TextAnchor.MiddleCenter;
            var nav = _select.GetComponent<MenuNav>();
            nav.Columns = 4;
            // One colored portrait button per monster in Monsters.All order, so a button's index
            // in _selButtons equals the monster's index; navigation uses 4 columns to match the
            // grid.
            for (int i = 0; i < Monsters.All.Length; i++)
            {
                // Copied per iteration so each click lambda keeps its own index rather than the
                // loop variable.
                int idx = i;
                var m = Monsters.All[i];
                ColorUtility.TryParseHtmlString(m.Color, out var c);
                var b = UiKit.Button(grid.transform, "", () => ConfirmSelect(idx), c, 12, false);
                var port = UiKit.Icon(b.transform, "portrait_" + m.Id + "_big", 58f, preserveAspect: false);
                UiKit.Rect(port.gameObject, Vector2.zero, Vector2.one,
                           new Vector2(6f, 6f), new Vector2(-6f, -6f));
                _selButtons.Add(b);
                nav.Add(b);
            }
            nav.OnBack = ShowOnline;
        }

        /// <summary>
        /// Shows the grid with the saved monster focused, falling back to the first one when the id
        /// is not found. The button list is handed to the MenuNav and the EventSystem selection is
        /// set before HighlightSelect, so Update finds focus and stage already in agreement.
        /// </summary>
        void ShowSelect()
        {
            Show(_select, "select", _stage.CamSelect);
            int idx = Array.FindIndex(Monsters.All, m => m.Id == _monster);
            if (idx < 0) idx = 0;
            _select.GetComponent<MenuNav>().SetItems(_selButtons);
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_selButtons[idx].gameObject);
            HighlightSelect(idx);
        }

        /// <summary>
        /// Makes monster idx current: stores its id, moves the stage selection and fills the card
        /// with portrait, colored name, kind, flavor phrase and the dice faces from Items.FacesFor
        /// joined with dots. A missing portrait is hidden with zero alpha. The hover sound plays on
        /// every call, which is why Update calls this only when the focused index changes.
        /// </summary>
        void HighlightSelect(int idx)
        {
            var m = Monsters.All[idx];
            _monster = m.Id;
            _stage.Select(idx);
            var sp = UiKit.Portrait(m.Id, true);
            _selPortrait.sprite = sp;
            _selPortrait.color = sp != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            _selName.text = m.Name;
            ColorUtility.TryParseHtmlString(m.Color, out var mc);
            _selName.color = mc;
            _selKind.text = m.Kind;
            _selPhrase.text = Phrases.TryGetValue(m.Id, out var p) ? p : "";
            _selDice.text = "Dado do monstro: " + string.Join(" · ", Items.FacesFor(m.Id));
            Sfx.Play("hover", 0.5f, 0.1f, 0.05f);
        }

        void ConfirmSelect(int idx)
        {
            // Ignored while a confirm sequence runs; otherwise highlights the clicked monster,
            // saves it as the preferred choice and starts the confirm sequence.
            if (_confirming) return;
            HighlightSelect(idx);
            PlayerPrefs.SetString("mp_monster", _monster);
            StartCoroutine(ConfirmSeq());
        }

        /// <summary>Monstro escolhido: confetes, tremida e a próxima tela.</summary>
        IEnumerator ConfirmSeq()
        {
            // Waits 0.9 s of scaled time for the stage's confirm effect and the camera shake, then
            // goes to setup for "create" and to join for any other flow.
            _confirming = true;
            Sfx.Play("select", 1f, 0.04f, 0.03f);
            Sfx.Play("confetti", 0.6f, 0.04f, 0.03f);
            _stage.Confirm();
            Game.Camera.Shake(0.14f, 0.3f);
            yield return new WaitForSeconds(0.9f);
            _confirming = false;
            if (_flow == "create") ShowSetup();
            else ShowJoin();
        }

        // ------------------------------------------------------ criar festa

        void BuildSetup()
        {
            // Setup screen: name, seat count with badges, turn count, bot level, the board card
            // and the start and back buttons, all navigated in two columns.
            _setup = Screen("PartySetup");
            var box = Box(_setup.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(640f, 580f));
            UiKit.TitleBar(box.transform, "CONFIGURAR A FESTA");
            var nav = _setup.GetComponent<MenuNav>();
            nav.Columns = 2;

            var nameRow = UiKit.Row(box.transform, 44f);
            var nl = UiKit.Text(nameRow.transform, "Seu nome", 18, TextAnchor.MiddleLeft);
            nl.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
            // Prefilled with the last name used, shared with the join screen through the same
            // mp_name key.
            _setupName = UiKit.Input(nameRow.transform, "Seu nome", PlayerPrefs.GetString("mp_name", ""), 20);

            // número de cadeiras (com bonecos 1P..8P embaixo)
            Button Arrows(string label, out Text value, UnityEngine.Events.UnityAction onMinus, UnityEngine.Events.UnityAction onPlus)
            {
                // Row builder for the setup screen: label, ◄, bold value text, ►; both arrow
                // buttons join nav in order and the value text comes back through the out
                // parameter.
                var row = UiKit.Row(box.transform, 44f);
                var l = UiKit.Text(row.transform, label, 18, TextAnchor.MiddleLeft);
                l.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
                var b1 = UiKit.Button(row.transform, "◄", onMinus, UiKit.ButtonAlt, 20, false);
                b1.gameObject.AddComponent<LayoutElement>().preferredWidth = 56f;
                value = UiKit.Text(row.transform, "", 20, TextAnchor.MiddleCenter, FontStyle.Bold);
                value.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var b2 = UiKit.Button(row.transform, "►", onPlus, UiKit.ButtonAlt, 20, false);
                b2.gameObject.AddComponent<LayoutElement>().preferredWidth = 56f;
                nav.Add(b1);
                nav.Add(b2);
                return b2;
            }
            // Seat arrows step by one and SetSeats clamps; the turn and CPU arrows pass a
            // direction and cycle through fixed lists.
            Arrows("Cadeiras", out _seatsText, () => SetSeats(_seats - 1), () => SetSeats(_seats + 1));
            _seatBadges = UiKit.Row(box.transform, 30f, 6f);
            var sbLayout = _seatBadges.GetComponent<HorizontalLayoutGroup>();
            sbLayout.childForceExpandWidth = false;
            sbLayout.childAlignment = TextAnchor.MiddleCenter;

            Arrows("Turnos", out _turnsText, () => SetTurns(-1), () => SetTurns(1));
            Arrows("CPU", out _botText, () => SetBotLevel(-1), () => SetBotLevel(1));

            // cartão do tabuleiro
            var boardRow = UiKit.Panel(box.transform, "BoardCard", UiKit.PanelColor, true, "frame_card");
            UiKit.Size(boardRow, 120f);
            var brLayout = UiKit.HList(boardRow, 12f, 10);
            brLayout.childForceExpandWidth = false;
            // The board card always shows the "swamp" board: its art, its name and its space count
            // taken from Boards.
            var art = UiKit.Icon(boardRow.transform, "board_swamp", 100f, preserveAspect: false);
            art.GetComponent<LayoutElement>().preferredWidth = 150f;
            art.GetComponent<LayoutElement>().minWidth = 150f;
            var boardCol = new GameObject("Col", typeof(RectTransform));
            boardCol.transform.SetParent(boardRow.transform, false);
            boardCol.AddComponent<LayoutElement>().flexibleWidth = 1f;
            UiKit.VList(boardCol, 2f, 0);
            var boardName = UiKit.Text(boardCol.transform, "Tabuleiro: " + Boards.Get("swamp").Name, 20, TextAnchor.MiddleLeft, FontStyle.Bold);
            boardName.color = UiKit.Accent;
            UiKit.Size(boardName.gameObject, 28f);
            UiKit.Size(UiKit.Text(boardCol.transform,
                $"{Boards.Get("swamp").Spaces.Count} casas · bifurcações, banco, chefe e eventos do pântano.\nCadeiras vazias viram bots.",
                14, TextAnchor.UpperLeft).gameObject, 60f);

            // Start and back each fill a whole two-column row by being added twice.
            var start = Big(box.transform, "Começar a festa", StartParty);
            var back = Big(box.transform, "Voltar", ShowSelect, UiKit.ButtonDanger, 24);
            nav.Add(start);
            nav.Add(start);
            nav.Add(back);
            nav.Add(back);
            nav.OnBack = ShowSelect;
            // These calls fill the value labels and badges from the loaded preferences;
            // SetTurns(0) and SetBotLevel(0) step by zero, which still snaps an unknown saved
            // value onto a valid entry.
            SetSeats(_seats);
            SetTurns(0);
            SetBotLevel(0);
        }

        void SetSeats(int n)
        {
            // Clamps to 2..Rules.MaxPlayers and saves it before the labels and badges are rebuilt.
            _seats = Mathf.Clamp(n, 2, Rules.MaxPlayers);
            PlayerPrefs.SetInt("mp_seats", _seats);
            _seatsText.text = _seats + " cadeiras";
            // bonecos 1P..{n}; só o 1P aceso
            if (_seatBadges == null) return;
            // Destroy takes effect at the end of the frame, so for that frame the old badges sit
            // beside the new ones.
            foreach (Transform t in _seatBadges.transform) Destroy(t.gameObject);
            for (int i = 0; i < _seats; i++)
            {
                // One p1..pN badge per seat; only the first stays at full opacity, the others are
                // drawn at 55%.
                var img = UiKit.Icon(_seatBadges.transform, "badge_p" + (i + 1), 44f, preserveAspect: false);
                img.rectTransform.sizeDelta = new Vector2(48f, 28f);
                var le = img.GetComponent<LayoutElement>();
                le.preferredWidth = 48f;
                le.preferredHeight = 28f;
                if (i > 0) img.color = new Color(1f, 1f, 1f, 0.55f);
            }
            var extra = UiKit.Text(_seatBadges.transform, "vazias = CPU", 13, TextAnchor.MiddleLeft);
            extra.color = new Color(1f, 1f, 1f, 0.55f);
            extra.gameObject.AddComponent<LayoutElement>().preferredWidth = 100f;
        }

        void SetBotLevel(int dir)
        {
            // Cycles through BotLevels.All by dir with wrap-around; a current level not in the
            // list counts as index 1 before the step. With a list of 3, index 0 and dir −1 give
            // ((0 − 1) % 3 + 3) % 3 = 2. The result is saved and shown through BotLevels.Label.
            int i = Array.IndexOf(BotLevels.All, _botLevel);
            if (i < 0) i = 1;
            i = ((i + dir) % BotLevels.All.Length + BotLevels.All.Length) % BotLevels.All.Length;
            _botLevel = BotLevels.All[i];
            PlayerPrefs.SetString("mp_bots", _botLevel);
            _botText.text = "Bots: " + BotLevels.Label(_botLevel);
        }

        /// <summary>
        /// Only these turn counts can be picked; ► on 20 wraps to 10.
        /// </summary>
        static readonly int[] TurnChoices = { 10, 15, 20 };

        void SetTurns(int dir)
        {
            // A turn count not in TurnChoices resets to index 0 before the step, so dir 0 on a
            // saved 12 yields 10 and dir 1 yields 15.
            int i = Array.IndexOf(TurnChoices, _turns);
            if (i < 0) i = 0;
            i = ((i + dir) % TurnChoices.Length + TurnChoices.Length) % TurnChoices.Length;
            _turns = TurnChoices[i];
            PlayerPrefs.SetInt("mp_turns", _turns);
            _turnsText.text = _turns + " turnos";
        }

        /// <summary>
        /// Server address read at request time, so an edit on the options screen applies to the
        /// next create or join.
        /// </summary>
        string Url() => NetClient.Url;
        string Name(InputField f)
        {
            // Trimmed name from a field; when blank, the chosen monster's name is used, or
            // "Monstro" if that id is unknown. The result is saved as the default for both name
            // fields.
            string n = f.text.Trim();
            if (n.Length == 0) n = Monsters.Find(_monster)?.Name ?? "Monstro";
            PlayerPrefs.SetString("mp_name", n);
            return n;
        }

        void ShowSetup() => Show(_setup, "select", _stage.CamSelect);

        void StartParty()
        {
            // The status text is set before sending so it is already in place when the lobby
            // appears; ShowLobby clears it on each room update. Name, monster, server, seats,
            // turns and bot level all go to CreateRoom.
            _lobbyStatus.text = "Conectando…";
            Game.CreateRoom(Name(_setupName), _monster, Url(), _seats, _turns, _botLevel);
        }

        // ------------------------------------------------------ entrar

        void BuildJoin()
        {
            _join = Screen("JoinCode");
            var box = Box(_join.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(520f, 330f));
            UiKit.TitleBar(box.transform, "ENTRAR COM CÓDIGO");
            var nav = _join.GetComponent<MenuNav>();

            var nameRow = UiKit.Row(box.transform, 44f);
            var nl = UiKit.Text(nameRow.transform, "Seu nome", 18, TextAnchor.MiddleLeft);
            nl.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
            _joinName = UiKit.Input(nameRow.transform, "Seu nome", PlayerPrefs.GetString("mp_name", ""), 20);

            var codeRow = UiKit.Row(box.transform, 56f);
            var cl = UiKit.Text(codeRow.transform, "Código", 18, TextAnchor.MiddleLeft);
            cl.gameObject.AddComponent<LayoutElement>().preferredWidth = 150f;
            _joinCode = UiKit.Input(codeRow.transform, "ABCD", "", 30);
            // characterLimit caps the field at four characters and the listener upper-cases typed
            // text; setting text fires the listener again, but the value is then unchanged, so it
            // stops after one round.
            _joinCode.characterLimit = 4;
            _joinCode.onValueChanged.AddListener(v =>
            {
                string upper = v.ToUpperInvariant();
                if (upper != v) _joinCode.text = upper;
            });

            var go = Big(box.transform, "Entrar", JoinParty, UiKit.ButtonAlt);
            var back = Big(box.transform, "Voltar", ShowSelect, UiKit.ButtonDanger);
            nav.Add(go);
            nav.Add(back);
            Hint(box.transform, "Peça o código de 4 letras para quem criou a sala.");
            nav.OnBack = ShowSelect;
        }

        void ShowJoin()
        {
            // Puts focus straight into the code field and activates it so typing can begin without
            // a click.
            Show(_join, "select", _stage.CamSelect);
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(_joinCode.gameObject);
                _joinCode.ActivateInputField();
            }
        }

        void JoinParty()
        {
            // Trimmed and upper-cased; anything shorter than four characters, such as " AB " after
            // trimming, gets a toast instead of a request, so only four-character codes are sent.
            string code = _joinCode.text.Trim().ToUpperInvariant();
            if (code.Length < 4)
            {
                Ui.ShowToast("Digite o código de 4 letras da sala.", "icon_warn");
                return;
            }
            _lobbyStatus.text = "Conectando…";
            Game.JoinRoom(code, Name(_joinName), _monster, Url());
        }

        // ------------------------------------------------------ sala de espera

        void BuildLobby()
        {
            // Lobby screen: the room code header, a summary line, a status line, the seat card on
            // the left and the ready/start/leave bar at the bottom.
            _lobby = Screen("Lobby");
            var top = UiKit.Panel(_lobby.transform, "Top", UiKit.PanelColor, true, "titlebar");
            UiKit.Place(top, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(560f, 64f));
            _lobbyTitle = UiKit.Text(top.transform, "SALA  ----", 34, TextAnchor.MiddleCenter, FontStyle.Bold);
            _lobbyTitle.color = UiKit.Accent;
            UiKit.Rect(_lobbyTitle.gameObject, Vector2.zero, Vector2.one,
                       Vector2.zero, Vector2.zero);

            _lobbyHint = UiKit.Text(_lobby.transform, "", 16, TextAnchor.MiddleCenter);
            UiKit.Place(_lobbyHint.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(700f, 24f));

            _lobbyStatus = UiKit.Text(_lobby.transform, "", 15, TextAnchor.MiddleCenter);
            _lobbyStatus.color = UiKit.Accent;
            UiKit.Place(_lobbyStatus.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 86f), new Vector2(700f, 22f));

            // cartão translúcido à esquerda com o palco 3D aparecendo à direita
            _lobbySeats = UiKit.Panel(_lobby.transform, "Seats", UiKit.PanelColor, true, "panel");
            // Left-hand seat card; ShowLobby resizes it and rebuilds its rows on every update.
            UiKit.Place(_lobbySeats, new Vector2(0f, 0.5f), new Vector2(14f, 10f), new Vector2(290f, 360f));
            UiKit.VList(_lobbySeats, 3f, 10);

            var bar = UiKit.Panel(_lobby.transform, "Bar", UiKit.PanelColor, true, "panel");
            UiKit.Place(bar, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(760f, 70f));
            UiKit.HList(bar, 10f, 10);
            var nav = _lobby.GetComponent<MenuNav>();
            _lobbyReady = UiKit.Button(bar.transform, "Pronto", ToggleReady, UiKit.ButtonAlt, 20, false);
            // Start is built for everyone, but ShowLobby shows it only to the host.
            _lobbyStart = UiKit.Button(bar.transform, "Iniciar partida", () => Game.StartGame(), UiKit.ButtonColor, 20, true);
            var exit = UiKit.Button(bar.transform, "Sair", () => Game.LeaveRoom(), UiKit.ButtonDanger, 20, false);
            nav.Add(_lobbyReady);
            nav.Add(_lobbyStart);
            nav.Add(exit);
            // Escape leaves the room, the same as the Sair button.
            nav.OnBack = () => Game.LeaveRoom();
        }

        void ToggleReady()
        {
            // Flips the local flag, sends it and relabels the button at once; the next room update
            // through ShowLobby replaces both with the server's value.
            _ready = !_ready;
            Game.SetReady(_ready);
            _lobbyReady.GetComponentInChildren<Text>().text = _ready ? "Pronto ✓" : "Pronto";
        }

        public void ShowLobby(RoomStatePayload room, string myId)
        {
            // Called for every room update. Screen, stage mode and camera change only when the
            // lobby is not already active, so later updates don't refocus the menu or reset the
            // ready flag; the rest of the method rebuilds the card, hint and host button from the
            // payload each time.
            if (!_lobby.activeSelf)
            {
                Show(_lobby, "lobby", _stage.CamLobby);
                _ready = false;
                _lobbyReady.GetComponentInChildren<Text>().text = "Pronto";
            }
            _room = room;
            _lobbyTitle.text = "SALA  " + room.Code;
            bool host = room.HostId == myId;
            // Rows cover at least room.Seats and stretch if more players are present than seats; 4
            // seats and 3 players give 4 rows, the last one shown as "livre".
            int seats = Mathf.Max(room.Seats, room.Players.Count);
            int ready = room.Players.Count(p => p.Ready);
            _lobbyHint.text = $"{room.Players.Count}/{seats} cadeiras · {room.MaxTurns} turnos · bots {BotLevels.Label(room.BotLevel).ToLowerInvariant()} · {ready} prontos"
                              + (host ? "" : " · esperando o host iniciar");

            // Old rows are destroyed and the card height set to 64 plus 36 per seat, so 4 seats
            // give 208 units.
            foreach (Transform child in _lobbySeats.transform) Destroy(child.gameObject);
            ((RectTransform)_lobbySeats.transform).sizeDelta =
                new Vector2(290f, 64f + seats * 36f);
            UiKit.TitleBar(_lobbySeats.transform, "CADEIRAS", 28f, 15);
            for (int seat = 0; seat < seats; seat++)
            {
                // Players fill seats in list order; rows past the player count are empty seats.
                var p = seat < room.Players.Count ? room.Players[seat] : null;
                var line = UiKit.Row(_lobbySeats.transform, 30f, 6f);
                var layout = line.GetComponent<HorizontalLayoutGroup>();
                layout.childForceExpandWidth = false;
                layout.childAlignment = TextAnchor.MiddleLeft;
                var token = UiKit.Icon(line.transform, "badge_p" + (seat + 1), 40f, preserveAspect: false);
                token.GetComponent<LayoutElement>().preferredHeight = 24f;
                if (p != null && UiKit.Portrait(p.Monster, false) != null)
                    UiKit.Icon(line.transform, "portrait_" + p.Monster, 26f, preserveAspect: false);
                // The local player's line gets a small "(você)" tag through rich-text size markup.
                var name = UiKit.Text(line.transform, p != null ? p.Name + (p.Id == myId ? " <size=12>(você)</size>" : "") : "livre",
                                     16, TextAnchor.MiddleLeft);
                name.color = p != null ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // Status icon: the CPU badge for empty or bot seats, a star for ready humans, and
                // a dimmed die for humans not yet ready.
                var status = UiKit.Icon(line.transform, p == null || p.IsBot ? "badge_cpu"
                                        : p.Ready ? "icon_star" : "icon_dice",
                                        p == null || p.IsBot ? 40f : 20f, preserveAspect: false);
                status.GetComponent<LayoutElement>().preferredHeight = 24f;
                if (p != null && !p.IsBot && !p.Ready) status.color = new Color(1f, 1f, 1f, 0.35f);
            }
            _lobbyStatus.text = "";
            _lobbyStart.gameObject.SetActive(host);

            // estado de pronto vindo do servidor
            var me = room.Players.FirstOrDefault(p => p.Id == myId);
            // When this player is in the list, the server's ready flag replaces the local toggle.
            if (me != null)
            {
                _ready = me.Ready;
                _lobbyReady.GetComponentInChildren<Text>().text = _ready ? "Pronto ✓" : "Pronto";
            }
            // palco 3D do lobby
            _stage.ShowLobby(room, myId);
        }

        // ----------------------------------------------- legenda, ordem e banners

        void BuildOverlay()
        {
            // Builds the overlay root after every screen, so it draws above them, with three
            // hidden parts: the bottom caption, the right-hand turn-order card and the top turn
            // banner. Each stays inactive until Caption, ShowOrder or BannerCo turns it on.
            _overlay = new GameObject("Overlay", typeof(RectTransform));
            _overlay.transform.SetParent(_root, false);
            UiKit.Rect(_overlay, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // legenda das cenas (embaixo, fora do caminho dos jogadores)
            _overlayCaptionBox = UiKit.Panel(_overlay.transform, "Caption", UiKit.PanelColor, true, "titlebar");
            UiKit.Place(_overlayCaptionBox, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(640f, 64f));
            _overlayCaption = UiKit.Text(_overlayCaptionBox.transform, "", 30, TextAnchor.MiddleCenter, FontStyle.Bold);
            _overlayCaption.color = UiKit.Accent;
            UiKit.Rect(_overlayCaption.gameObject, Vector2.zero, Vector2.one,
                       Vector2.zero, Vector2.zero);
            UiKit.Appear(_overlayCaptionBox);
            _overlayCaptionBox.SetActive(false);

            // ordem dos turnos (cartão na lateral direita)
            _overlayOrder = UiKit.Panel(_overlay.transform, "Order", UiKit.PanelColor, true, "panel");
            UiKit.Place(_overlayOrder, new Vector2(1f, 0.5f), new Vector2(-24f, 70f), new Vector2(480f, 280f));
            UiKit.VList(_overlayOrder, 8f, 16);
            UiKit.Appear(_overlayOrder);
            _overlayOrder.SetActive(false);

            // banners de turno
            _bannerBox = UiKit.Panel(_overlay.transform, "Banner", UiKit.PanelColor, true, "titlebar");
            // The banner's home is 200 units below the top edge; BannerCo slides it between 140
            // above the anchor and this spot.
            UiKit.Place(_bannerBox, new Vector2(0.5f, 1f), new Vector2(0f, -200f), new Vector2(520f, 76f));
            UiKit.VList(_bannerBox, 0f, 6);
            _bannerText = UiKit.Text(_bannerBox.transform, "", 30, TextAnchor.MiddleCenter, FontStyle.Bold);
            _bannerText.color = UiKit.Accent;
            UiKit.Size(_bannerText.gameObject, 36f);
            _bannerSub = UiKit.Text(_bannerBox.transform, "", 16, TextAnchor.MiddleCenter);
            UiKit.Size(_bannerSub.gameObject, 22f);
            UiKit.Appear(_bannerBox);
            _bannerBox.SetActive(false);
        }

        /// <summary>Anota a rolagem de abertura e refresca a ordem se ela estiver na tela.</summary>
        public void NoteOrderRoll(string playerId, int value)
        {
            // Null ids are ignored and a repeated id replaces the earlier roll. While Blocking,
            // nothing is redrawn; Intro shows the order with every roll collected so far once the
            // opening ends.
            if (playerId == null) return;
            _orderRolls[playerId] = value;
            if (!Blocking && Game.Snapshot != null) ShowOrder(Game.Snapshot);
        }

        // --------------------------------------------------------- abertura

        public void BeginGame(GameSnapshot s)
        {
            // Clears menu state and the per-game turn bookkeeping before the opening, so turn
            // dedupe and rolls from an earlier game don't carry over.
            Hide();
            _lastTurn = -1;
            _pendingTurn = -1;
            _orderRolls.Clear();
            StartCoroutine(Intro(s));
        }

        /// <summary>
        /// A câmera sobrevoa o tabuleiro, visita a loja e a alavanca, gira em volta da estrela,
        /// mostra a ordem dos turnos e depois solta os jogadores.
        /// </summary>
        IEnumerator Intro(GameSnapshot s)
        {
            // Blocking stays true from here until after the start banner, and the HUD stays hidden
            // for the same span.
            Blocking = true;
            Ui.SetHudVisible(false);
            var board = Game.Board;
            var def = board.Board;

            // limites do tabuleiro para enquadrar o voo
            Vector3 lo = new Vector3(float.MaxValue, 0, float.MaxValue);
            Vector3 hi = new Vector3(float.MinValue, 0, float.MinValue);
            foreach (var sp in def.Spaces)
            {
                var p = board.TilePosition(sp.Id);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            Vector3 center = (lo + hi) * 0.5f;

            // voo panorâmico de um canto ao outro
            var tour = new GameObject("Cam_Tour").transform;
            Game.Camera.Anchor = tour;
            Game.Camera.AnchorSmooth = 3f;
            // The flight runs from beyond the high-x, low-z corner to beyond the low-x, high-z
            // corner, crossing the board diagonally while looking just above its center.
            Vector3 flyFrom = new Vector3(hi.x + 14f, 16f, lo.z - 16f);
            Vector3 flyTo = new Vector3(lo.x - 14f, 14f, hi.z + 6f);
            tour.position = flyFrom;
            tour.rotation = Quaternion.LookRotation(center - flyFrom);
            Game.Camera.SnapToAnchor();
            Caption(def.Name);
            // Five seconds with SmoothStep easing; unlike the menu animations this follows
            // Time.deltaTime, so it slows with the time scale.
            float t = 0f;
            while (t < 5f)
            {
                t += Time.deltaTime;
                Vector3 p = Vector3.Lerp(flyFrom, flyTo, Mathf.SmoothStep(0f, 1f, t / 5f));
                tour.position = p;
                tour.rotation = Quaternion.LookRotation(center + Vector3.up * 0.5f - p);
                yield return null;
            }

            // pontos principais: loja e alavanca da ponte
            var shop = def.Spaces.FirstOrDefault(sp => sp.Type == SpaceType.Shop);
            var lever = def.Spaces.FirstOrDefault(sp => sp.Type == SpaceType.Lever);
            if (shop != null)
                yield return Visit(tour, board.TilePosition(shop.Id), center, "Loja do Corvo: dados especiais e itens", "coin");
            if (lever != null)
                yield return Visit(tour, board.TilePosition(lever.Id), center, "Alavanca: abre e fecha a ponte!", "event");

            // volta em torno da estrela
            var star = board.StarMarker != null ? board.StarMarker.position
                                                : board.TilePosition(s.StarSpaceId);
            // Horizontal direction from the star toward the board center, or forward when the star
            // lies within 0.1 of the center.
            Vector3 toCenter = center - star;
            toCenter.y = 0f;
            toCenter = toCenter.sqrMagnitude > 0.01f ? toCenter.normalized : Vector3.forward;
            Caption("A estrela está aqui!");
            Sfx.Play("star", 0.8f, 0.04f, 0.03f);
            t = 0f;
            // Over 2.8 s the camera swings from −35° to +20° around the star while closing in from
            // distance 8 and height 7 to 4.6 and 3.4.
            while (t < 2.8f)
            {
                t += Time.deltaTime;
                float e = Mathf.SmoothStep(0f, 1f, t / 2.8f);
                Vector3 dir = Quaternion.Euler(0f, Mathf.Lerp(-35f, 20f, e), 0f) * toCenter;
                Vector3 p = star + dir * Mathf.Lerp(8f, 4.6f, e) + Vector3.up * Mathf.Lerp(7f, 3.4f, e);
                tour.position = p;
                tour.rotation = Quaternion.LookRotation(star + Vector3.up * 0.2f - p);
                yield return null;
            }
            // A short pause on the star before its caption is hidden.
            yield return new WaitForSeconds(0.6f);
            _overlayCaptionBox.SetActive(false);

            // o banner "COMEÇAR A FESTA!" fecha a abertura
            yield return StartPartyBanner();

            // Control returns to the normal camera at its regular smoothing, and the temporary
            // tour transform is destroyed.
            Game.Camera.Anchor = null;
            Game.Camera.AnchorSmooth = 5f;
            Destroy(tour.gameObject);
            Ui.SetHudVisible(true);
            Blocking = false;

            // ordem dos turnos
            if (_orderRolls.Count > 0 || Game.Snapshot != null)
            {
                Caption("Ordem dos turnos");
                // Prefers the newest snapshot, falling back to the one BeginGame received.
                ShowOrder(Game.Snapshot ?? s);
                // The card stays 3.4 s before both caption and card are hidden.
                yield return new WaitForSeconds(3.4f);
                _overlayCaptionBox.SetActive(false);
                _overlayOrder.SetActive(false);
            }

            // minigame em andamento
            if (Game.Snapshot?.Minigame != null)
                Ui.ShowMinigame(Game.Snapshot.Minigame, Game.Snapshot, Game.MyId);

            // banner do turno que veio durante a abertura
            if (_pendingTurn > 0)
            {
                // Only the latest turn received during the opening is shown, and the pending slot
                // is cleared first.
                int turn = _pendingTurn, maxT = _pendingMax;
                _pendingTurn = -1;
                ShowTurnBanner(turn, maxT);
            }
        }

        /// <summary>Voo até um espaço do tabuleiro e espera.</summary>
        IEnumerator Visit(Transform tour, Vector3 target, Vector3 center, string caption, string sfx)
        {
            // Flies 1.4 s from the current pose to a point 6 units out from the target toward the
            // board center and 5.5 up, arcing up to 4 extra units mid-flight through sin(e·π).
            // Rotation eases 15% per frame toward the target.
            Vector3 outward = center - target;
            outward.y = 0;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            Vector3 from = tour.position;
            Vector3 to = target + outward * 6f + Vector3.up * 5.5f;
            Caption(caption);
            Sfx.Play(sfx, 0.7f, 0.04f, 0.03f);
            for (float t = 0f; t < 1f; t += Time.deltaTime / 1.4f)
            {
                float e = Mathf.SmoothStep(0f, 1f, t);
                Vector3 p = Vector3.Lerp(from, to, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 4f;
                tour.position = p;
                tour.rotation = Quaternion.Slerp(tour.rotation,
                    Quaternion.LookRotation(target + Vector3.up * 0.4f - p), 0.15f);
                yield return null;
            }
            // Holds for 1.3 s while the view keeps easing onto the target.
            for (float t = 0f; t < 1.3f; t += Time.deltaTime)
            {
                tour.rotation = Quaternion.Slerp(tour.rotation,
                    Quaternion.LookRotation(target + Vector3.up * 0.4f - tour.position), 0.15f);
                yield return null;
            }
        }

        /// <summary>Banner grande "COMEÇAR A FESTA!" animado.</summary>
        IEnumerator StartPartyBanner()
        {
            // Center-screen banner built on the overlay for the end of the opening; it is
            // destroyed when its animation finishes.
            var box = UiKit.Panel(_overlay.transform, "StartParty", UiKit.PanelColor, true, "panel_slime");
            box.GetComponent<Image>().color = Color.white;
            UiKit.Place(box, new Vector2(0.5f, 0.5f), new Vector2(0f, 40f), new Vector2(680f, 120f));
            var txt = UiKit.Text(box.transform, "COMEÇAR A FESTA!", 50, TextAnchor.MiddleCenter, FontStyle.Bold);
            txt.color = UiKit.Accent;
            UiKit.Rect(txt.gameObject, Vector2.zero, Vector2.one, new Vector2(0f, 0f), new Vector2(0f, -10f));
            var sh = txt.gameObject.AddComponent<Shadow>();
            sh.effectDistance = new Vector2(3, -3);
            sh.effectColor = new Color(0.1f, 0.03f, 0.15f, 0.9f);

            var rt = (RectTransform)box.transform;
            Sfx.Play("go", 1f, 0.04f, 0.03f);
            Sfx.Play("fanfare", 0.7f, 0.04f, 0.03f);

            // entra esmagado e estica com elástico
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.75f)
            {
                // Width follows the elastic curve at t while height runs 15% ahead, so the box
                // starts squashed and overshoots in both directions before settling at 1.
                float e = EaseOutElastic(t);
                rt.localScale = new Vector3(e, EaseOutElastic(Mathf.Clamp01(t * 1.15f)), 1f);
                yield return null;
            }
            rt.localScale = Vector3.one;
            // Held 1.1 s, then thrown 600 units upward in 0.3 s with quadratic acceleration and
            // destroyed.
            yield return new WaitForSeconds(1.1f);
            Vector2 from = rt.anchoredPosition;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.3f)
            {
                rt.anchoredPosition = from + new Vector2(0f, 600f * t * t);
                yield return null;
            }
            Destroy(box);
        }

        static float EaseOutElastic(float t)
        {
            // Values outside 0..1 return the end values, so the final frame lands exactly on 0 or
            // 1.
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // This is 0 at t=0 and 1 at t=1, with decaying overshoots above 1.
            return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * (2f * Mathf.PI / 3f)) + 1f;
        }

        void Caption(string text)
        {
            // Cycles the box off and on so every new caption re-enters the enabled state, even
            // when the box was already showing.
            _overlayCaptionBox.SetActive(false);
            _overlayCaption.text = text;
            _overlayCaptionBox.SetActive(true);
        }

        void ShowOrder(GameSnapshot s)
        {
            // Rebuilds the card from scratch while it is hidden: players sorted by their Order
            // field, each with a rank, a portrait if one exists, the name and, when a roll is
            // known, the die face and value.
            foreach (Transform t in _overlayOrder.transform) Destroy(t.gameObject);
            _overlayOrder.SetActive(false);
            UiKit.TitleBar(_overlayOrder.transform, "ORDEM DOS TURNOS", 34f, 18);
            var list = s.Players.OrderBy(p => p.Order).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                var line = UiKit.Row(_overlayOrder.transform, 40f, 10f);
                var layout = line.GetComponent<HorizontalLayoutGroup>();
                layout.childForceExpandWidth = false;
                layout.childAlignment = TextAnchor.MiddleLeft;
                var pos = UiKit.Text(line.transform, (i + 1) + "º", 24, TextAnchor.MiddleCenter, FontStyle.Bold);
                pos.color = UiKit.Accent;
                pos.gameObject.AddComponent<LayoutElement>().preferredWidth = 50f;
                if (UiKit.Portrait(p.Monster, false) != null) UiKit.Icon(line.transform, "portrait_" + p.Monster, 34f, preserveAspect: false);
                var name = UiKit.Text(line.transform, p.Name, 20, TextAnchor.MiddleLeft);
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                if (_orderRolls.TryGetValue(p.Id, out int roll))
                {
                    // face sorteada e o número rolado
                    var faces = UiKit.Frames("dice_sheet_6x16x16");
                    // The face array is indexed by roll − 1, so a roll outside 1..face count shows
                    // only the text.
                    if (roll >= 1 && roll <= faces.Length)
                    {
                        var face = UiKit.Icon(line.transform, "icon_dice", 28f, preserveAspect: false);
                        face.sprite = faces[roll - 1];
                        face.color = Color.white;
                    }
                    var num = UiKit.Text(line.transform, "rolou " + roll, 16, TextAnchor.MiddleRight);
                    num.gameObject.AddComponent<LayoutElement>().preferredWidth = 90f;
                }
            }
            _overlayOrder.SetActive(true);
        }

        public void OnTurn(int turn, int maxTurns)
        {
            // A turn can arrive twice, so a repeat of the last turn is dropped.
            if (turn == _lastTurn) return;       // vindo do snapshot e do evento
            _lastTurn = turn;
            // During the opening the turn is stored for Intro to show; otherwise the banner plays
            // now.
            if (Blocking) { _pendingTurn = turn; _pendingMax = maxTurns; return; }
            ShowTurnBanner(turn, maxTurns);
        }

        void ShowTurnBanner(int turn, int maxTurns)
        {
            // From turn 2 on, a leftover order card and caption are hidden; on turn 1 they may
            // still be showing from the opening.
            if (turn > 1)
            {
                // some a ordem dos turnos e a legenda
                _overlayOrder.SetActive(false);
                _overlayCaptionBox.SetActive(false);
            }
            // Stops a banner still running so only one sequence drives the banner box.
            if (_bannerCo != null) StopCoroutine(_bannerCo);
            _bannerCo = StartCoroutine(BannerSeq(turn, maxTurns));
        }

        IEnumerator BannerSeq(int turn, int maxTurns)
        {
            // With maxTurns 20 and a LastTurnsDoubled of 5, turns 16–19 get the double-coins
            // subtitle, turn 16 also gets the second banner, and turn 20 announces the last turn.
            bool firstOfLastTurns = turn == maxTurns - Rules.LastTurnsDoubled + 1;
            yield return BannerCo($"TURNO {turn} / {maxTurns}",
                turn == maxTurns ? "Último turno!"
                : turn > maxTurns - Rules.LastTurnsDoubled ? "Moedas em dobro nas casas!" : "",
                1.8f);
            // últimos turnos: segundo banner avisando as casas dobradas
            if (firstOfLastTurns)
                yield return BannerCo("ÚLTIMOS 5 TURNOS!", "As casas azuis e vermelhas valem o dobro.", 2.4f);
            _bannerCo = null;
        }

        /// <summary>Banner no topo: entra rápido com um spring, respira alguns segundos e sai.</summary>
        public void Banner(string text, string sub, float seconds = 1.8f)
        {
            // Any running banner, including a turn banner sequence, is stopped before this one
            // starts.
            if (_bannerCo != null) StopCoroutine(_bannerCo);
            _bannerCo = StartCoroutine(BannerCo(text, sub, seconds));
        }

        IEnumerator BannerCo(string text, string sub, float seconds)
        {
            _bannerBox.SetActive(false);
            _bannerText.text = text;
            _bannerSub.text = sub;
            // The subtitle line is hidden when sub is null or empty.
            _bannerSub.gameObject.SetActive(!string.IsNullOrEmpty(sub));
            _bannerBox.SetActive(true);
            var rt = _bannerBox.GetComponent<RectTransform>();
            Vector2 home = new Vector2(0f, -200f);
            Vector2 above = new Vector2(0f, 140f);
            Sfx.Play("whoosh", 1f, 0.04f, 0.03f);
            // Slides in over 0.32 s with EaseOutBack: at t = 0.7 the curve is about 1.08, so the
            // box dips about 27 units below home (140 + 1.08 × −340 ≈ −227) before settling.
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.32f)
            {
                rt.anchoredPosition = Vector2.LerpUnclamped(above, home, EaseOutBack(t));
                yield return null;
            }
            rt.anchoredPosition = home;
            // The hold uses scaled time, while the slides use unscaled time.
            yield return new WaitForSeconds(seconds);
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.2f)
            {
                rt.anchoredPosition = Vector2.Lerp(home, above, t * t);
                yield return null;
            }
            _bannerBox.SetActive(false);
            // Reset to home while hidden so the next run starts from a known spot.
            rt.anchoredPosition = home;
        }

        static float EaseOutBack(float t)
        {
            // Clamped to 0..1; f(0) = 1 − 2.70158 + 1.70158 = 0 and f(1) = 1, with a peak above 1
            // in between that makes the overshoot.
            t = Mathf.Clamp01(t);
            const float s = 1.70158f;
            return 1f + (s + 1f) * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
        }

        /// <summary>Mostra um splash agora, sem bloquear quem chama.</summary>
        public void Splash(string sprite, float seconds = 1.2f)
        {
            // Unknown sprite names are ignored. Several splashes can run at once, and each handle
            // is kept for ClearSplashes.
            var sp = UiKit.Sprite(sprite);
            if (sp == null) return;
            _splashes.Add(StartCoroutine(SplashCo(sp, seconds)));
        }

        /// <summary>Some com todos os splashes na tela.</summary>
        public void ClearSplashes()
        {
            // Coroutines are stopped first, so none creates or touches an object after the destroy
            // pass; a splash still waiting on the banner never creates its object.
            foreach (var co in _splashes) if (co != null) StopCoroutine(co);
            foreach (var g in _splashGos) if (g != null) Destroy(g);
            _splashes.Clear();
            _splashGos.Clear();
        }

        IEnumerator SplashCo(Sprite sp, float seconds)
        {
            // espera o banner sair (até 3s)
            float wait = 0f;
            // Waits while the banner is visible, up to 3 s of unscaled time, so the two don't
            // overlap; after that the splash shows anyway.
            while (wait < 3f && _bannerBox != null && _bannerBox.activeSelf)
            {
                yield return null;
                wait += Time.unscaledDeltaTime;
            }
            var go = new GameObject("Splash", typeof(RectTransform), typeof(Image));
            _splashGos.Add(go);
            go.transform.SetParent(_overlay.transform, false);
            var img = go.GetComponent<Image>();
            img.sprite = sp;
            img.raycastTarget = false;
            img.preserveAspect = true;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, 90f);
            // Drawn at 2.6 times the sprite's pixel size.
            rt.sizeDelta = new Vector2(sp.rect.width, sp.rect.height) * 2.6f;
            float t2;
            // entra com mola e leve estalo
            for (t2 = 0f; t2 < 1f; t2 += Time.unscaledDeltaTime / 0.28f)
            {
                // Scale grows with EaseOutBack while a sine adds up to 15% width and takes up to
                // 10% height mid-way, and the tilt unwinds from −8° to 0 over 0.28 s.
                float s = EaseOutBack(t2);
                rt.localScale = new Vector3(s * (1f + 0.15f * Mathf.Sin(t2 * Mathf.PI)),
                                            s * (1f - 0.1f * Mathf.Sin(t2 * Mathf.PI)), 1f);
                rt.localRotation = Quaternion.Euler(0f, 0f, (1f - t2) * -8f);
                yield return null;
            }
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            for (t2 = 0f; t2 < seconds; t2 += Time.unscaledDeltaTime)
            {
                // Bobs 4 units around y = 90 for the given number of seconds.
                rt.anchoredPosition = new Vector2(0f, 90f + Mathf.Sin(t2 * 6f) * 4f);
                yield return null;
            }
            // some encolhendo e sumindo
            for (t2 = 0f; t2 < 1f; t2 += Time.unscaledDeltaTime / 0.18f)
            {
                rt.localScale = Vector3.one * (1f - t2);
                img.color = new Color(1f, 1f, 1f, 1f - t2);
                yield return null;
            }
            // Removed from the tracking list before destruction, so ClearSplashes only sees
            // splashes still on screen.
            _splashGos.Remove(go);
            Destroy(go);
        }

        // ------------------------------------------------------ resultados

        void BuildResults()
        {
            // Results screen: a header with title and subtitle at the top, the ranking card in the
            // lower left and a back button in the lower right.
            _results = Screen("Results");
            _resultsBox = UiKit.Panel(_results.transform, "Top", UiKit.PanelColor, true, "titlebar");
            UiKit.Place(_resultsBox, new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(640f, 96f));
            UiKit.VList(_resultsBox, 0f, 8);
            _resultsTitle = UiKit.Text(_resultsBox.transform, "FIM DA FESTA", 34, TextAnchor.MiddleCenter, FontStyle.Bold);
            _resultsTitle.color = UiKit.Accent;
            UiKit.Size(_resultsTitle.gameObject, 44f);
            _resultsSub = UiKit.Text(_resultsBox.transform, "", 18, TextAnchor.MiddleCenter);
            UiKit.Size(_resultsSub.gameObject, 28f);
            UiKit.Appear(_resultsBox);

            _resultsList = UiKit.Panel(_results.transform, "Ranking", UiKit.PanelColor, true, "panel");
            // Ranking card, shown only once ResultsSeq has filled it.
            UiKit.Place(_resultsList, new Vector2(0f, 0f), new Vector2(14f, 14f), new Vector2(330f, 300f));
            UiKit.VList(_resultsList, 4f, 10);
            UiKit.Appear(_resultsList);

            var bar = new GameObject("Bar", typeof(RectTransform));
            bar.transform.SetParent(_results.transform, false);
            UiKit.Place(bar, new Vector2(1f, 0f), new Vector2(-14f, 14f), new Vector2(260f, 56f));
            UiKit.VList(bar, 0f, 0);
            var back = Big(bar.transform, "Voltar ao menu", () => Game.LeaveRoom(), UiKit.ButtonAlt, 20);
            var nav = _results.GetComponent<MenuNav>();
            nav.Add(back);
            nav.OnBack = () => Game.LeaveRoom();
        }

        public void ShowResults(GameSnapshot s, string myId)
        {
            // Shows the results screen and podium camera, hides the ranking until it is rebuilt,
            // and restarts the reveal, stopping one already running.
            Show(_results, "podium", _stage.CamPodium);
            _resultsList.SetActive(false);

            // contagem de moedas e estrelas bônus no pódio
            if (_resultsCo != null) StopCoroutine(_resultsCo);
            _resultsCo = StartCoroutine(ResultsSeq(s, myId));
        }

        IEnumerator ResultsSeq(GameSnapshot s, string myId)
        {
            // Builds one ranking row per ranked player, counts coins up, reveals each bonus star
            // with a card, a podium jump and a star increment, then crowns the winner. Star
            // counters start below the final value and reach p.Stars once every bonus naming that
            // player has been revealed.
            Ui.SetHudVisible(false);
            var podium = _stage.ShowPodium(s);

            // estrelas bônus do fim da festa: reveladas uma por uma
            var bonusStars = s.BonusStars ?? new List<BonusStar>();
            _resultsTitle.text = "FIM DA FESTA";
            _resultsSub.text = "Contando as estrelas…";
            foreach (Transform t in _resultsList.transform) Destroy(t.gameObject);
            // Height is 62 plus 40 per ranked player, so 4 players give 222.
            _resultsList.GetComponent<RectTransform>().sizeDelta =
                new Vector2(340f, 62f + s.Ranking.Count * 40f);
            UiKit.TitleBar(_resultsList.transform, "CLASSIFICAÇÃO", 30f, 16);

            var starTexts = new Dictionary<string, Text>();
            var starsNow = new Dictionary<string, int>();
            var coinTexts = new List<(Text t, int target)>();
            for (int i = 0; i < s.Ranking.Count; i++)
            {
                // Ranking ids with no matching player are skipped and get no row.
                var p = s.Players.FirstOrDefault(x => x.Id == s.Ranking[i]);
                if (p == null) continue;
                var line = UiKit.Row(_resultsList.transform, 36f, 6f);
                var layout = line.GetComponent<HorizontalLayoutGroup>();
                layout.childForceExpandWidth = false;
                layout.childAlignment = TextAnchor.MiddleLeft;
                // medalha (a do 1º animada) e cabecinha do próprio monstro
                var medal = i == 0 && UiKit.Sprite("medal_1") != null
                    ? UiKit.Animated(line.transform, "medal_1_sheet_4x32x32", 32f, 6f, "medal_1", true)
                    : UiKit.Icon(line.transform, UiKit.Sprite("medal_" + (i + 1)) != null
                                                 ? "medal_" + (i + 1) : "rank_" + (i + 1), 32f, preserveAspect: false);
                // First place uses the animated medal when a medal_1 sprite exists; the others use
                // medal_N or fall back to rank_N. A medal with no sprite is made transparent so
                // the row keeps its layout.
                if (medal.sprite == null) medal.color = new Color(1f, 1f, 1f, 0f);
                if (UiKit.Portrait(p.Monster, false) != null) UiKit.Icon(line.transform, "portrait_" + p.Monster, 26f, preserveAspect: false);
                var name = UiKit.Text(line.transform, p.Name + (p.Id == myId ? " <size=13>(você)</size>" : ""), 17, TextAnchor.MiddleLeft);
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                UiKit.Icon(line.transform, "icon_star", 18f, preserveAspect: false);
                // Starts from stars minus bonus stars won: 5 stars with 2 bonuses shows 3, and
                // each reveal adds one.
                int baseStars = p.Stars - bonusStars.Count(b => b.PlayerIds.Contains(p.Id));
                var starsText = UiKit.Text(line.transform, baseStars.ToString(), 17, TextAnchor.MiddleLeft);
                starsText.gameObject.AddComponent<LayoutElement>().preferredWidth = 30f;
                starTexts[p.Id] = starsText;
                starsNow[p.Id] = baseStars;
                UiKit.Icon(line.transform, "icon_coin", 18f, preserveAspect: false);
                var coinsText = UiKit.Text(line.transform, "0", 17, TextAnchor.MiddleLeft);
                coinsText.gameObject.AddComponent<LayoutElement>().preferredWidth = 36f;
                // Coins start at 0 and count up to p.Coins.
                coinTexts.Add((coinsText, p.Coins));
            }
            _resultsList.SetActive(true);
            yield return new WaitForSeconds(0.5f);

            // moedas contando de 0 até o total
            const int Steps = 14;
            // Fourteen steps of 0.05 s; for 37 coins the first step shows round(37/14) = 3 and the
            // fourteenth shows 37.
            for (int k = 0; k < Steps; k++)
            {
                foreach (var (t, target) in coinTexts)
                    t.text = Mathf.RoundToInt(target * (k + 1) / (float)Steps).ToString();
                Sfx.Play("coin", 0.35f, 0.1f, 0.03f);
                yield return new WaitForSeconds(0.05f);
            }
            yield return new WaitForSeconds(0.6f);

            foreach (var b in bonusStars)
            {
                // Bonus winners are looked up by id, showing the raw id when no player matches.
                var names = b.PlayerIds.Select(id =>
                    s.Players.FirstOrDefault(pp => pp.Id == id)?.Name ?? id).ToList();
                _resultsTitle.text = b.Title.ToUpperInvariant();
                // A bonus with no players reads "ninguém leva".
                _resultsSub.text = "Estrela bônus · " + (names.Count > 0
                    ? string.Join(", ", names) + " +1" : "ninguém leva");
                Sfx.Play("whoosh", 1f, 0.04f, 0.03f);
                // cartão da premiação entra pela direita e balança
                var card = BonusCard(b.Kind);
                yield return new WaitForSeconds(0.55f);
                foreach (var id in b.PlayerIds)
                {
                    // Podium actors are indexed by rank, so the player's position in Ranking picks
                    // the actor that jumps.
                    int idx = s.Ranking.IndexOf(id);
                    if (idx >= 0 && idx < podium.Count) StartCoroutine(podium[idx].PlayOnce("Jump", "Idle"));
                    // Only players with a ranking row get the counter bump, the accent color and
                    // the punch.
                    if (starTexts.TryGetValue(id, out var t)) { starsNow[id]++; t.text = starsNow[id].ToString();
                                                                t.color = UiKit.Accent;
                                                                StartCoroutine(Punch(t.transform)); }
                    Sfx.Play("star", 0.8f, 0.04f, 0.03f);
                    yield return new WaitForSeconds(0.25f);
                }
                // cartão sai deslizando para cima
                yield return new WaitForSeconds(1.5f);
                // Each card leaves before the next bonus begins.
                if (card != null) { yield return SlideOut(card); }
            }

            // o vencedor fica comemorando no pódio
            var winner = s.Players.FirstOrDefault(p => p.Id == s.Ranking[0]);
            // The winner is the first ranking id; a missing player shows "?" and an empty
            // subtitle.
            _resultsTitle.text = "VENCEDOR: " + (winner?.Name ?? "?").ToUpperInvariant();
            _resultsSub.text = winner == null ? "" : $"{winner.Stars} estrelas · {winner.Coins} moedas"
                               + (winner.Id == myId ? "  —  é você!" : "");
            Sfx.Play("fanfare", 1f, 0.04f, 0.03f);
            // Actor 0 loops its win animation; the last one plays Hurt when it has that clip, and
            // the rest play Lose before returning to Idle.
            for (int i = 0; i < podium.Count; i++)
            {
                // o último perde com "Hurt", os demais com "Lose"
                if (i == 0) StartCoroutine(WinLoop(podium[i]));
                else StartCoroutine(podium[i].PlayOnce(i == podium.Count - 1 && podium[i].Has("Hurt") ? "Hurt" : "Lose", "Idle"));
            }
            if (podium.Count > 0) _stage.Celebrate(podium[0]);
            _stage.Confetti(80, 6f);
            // The splash word depends on whether the local player won.
            Splash(winner != null && winner.Id == myId ? "word_vitoria" : "word_venceu", 1.6f);
            _resultsCo = null;
        }

        /// <summary>Cartão da premiação entra pela direita e balança de leve.</summary>
        GameObject BonusCard(string kind)
        {
            // Returns null when the sprite is missing; otherwise creates the card on the results
            // screen at 2.6× sprite size and starts its slide-in.
            var sp = UiKit.Sprite("bonus_" + kind);
            if (sp == null) return null;
            var go = new GameObject("BonusCard", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_results.transform, false);
            var img = go.GetComponent<Image>();
            img.sprite = sp;
            img.preserveAspect = true;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(sp.rect.width, sp.rect.height) * 2.6f;
            StartCoroutine(SlideIn(rt));
            return go;
        }

        IEnumerator SlideIn(RectTransform rt)
        {
            Vector2 from = new Vector2(900f, 30f);   // entra pela direita
            Vector2 to = new Vector2(260f, 30f);
            // Moves from x = 900 to 260 with EaseOutBack and unwinds a 25° tilt over 0.45 s; each
            // step checks rt because SlideOut may destroy the card first.
            for (float t = 0f; t < 1f && rt != null; t += Time.unscaledDeltaTime / 0.45f)
            {
                rt.anchoredPosition = Vector2.LerpUnclamped(from, to, EaseOutBack(t));
                rt.localRotation = Quaternion.Euler(0f, 0f, (1f - t) * 25f);
                yield return null;
            }
            if (rt == null) yield break;
            rt.anchoredPosition = to;
            rt.localRotation = Quaternion.identity;
            // balança de leve por alguns segundos
            for (float t = 0f; t < 6f && rt != null && rt.gameObject.activeInHierarchy; t += Time.unscaledDeltaTime)
            {
                // Wobbles ±3° for up to 6 s, stopping early when the card is destroyed or hidden.
                rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 3f) * 3f);
                yield return null;
            }
        }

        IEnumerator SlideOut(GameObject card)
        {
            // Moves the card 700 units up over 0.25 s with quadratic easing, then destroys it.
            var rt = (RectTransform)card.transform;
            Vector2 from = rt.anchoredPosition;
            for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / 0.25f)
            {
                rt.anchoredPosition = Vector2.Lerp(from, from + new Vector2(0f, 700f), t * t);
                yield return null;
            }
            Destroy(card);
        }

        static IEnumerator Punch(Transform tr)
        {
            // Scales up to 1.6 at the midpoint and back to 1 over 0.3 s; a destroyed target ends
            // it early.
            for (float t = 0f; t < 1f && tr != null; t += Time.unscaledDeltaTime / 0.3f)
            {
                tr.localScale = Vector3.one * (1f + 0.6f * Mathf.Sin(t * Mathf.PI));
                yield return null;
            }
            if (tr != null) tr.localScale = Vector3.one;
        }

        /// <summary>Animação de vitória em loop enquanto o podium estiver na tela.</summary>
        IEnumerator WinLoop(MonsterActor a)
        {
            // Repeats Win then Idle with a 0.8 s pause for as long as the actor exists and the
            // results screen stays active.
            while (a != null && _results.activeSelf)
            {
                yield return a.PlayOnce("Win", "Idle");
                yield return new WaitForSeconds(0.8f);
            }
        }

        // -------------------------------------------------------- demo visual

        /// <summary>Passeia pelas telas e escolhe o primeiro monstro.</summary>
        public IEnumerator Tour()
        {
            // Scripted pass through the menus for the visual demo: main, options, online, then the
            // select grid in create flow, highlighting the first six monsters before confirming
            // the first. It needs at least six select buttons, and ConfirmSelect(0) goes on to the
            // setup screen.
            yield return new WaitForSeconds(3.5f);
            ShowMainMenu();
            yield return new WaitForSeconds(2.5f);
            ShowOptions();
            yield return new WaitForSeconds(2.5f);
            ShowOnline();
            yield return new WaitForSeconds(2f);
            _flow = "create";
            ShowSelect();
            for (int i = 0; i < 6; i++)                      // percorre os primeiros 6 monstros
            {
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(_selButtons[i].gameObject);
                HighlightSelect(i);
                yield return new WaitForSeconds(1.1f);
            }
            ConfirmSelect(0);
            yield return new WaitForSeconds(4f);
        }

        // ------------------------------------------------------------ update

        void Update()
        {
            // tela de título: qualquer tecla/botão entra no menu principal
            if (_title != null && _title.activeSelf)
            {
                // On the title, space, Enter, keypad Enter, the pad's south button or Start count
                // as a press; while the boot overlay exists a press only skips it, and afterwards
                // a press leaves the title unless LeaveTitle is already running.
                var kb = Keyboard.current;
                var pad = Gamepad.current;
                bool any = (kb != null && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame
                                        || kb.numpadEnterKey.wasPressedThisFrame))
                        || (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.startButton.wasPressedThisFrame));
                // 1ª tecla: corta o logo · 2ª: entra no menu
                if (any && _boot != null) _skipBoot = true;
                else if (any && !_leavingTitle) StartCoroutine(LeaveTitle());
            }

            // a seleção na grade segue o foco (monstro no palco + cartão)
            if (_select != null && _select.activeSelf && EventSystem.current != null)
            {
                // Keeps the stage and card in step with whatever the MenuNav or EventSystem
                // focused; comparing with _stage.SelectedIndex avoids redoing the highlight and
                // its sound every frame.
                var sel = EventSystem.current.currentSelectedGameObject;
                if (sel != null)
                {
                    int idx = _selButtons.FindIndex(b => b.gameObject == sel);
                    if (idx >= 0 && idx != _stage.SelectedIndex) HighlightSelect(idx);
                }
            }
        }
    }
}
