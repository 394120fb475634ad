/*
 * Builds the match interface in code under one canvas, then redraws parts of it whenever outside
 * code calls in. Build creates every panel once, hands the menus to FrontEnd, and leaves only the
 * menus and status line visible. It must run before any other member, because every field is
 * assigned there. The Show, Update and Action methods destroy and rebuild the child objects of
 * list containers from the snapshot or options they receive. Buttons only invoke the callbacks the
 * caller passed in. Game is reached only through SpacePressed, ShowButtonProp and its Snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MonstersParty.Shared;

namespace MonstersParty.Client
{
    /// <summary>Raiz da interface: canvas, menus (FrontEnd) e os painéis da partida
    /// (HUD, mensagem, registro, ações, loja, dado, minigame e dica).</summary>
    public sealed class UiController : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before the game panel is shown, since Update, ShowMinigame and
        /// ChooseTarget call into it.
        /// </summary>
        public GameClient Game;
        public FrontEnd Front { get; private set; }
        /// <summary>
        /// True exactly while the last ShowMinigame call had a snapshot; HideGame clears it by
        /// passing null.
        /// </summary>
        public bool MinigameVisible { get; private set; }

        /// <summary>
        /// Log keeps at most this many rows; the seventh call destroys the oldest row.
        /// </summary>
        const int LogLines = 6;

        Transform _canvas;
        /// <summary>
        /// _hudList, _actions, _shopList and _mgScores are containers whose children are destroyed
        /// and recreated on each refresh; the other panels keep the children made in Build.
        /// </summary>
        GameObject _game, _hud, _hudList, _log, _actions, _shop, _shopList, _dice, _minigame, _mgScores, _tip;
        Text _status, _turn, _message, _diceText, _mgTitle, _mgInfo, _tipText;
        Image _messageIcon, _diceIcon;
        /// <summary>
        /// Rows in insertion order, so index 0 is always the oldest; only Log and ClearLog change
        /// it.
        /// </summary>
        readonly List<GameObject> _logRows = new List<GameObject>();
        /// <summary>
        /// Buttons added since the last ClearActions, used to stagger their slide-in delays.
        /// </summary>
        int _actionCount;
        /// <summary>
        /// Makes ShowGameOver open the results once per match; ShowHud resets it.
        /// </summary>
        bool _resultsShown;

        public void Build()
        {
            var canvasGo = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvasGo.transform.SetParent(transform, false);
            _canvas = canvasGo.transform;
            new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(transform, false);

            Front = gameObject.AddComponent<FrontEnd>();
            Front.Build(this, _canvas);

            // Stretched over the whole canvas, so one SetActive hides every in-match panel except
            // the tip and status line, which sit directly on the canvas.
            _game = new GameObject("Game", typeof(RectTransform));
            _game.transform.SetParent(_canvas, false);
            UiKit.Rect(_game, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            // placar: um cartão por jogador, na ordem dos turnos
            _hud = UiKit.Panel(_game.transform, "Hud", UiKit.PanelColor);
            UiKit.Place(_hud, new Vector2(0f, 1f), new Vector2(14f, -14f), new Vector2(330f, 420f));
            UiKit.VList(_hud, 4f, 10);
            _turn = UiKit.Text(_hud.transform, "", 18, TextAnchor.MiddleCenter, FontStyle.Bold);
            _turn.color = UiKit.Accent;
            UiKit.Size(_turn.gameObject, 26f);
            // A separate child holds the player cards, so UpdateHud can clear the cards without
            // destroying the _turn label above them.
            _hudList = new GameObject("Players", typeof(RectTransform));
            _hudList.transform.SetParent(_hud.transform, false);
            UiKit.VList(_hudList, 4f, 0);

            // barra de mensagem embaixo
            var bar = UiKit.Panel(_game.transform, "Message", UiKit.PanelColor, true, "titlebar");
            UiKit.Place(bar, new Vector2(0.5f, 0f), new Vector2(0f, 96f), new Vector2(720f, 56f));
            var barRow = UiKit.HList(bar, 10f, 10);
            barRow.childForceExpandWidth = false;
            barRow.childAlignment = TextAnchor.MiddleCenter;
            _messageIcon = UiKit.Icon(bar.transform, "icon_dice", 32f);
            // Added disabled; SetMessage turns it on only for an icon with frames and a positive
            // fps.
            _messageIcon.gameObject.AddComponent<SpriteAnimator>().enabled = false;
            _message = UiKit.Text(bar.transform, "", 20, TextAnchor.MiddleLeft, FontStyle.Bold);
            // Flexible width lets the text take whatever row width the fixed-size icon leaves.
            _message.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // registro da partida à direita
            _log = UiKit.Panel(_game.transform, "Log", UiKit.PanelColor);
            UiKit.Place(_log, new Vector2(1f, 1f), new Vector2(-14f, -14f), new Vector2(360f, 250f));
            UiKit.VList(_log, 2f, 10);

            // botões de ação
            _actions = new GameObject("Actions", typeof(RectTransform));
            _actions.transform.SetParent(_game.transform, false);
            UiKit.Place(_actions, new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(900f, 64f));
            UiKit.HList(_actions, 10f, 0).childAlignment = TextAnchor.MiddleCenter;

            // loja do corvo
            _shop = UiKit.Panel(_game.transform, "Shop", UiKit.PanelColor);
            UiKit.Place(_shop, new Vector2(0.5f, 0.5f), new Vector2(0f, 30f), new Vector2(620f, 420f));
            UiKit.VList(_shop, 6f, 14);
            UiKit.TitleBar(_shop.transform, "LOJA DO CORVO");
            // Offers sit in their own child so ShowShop can clear them while the title bar stays.
            _shopList = new GameObject("Offers", typeof(RectTransform));
            _shopList.transform.SetParent(_shop.transform, false);
            UiKit.VList(_shopList, 6f, 0);
            UiKit.Appear(_shop);

            // dado grande no centro
            _dice = UiKit.Panel(_game.transform, "Dice", UiKit.PanelColor);
            UiKit.Place(_dice, new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(160f, 160f));
            UiKit.VList(_dice, 0f, 10).childAlignment = TextAnchor.MiddleCenter;
            _diceIcon = UiKit.Icon(_dice.transform, "icon_dice", 72f);
            _diceText = UiKit.Text(_dice.transform, "", 54, TextAnchor.MiddleCenter, FontStyle.Bold);
            _diceText.color = UiKit.Accent;
            _dice.AddComponent<UiBob>();

            // minigame: nome, regra, fase, tempo e placar
            _minigame = UiKit.Panel(_game.transform, "Minigame", UiKit.PanelColor);
            UiKit.Place(_minigame, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(560f, 300f));
            UiKit.VList(_minigame, 4f, 12);
            _mgTitle = UiKit.Text(_minigame.transform, "", 26, TextAnchor.MiddleCenter, FontStyle.Bold);
            _mgTitle.color = UiKit.Accent;
            UiKit.Size(_mgTitle.gameObject, 32f);
            _mgInfo = UiKit.Text(_minigame.transform, "", 16, TextAnchor.MiddleCenter);
            UiKit.Size(_mgInfo.gameObject, 48f);
            // Score lines get their own child so ShowMinigame can clear them without touching the
            // title and info text.
            _mgScores = new GameObject("Scores", typeof(RectTransform));
            _mgScores.transform.SetParent(_minigame.transform, false);
            UiKit.VList(_mgScores, 2f, 0);
            UiKit.Appear(_minigame);

            // dica de item
            _tip = UiKit.Panel(_canvas, "Tip", UiKit.PanelColor);
            UiKit.Place(_tip, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 70f));
            _tipText = UiKit.Text(_tip.transform, "", 15, TextAnchor.MiddleCenter);
            UiKit.Rect(_tipText.gameObject, Vector2.zero, Vector2.one, new Vector2(8f, 4f), new Vector2(-8f, -4f));

            // status por cima dos menus
            _status = UiKit.Text(_canvas, "", 16, TextAnchor.MiddleCenter);
            _status.color = UiKit.Accent;
            UiKit.Place(_status.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(800f, 24f));

            // Panels are built active and switched off here; with _game off, Update ignores keys
            // until ShowHud or SetHudVisible(true).
            _shop.SetActive(false);
            _dice.SetActive(false);
            _minigame.SetActive(false);
            _tip.SetActive(false);
            _game.SetActive(false);
            Front.ShowTitle();
        }

        void Update()
        {
            // na partida, Espaço/Enter (ou A) é a ação principal: rolar ou apertar no minigame
            if (!_game.activeSelf) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            if ((kb != null && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                || (pad != null && pad.buttonSouth.wasPressedThisFrame))
                Game.SpacePressed();
        }

        // ------------------------------------------------------------ menus

        public void SetMenuStatus(string text) => _status.text = text ?? "";

        public void ShowMenu()
        {
            // HideGame runs on every call, even when the results were already shown.
            HideGame();
            Front.ShowMainMenu();
        }

        public void ShowLobby(RoomStatePayload room, string myId)
        {
            HideGame();
            Front.ShowLobby(room, myId);
        }

        public void ShowGameOver(GameSnapshot s, string myId)
        {
            HideGame();
            // o fim chega pelo evento e pela fase: os resultados abrem uma vez só
            if (_resultsShown) return;
            _resultsShown = true;
            Front.ShowResults(s, myId);
        }

        void HideGame()
        {
            ClearActions();
            HideShop();
            // A value of 0 hides the dice panel. The null snapshot hides the minigame and fires
            // ShowButtonProp(false) only if that panel was open.
            ShowDice(0);
            ShowMinigame(null, null, null);
            HideTip();
            _game.SetActive(false);
        }

        // ------------------------------------------------------------ HUD

        public void ShowHud()
        {
            // Re-arms ShowGameOver for the next match.
            _resultsShown = false;
            Front.Hide();
            SetHudVisible(true);
        }

        public void SetHudVisible(bool on) => _game.SetActive(on);

        public void UpdateHud(GameSnapshot s, string myId)
        {
            _turn.text = $"Turno {s.Turn} / {s.MaxTurns}";
            // Destroy takes effect at the end of the frame. The old cards stay children while the
            // new ones are added, and removing them during this loop does not disturb it.
            foreach (Transform t in _hudList.transform) Destroy(t.gameObject);
            // Cards follow the turn order given by Order, not the list order of the snapshot.
            foreach (var p in s.Players.OrderBy(p => p.Order))
            {
                var card = UiKit.Panel(_hudList.transform, "Player_" + p.Name,
                    p.Id == s.CurrentPlayerId ? UiKit.ButtonColor : UiKit.PanelColor, p.Id != s.CurrentPlayerId);
                UiKit.Size(card, 40f);
                var row = UiKit.HList(card, 6f, 4);
                row.childForceExpandWidth = false;
                row.childAlignment = TextAnchor.MiddleLeft;
                UiKit.Icon(card.transform, "portrait_" + p.Monster, 30f);
                var name = UiKit.Text(card.transform, (p.Id == s.CurrentPlayerId ? "► " : "") + p.Name
                    + (p.Id == myId ? " <size=12>(você)</size>" : "") + (p.IsBot ? " <size=12>CPU</size>" : ""),
                    16, TextAnchor.MiddleLeft, FontStyle.Bold);
                name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                UiKit.Icon(card.transform, "icon_coin", 18f);
                UiKit.Text(card.transform, p.Coins.ToString(), 16).gameObject.AddComponent<LayoutElement>().preferredWidth = 30f;
                UiKit.Icon(card.transform, "icon_star", 18f);
                UiKit.Text(card.transform, p.Stars.ToString(), 16).gameObject.AddComponent<LayoutElement>().preferredWidth = 20f;
                foreach (var item in p.Items) UiKit.Icon(card.transform, "item_" + item, 20f);
            }
            // o turno chega pelo snapshot
            if (s.Turn > 0) Front.OnTurn(s.Turn, s.MaxTurns);
        }

        public void SetMessage(string text, string icon = null, float fps = 0f, int frame = 0)
        {
            _message.text = text ?? "";
            var anim = _messageIcon.GetComponent<SpriteAnimator>();
            // With no icon the frame list is empty, so nothing animates.
            var frames = icon != null ? UiKit.Frames(icon) : new Sprite[0];
            // The animator is stopped before its frames and fps are swapped, then restarted below
            // only if it should animate.
            anim.enabled = false;
            anim.Frames = frames;
            anim.Fps = fps;
            if (frames.Length > 0 && fps > 0f) { anim.enabled = true; anim.Restart(); }
            // Picks the static sprite. With 4 frames, frame 9 clamps to index 3. With no frames
            // but an icon, the icon's single sprite is used; with no icon, it is null.
            var sprite = frames.Length > 0 ? frames[Mathf.Clamp(frame, 0, frames.Length - 1)] : icon != null ? UiKit.Sprite(icon) : null;
            // While animating, the sprite is left to SpriteAnimator.
            if (!anim.enabled) _messageIcon.sprite = sprite;
            // A missing sprite turns the icon fully transparent, but its Image keeps its slot in
            // the row.
            _messageIcon.color = sprite != null ? Color.white : new Color(1f, 1f, 1f, 0f);
        }

        public void Log(string text, string icon = null)
        {
            var row = UiKit.Row(_log.transform, 26f, 6f);
            var layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.childForceExpandWidth = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            if (icon != null) UiKit.Icon(row.transform, icon, 18f);
            UiKit.Text(row.transform, text, 14, TextAnchor.MiddleLeft).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _logRows.Add(row);
            // só as linhas mais novas ficam
            while (_logRows.Count > LogLines) { Destroy(_logRows[0]); _logRows.RemoveAt(0); }
        }

        public void ClearLog()
        {
            foreach (var row in _logRows) Destroy(row);
            _logRows.Clear();
        }

        public void ShowToast(string message, string icon) => UiKit.Toast(_canvas, message, icon);

        // ------------------------------------------------------------ ações

        public void ClearActions()
        {
            foreach (Transform t in _actions.transform) Destroy(t.gameObject);
            // Restarts the stagger, so the next set of buttons begins with no delay.
            _actionCount = 0;
            // The tip may belong to a button being destroyed.
            HideTip();
        }

        Button ActionButton(string label, UnityEngine.Events.UnityAction onClick, Color? color = null, bool big = false)
        {
            var b = UiKit.Button(_actions.transform, label, onClick, color, 20, big);
            // Big buttons are 240 wide, others 190.
            b.gameObject.AddComponent<LayoutElement>().preferredWidth = big ? 240f : 190f;
            // Post-increment gives delays of 0, 0.05, 0.10 seconds and so on, in order of
            // creation.
            b.gameObject.AddComponent<SlideIn>().Delay = _actionCount++ * 0.05f;
            return b;
        }

        public void ActionRoll(Action roll, PlayerState me, Action<string, string> useItem)
        {
            ClearActions();
            // The roll button is always first. Item buttons follow only when a player is given and
            // has not used an item this turn.
            ActionButton("Rolar o dado", () => roll(), UiKit.ButtonColor, true).gameObject.AddComponent<UiBob>();
            if (me == null || me.UsedItem) return;
            // Duplicate copies of an item get a single button.
            foreach (var id in me.Items.Distinct())
            {
                var info = Items.Find(id);
                var b = ActionButton(info?.Name ?? id, () =>
                {
                    // Targeted items open a rival menu and carry the same callbacks along, so
                    // "Voltar" can rebuild this menu. Other items call useItem with a null target.
                    if (info != null && info.Targeted) ChooseTarget(id, roll, me, useItem);
                    else useItem(id, null);
                }, UiKit.ButtonAlt);
                var tip = b.gameObject.AddComponent<Tooltip>();
                tip.Text = info?.Description ?? "";
                tip.Ui = this;
            }
        }

        // item com alvo: primeiro escolhe o rival
        void ChooseTarget(string itemId, Action roll, PlayerState me, Action<string, string> useItem)
        {
            ClearActions();
            SetMessage("Em quem usar " + (Items.Find(itemId)?.Name ?? itemId) + "?", "item_" + itemId);
            // Lists every other player in the current snapshot, matched by Id.
            foreach (var p in Game.Snapshot.Players.Where(p => p.Id != me.Id))
            {
                // Each button's closure holds its own player id.
                string target = p.Id;
                ActionButton(p.Name, () => useItem(itemId, target), UiKit.ButtonAlt);
            }
            // Rebuilds the roll menu with the original callbacks, so the item choice can be made
            // again.
            ActionButton("Voltar", () => ActionRoll(roll, me, useItem), UiKit.ButtonDanger);
        }

        public void ActionBranch(List<int> options, BoardDefinition board, Action<int> choose)
        {
            ClearActions();
            foreach (int id in options)
            {
                int target = id;
                // The label shows the space id and the type of that board space. board.Get must
                // know every option id.
                ActionButton($"Casa {id}: {BoardView.TypeLabel(board.Get(id).Type)}", () => choose(target), UiKit.ButtonAlt);
            }
        }

        public void ActionStar(Action<bool> buy)
        {
            ClearActions();
            // Both buttons report through the same callback: true buys, false declines.
            ActionButton($"Comprar ({Rules.StarPrice} moedas)", () => buy(true), UiKit.ButtonColor, true);
            ActionButton("Agora não", () => buy(false), UiKit.ButtonDanger);
        }

        // ------------------------------------------------------------ loja

        public void ShowShop(List<string> offers, PlayerState me, Action<string> buy)
        {
            foreach (Transform t in _shopList.transform) Destroy(t.gameObject);
            foreach (var id in offers)
            {
                var info = Items.Find(id);
                // Ids that Items.Find does not know get no row at all.
                if (info == null) continue;
                var row = UiKit.Row(_shopList.transform, 64f, 10f);
                row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
                row.AddComponent<ButtonFx>();
                UiKit.Icon(row.transform, "item_" + id, 44f);
                var text = UiKit.Text(row.transform, $"<b>{info.Name}</b>  {info.Price} moedas\n<size=13>{info.Description}</size>", 16, TextAnchor.MiddleLeft);
                text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                var b = UiKit.Button(row.transform, "Comprar", () => buy(id), UiKit.ButtonColor, 18);
                b.gameObject.AddComponent<LayoutElement>().preferredWidth = 120f;
                // Disabled when coins fall short or the inventory is full. For example, 5 coins
                // against a price of 10 disables it, and a null player disables every offer.
                b.interactable = me != null && me.Coins >= info.Price && me.Items.Count < Rules.MaxItems;
            }
            // Leaving uses the same callback with null. The button lives in _shopList, so the next
            // ShowShop clears it too.
            var leave = UiKit.Button(_shopList.transform, "Sair da loja", () => buy(null), UiKit.ButtonDanger, 18);
            UiKit.Size(leave.gameObject, 44f);
            // The panel stays open until HideShop or HideGame closes it.
            _shop.SetActive(true);
        }

        public void HideShop() => _shop.SetActive(false);

        // ------------------------------------------------------------ dado e minigame

        public void ShowDice(int value)
        {
            // Zero or a negative value only hides the panel.
            _dice.SetActive(value > 0);
            if (value <= 0) return;
            var faces = UiKit.Frames("dice_sheet_6x16x16");
            // Face frames are indexed from zero, so 4 shows frames[3]. A value beyond the number
            // of frames shows the plain dice sprite, while the text still shows the number.
            _diceIcon.sprite = value <= faces.Length ? faces[value - 1] : UiKit.Sprite("icon_dice");
            // A missing sprite becomes fully transparent.
            _diceIcon.color = _diceIcon.sprite != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            _diceText.text = value.ToString();
        }

        public void ShowMinigame(MinigameSnapshot m, GameSnapshot s, string myId)
        {
            MinigameVisible = m != null;
            if (m == null)
            {
                // ShowButtonProp(false) fires only when an open panel closes, so the repeated null
                // calls from HideGame do not reach Game.
                if (_minigame.activeSelf) Game.ShowButtonProp(false);
                _minigame.SetActive(false);
                return;
            }
            _minigame.SetActive(true);
            // The prop is shown only during "play" and hidden in the other phases.
            Game.ShowButtonProp(m.Phase == "play");
            _mgTitle.text = m.Name ?? m.Id;
            // For example, TimeLeft 4.2 rounds up to "Valendo! 5s". Any phase other than intro or
            // play shows "Resultado".
            string phase = m.Phase == "intro" ? "Prepare-se…"
                         : m.Phase == "play" ? $"Valendo! {Mathf.CeilToInt(m.TimeLeft)}s"
                         : "Resultado";
            _mgInfo.text = (m.Description ?? "") + "\n<b>" + phase + "</b>";
            foreach (Transform t in _mgScores.transform) Destroy(t.gameObject);
            // s is read only past the null check, so HideGame can pass a null snapshot.
            foreach (var p in s.Players.OrderBy(p => p.Order))
            {
                bool won = m.Winners != null && m.Winners.Contains(p.Id);
                // A non-empty Status string wins. Otherwise the score uses "0.##", so 12.5 gives
                // "12.5", 3 gives "3" and 2.456 gives "2.46". A player with neither gets an empty
                // score. Both dictionaries are read without a null check.
                string score = m.Status.TryGetValue(p.Id, out var st) && !string.IsNullOrEmpty(st) ? st
                             : m.Scores.TryGetValue(p.Id, out var sc) ? sc.ToString("0.##") : "";
                var line = UiKit.Text(_mgScores.transform, (won ? "★ " : "") + p.Name + (p.Id == myId ? " (você)" : "") + "  " + score,
                                      16, TextAnchor.MiddleLeft);
                if (won) line.color = UiKit.Accent;
                UiKit.Size(line.gameObject, 22f);
            }
        }

        // ------------------------------------------------------------ dica

        public void ShowTip(string text, RectTransform near)
        {
            // Empty text or a missing anchor leaves the tip exactly as it was.
            if (string.IsNullOrEmpty(text) || near == null) return;
            _tipText.text = text;
            // Placed 70 world units above the anchor's position.
            _tip.transform.position = near.position + Vector3.up * 70f;
            // As the last canvas child, it draws over every other panel.
            _tip.transform.SetAsLastSibling();
            _tip.SetActive(true);
        }

        public void HideTip()
        {
            // Works even before Build has created the tip.
            if (_tip != null) _tip.SetActive(false);
        }
    }
}
