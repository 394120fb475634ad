/*
 * End-to-end tests that drive the client the way a player does, through the Player harness: each
 * test starts a loopback server and a fresh Bootstrap, moves through the menus with key taps and
 * label clicks, and waits for visible text. Checks are made at three levels: the UI texts, the
 * client's state (Game.Room, Snapshot) and the server's Room. Board, item and party tests fix the
 * outcome first: they rig p.Rng's dice, chance and minigame draws, and use OnServer to edit the
 * server's game under its lock before rolling. Peer adds a second raw WebSocket player where a
 * rival is needed, and disposing Player stops the server and resets the engine.
 */
using System.Linq;
using MonstersParty.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MonstersParty.Tests
{
    // Boot, title and menus, from Bootstrap as the player starts it.
    public class MenuTests
    {
        [Fact]
        public void BootsToTitleAndSpaceEntersTheMainMenu()
        {
            // Disposal at the end of the test resets EngineHost, stops this test's server and
            // deletes its prefs folder, so no state carries into the next test.
            using var p = new Player();
            // See polls frames until the text shows up, and fails after 60 seconds of wall-clock
            // time.
            p.See("BATA NO DADO PARA INICIAR");
            Assert.True(p.Sees("uma festa de monstros"));     // the logo intro
            p.Tap(Keyboard.current.spaceKey);                   // 1st key cuts the intro
            // Thirty frames at the 1/30 s step make one second. This shows that the first tap only
            // cut the intro and did not open the menu as well.
            p.Frames(30);
            Assert.False(p.Sees("Festa Online"));
            p.Tap(Keyboard.current.spaceKey);                   // 2nd enters the menu
            p.See("Festa Online");
        }

        [Fact]
        public void ArrowsEnterAndEscapeNavigateAndSairQuits()
        {
            using var p = new Player();
            p.ToMainMenu();
            // Selected reads the Text under the EventSystem's selected object, so this checks
            // which entry has keyboard focus, not just what is on screen.
            Assert.Equal("Festa Online", p.Selected);
            p.Tap(Keyboard.current.downArrowKey);
            Assert.Equal("Opções", p.Selected);
            p.Tap(Keyboard.current.enterKey);
            p.See("OPÇÕES");
            p.Tap(Keyboard.current.escapeKey);
            p.See("MONSTERS PARTY");
            Assert.False(p.Sees("OPÇÕES"));
            // The Gamepad d-pad is used here so the same navigation is checked for a second input
            // device.
            p.Tap(Gamepad.current.dpad.up);                     // wraps round to Sair
            Assert.Equal("Sair", p.Selected);
            p.Tap(Keyboard.current.enterKey);
            // Choosing the last entry only raises EngineHost.QuitRequested, so the test process
            // keeps running.
            Assert.True(EngineHost.QuitRequested);
        }
    }
}

namespace MonstersParty.Tests
{
    using System.Linq;
    using MonstersParty.Client;
    using MonstersParty.Shared;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;
    using Xunit;

    // Options, monster choice, creating and joining a party, the lobby.
    public class FrontEndTests
    {
        [Fact]
        public void OptionsAreAppliedAndKept()
        {
            // Each Player gets an empty prefs file in a new temp folder, so the options start at
            // their defaults.
            using var p = new Player();
            p.ToMainMenu();
            p.Click("Opções");
            // The volume starts at 80%, and one press of "+" moves it to 90%. The assertion
            // compares AudioListener.volume to three decimals.
            p.See("80%");
            p.Click("+");
            Assert.Equal(0.9f, AudioListener.volume, 3);
            p.Click("Não");
            Assert.False(Screen.fullScreen);
            string before = Screen.width + "x" + Screen.height;
            p.Click("►");
            // ► steps to another resolution. The new width x height is saved at once under mp_res
            // in the same "WxH" form built here.
            Assert.NotEqual(before, Screen.width + "x" + Screen.height);
            Assert.Equal(Screen.width + "x" + Screen.height, PlayerPrefs.GetString("mp_res", ""));

            // The server field has no label, so it is found by its exact placeholder text.
            var field = p.Field("oficial (vazio)");
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "ws://127.0.0.1:9/ws";
            // The URL is applied only when the field loses selection, so NetClient.Url is read
            // after the deselect.
            EventSystem.current.SetSelectedGameObject(null);      // editing ends
            Assert.Equal("ws://127.0.0.1:9/ws", NetClient.Url);

            // Restart keeps the same prefs file, so 90%, "Não" and the typed URL must all be read
            // back from it.
            p.Restart();
            p.ToMainMenu();
            p.Click("Opções");
            p.See("90%");
            Assert.True(p.Sees("Não"));
            Assert.Equal("ws://127.0.0.1:9/ws", p.Field("oficial (vazio)").text);
        }

        [Fact]
        public void MonsterCardShowsTheChoiceAndEnterConfirms()
        {
            using var p = new Player();
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Criar sala");
            p.See("ESCOLHA SEU MONSTRO");
            Assert.True(p.Sees("Dragão de fogo"));
            // Buttons("") matches every button with any Text child, because every string contains
            // "". The count therefore depends only on the GameObject name, and there are eight
            // monster buttons.
            Assert.Equal(8, p.Buttons("").Count(b => b.name == "Button_"));
            // Right arrow moves the choice to the second monster. Its card then shows a name, a
            // line and the six die faces.
            p.Tap(Keyboard.current.rightArrowKey);
            p.See("Inseto azul");
            Assert.True(p.Sees("Bizu"));
            Assert.True(p.Sees("Bzzz! Eu chego primeiro!"));
            Assert.True(p.Sees("Dado do monstro: 4 · 4 · 5 · 5 · 6 · 6"));
            p.Tap(Keyboard.current.enterKey);
            p.See("CONFIGURAR A FESTA");
            // Confirming stores the monster's id, not its display name.
            Assert.Equal("bizu", PlayerPrefs.GetString("mp_monster", ""));
        }

        [Fact]
        public void CreatePartySendsTheSettingsAndOpensTheLobby()
        {
            // seats: 4 is saved in mp_seats before Bootstrap starts, so the setup screen opens at
            // 4 seats. One ◄ then gives the 3 asserted below.
            using var p = new Player(seats: 4);
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Criar sala");
            p.Tap(Keyboard.current.enterKey);
            p.See("CONFIGURAR A FESTA");
            p.Field("Seu nome").text = "Ana";
            p.Buttons("◄")[0].onClick.Invoke();                 // 3 seats
            // The board tests show a default of 10 turns, so this one ► step goes from 10 to 15.
            p.Buttons("►")[1].onClick.Invoke();                 // 15 turns
            p.Buttons("►")[2].onClick.Invoke();                 // hard bots
            p.See("3 cadeiras");
            Assert.True(p.Sees("15 turnos") && p.Sees("Bots: Difícil"));
            p.Click("Começar a festa");
            // Until polls the client state, not the UI, because the lobby is built only after the
            // room_state message arrives.
            p.Until(() => p.Game.Room != null, "room_state");
            // p.Room looks up the server's own Room object by the client's code, so the next
            // asserts check what the server stored.
            var room = p.Room;
            // The room code is four capital letters. The join screen checks for the same length.
            Assert.Matches("^[A-Z]{4}$", room.Code);
            Assert.Equal((3, 15, "hard"), (room.Seats, room.MaxTurns, room.BotLevel));
            p.See("SALA  " + room.Code);
            Assert.True(p.Sees("Ana <size=12>(você)</size>"));
            // Only the creator has a seat so far: 1 of 3.
            Assert.True(p.Sees("1/3 cadeiras · 15 turnos · bots difícil"));
        }

        void ToJoin(Player p)
        {
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Entrar com código");
            // As with creating a room, the monster card comes first, and Enter confirms the
            // highlighted monster before the code screen opens.
            p.Tap(Keyboard.current.enterKey);
            p.See("ENTRAR COM CÓDIGO");
        }

        [Fact]
        public void JoinRefusesAShortCodeAndJoinsWithTheFullOne()
        {
            using var p = new Player();
            using var host = new Peer(p.Url);
            // The rival creates the room over the raw wire format, and the room_state reply gives
            // the code that this player must type.
            host.Send(ClientMsg.CreateRoom, new CreateRoomPayload { Name = "Rival", Monster = "zoio" });
            string code = host.Expect<RoomStatePayload>(ServerMsg.RoomState).Code;
            ToJoin(p);
            var field = p.Field("ABCD");
            field.text = code.Substring(0, 3).ToLowerInvariant();
            Assert.Equal(code.Substring(0, 3), field.text);      // typed in capitals
            p.Click("Entrar");
            // A three-letter code is refused on the client with a message. Game.Room staying null
            // shows that nothing was joined.
            p.See("Digite o código de 4 letras da sala.");
            Assert.Null(p.Game.Room);
            field.text = code;
            p.Click("Entrar");
            p.See("SALA  " + code);
            Assert.True(p.Sees("Rival"));
            // The server room now holds the rival, who created it, plus this player.
            Assert.Equal(2, p.Room.Players.Count);
        }

        [Fact]
        public void LobbyShowsSeatsTogglesReadyAndLeaves()
        {
            using var p = new Player(seats: 3);
            p.CreateParty();
            using var guest = new Peer(p.Url);
            // The guest joins by code over the raw wire format, and the lobby must redraw from the
            // room_state broadcast that follows.
            guest.Send(ClientMsg.JoinRoom, new JoinRoomPayload { Code = p.Game.Room.Code, Name = "Rival", Monster = "zoio" });
            p.See("Rival");
            // With 2 of 3 seats filled, the third seat is listed as "livre".
            Assert.True(p.Sees("livre"));
            Assert.True(p.Sees("2/3 cadeiras"));
            p.Click("Pronto");
            // The creator is first in the server's player list, so Players[0] is this player.
            p.Until(() => p.Room.Players[0].Ready, "ready on the server");
            p.See("Pronto ✓");
            p.See("1 prontos");
            p.Click("Sair");
            p.See("Festa Online");
            // Leaving is checked from the other side: the guest keeps reading until a room_state
            // lists only itself.
            guest.Expect<RoomStatePayload>(ServerMsg.RoomState, r => r.Players.Count == 1);
        }
    }
}

namespace MonstersParty.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using MonstersParty.Client;
    using MonstersParty.Shared;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using Xunit;

    // The board game, played against a bot.
    public class BoardTests
    {
        // Puts the player on a space (with any other change) and rolls the die the test chose.
        static void RollFrom(Player p, int space, int dice, System.Action<GameSnapshot, PlayerState> more = null)
        {
            // StartGame returns at this player's roll, so the edits below land between turns.
            p.StartGame();
            // The extra edits run in the same lock and flush as the move, so clients get the
            // changed game in one snapshot.
            p.OnServer((r, g) => { var me = g.Players.First(x => x.Id == p.MyId); me.SpaceId = space; more?.Invoke(g, me); });
            // The die is set after StartGame because StartGame itself sets Dice = 1 for the
            // turn-order rolls.
            p.Rng.Dice = dice;
            p.Click("Rolar o dado");
        }

        [Fact]
        public void GameStartsWithBoardPawnsIntroOrderAndHud()
        {
            using var p = new Player();
            p.CreateParty();
            // With the die fixed at 1, both order rolls tie and the host plays first.
            p.Rng.Dice = 1;
            p.Click("Iniciar partida");
            p.See("Pântano Assombrado");                         // the intro's fly-over
            p.See("COMEÇAR A FESTA!");
            p.See("ORDEM DOS TURNOS");
            Assert.True(p.Sees("rolou"));                         // turn-order rolls
            p.See("TURNO 1 / 10");
            var board = UnityEngine.Object.FindFirstObjectByType<BoardView>();
            // Every space of the swamp board must have a tile object in the BoardView.
            Assert.All(Boards.Swamp.Spaces, s => Assert.NotNull(board.TileObject(s.Id)));
            // The default of 2 seats gives one pawn for this player and one for the bot.
            Assert.Equal(2, board.Pawns.Count());
            p.MyTurn();
            Assert.True(p.Sees("Turno 1 / 10"));
            Assert.True(p.Sees("Brasa <size=12>(você)</size>"));
            Assert.True(p.Sees("Bizu <size=12>CPU</size>"));
            // Both HUD rows show the starting coin count, and exactly two texts match it.
            Assert.Equal(2, p.Texts().Count(t => t == Rules.StartCoins.ToString()));
        }

        [Fact]
        public void SpaceRollsAndThePawnMovesWithCoinsAndLog()
        {
            using var p = new Player();
            p.StartGame();
            p.Rng.Dice = 3;
            p.Tap(Keyboard.current.spaceKey);
            // A roll of 3 from the start ends on space 3. The server's state changes before the
            // pawn animation finishes.
            p.Until(() => p.Me.SpaceId == 3, "the move");
            p.See("Brasa rolou 3!");
            p.See("Brasa -3 moedas");                            // space 3 is red
            // Landing on red takes RedCoins from StartCoins.
            Assert.Equal(Rules.StartCoins - Rules.RedCoins, p.Me.Coins);
            var pawn = UnityEngine.Object.FindFirstObjectByType<BoardView>().Pawn(p.MyId);
            // The pawn animates separately from the server state, so the wait needs both its space
            // and the end of its movement.
            p.Until(() => pawn.SpaceId == 3 && !pawn.Moving, "the pawn on space 3");
        }

        [Fact]
        public void CrossroadsOffersBothWaysAndTakesTheChosenOne()
        {
            using var p = new Player();
            // From space 7 a roll of 2 takes one step to 8, which is a fork. The game stops in
            // AwaitBranch with the one remaining step until a way is chosen.
            RollFrom(p, 7, 2);
            p.Until(() => p.Button("Casa 32") != null, "the branch buttons");
            Assert.NotNull(p.Button("Casa 9: Azul (+3)"));
            Assert.Equal(GamePhase.AwaitBranch, p.Snapshot.Phase);
            p.Click("Casa 32: Vermelha (−3)");
            // The chosen way takes the last step onto 32 instead of 9.
            p.Until(() => p.Me.SpaceId == 32, "the shortcut");
        }

        [Fact]
        public void StarIsOfferedBoughtAndMoves()
        {
            using var p = new Player();
            // A roll of 1 from 4 lands on 5, where the star has just been put. Thirty coins is
            // enough for the 20-coin price.
            RollFrom(p, 4, 1, (g, me) => { g.StarSpaceId = 5; me.Coins = 30; });
            p.See("Comprar a estrela por 20 moedas?");
            p.Click("Comprar (20 moedas)");
            p.Until(() => p.Me.Stars == 1, "the star");
            p.See("Brasa comprou uma estrela!");
            // 30 − 20 = 10 coins left after the purchase.
            Assert.Equal(10, p.Me.Coins);
            // After a sale the star moves to another space.
            Assert.NotEqual(5, p.Snapshot.StarSpaceId);
        }

        [Fact]
        public void ShopOffersItemsAndSellsOne()
        {
            using var p = new Player();
            RollFrom(p, 5, 1, (g, me) => { g.StarSpaceId = 20; me.Coins = 40; });
            p.See("LOJA DO CORVO");
            // The shop row must show the name and the price of the first offer from the server's
            // list.
            var offer = Items.Find(p.Snapshot.ShopOffers[0]);
            Assert.True(p.Sees(offer.Name + "</b>  " + offer.Price + " moedas"));
            // A row pressed while its list is hidden comes back at rest size.
            var row = UnityEngine.Object.FindFirstObjectByType<ButtonFx>();
            row.OnPointerDown(null);
            // The 30 frames give the press animation time to scale the row down before its parent
            // is hidden.
            p.Frames(30);
            row.transform.parent.gameObject.SetActive(false);
            row.transform.parent.gameObject.SetActive(true);
            row.OnPointerUp(null);
            p.Frames(30);
            Assert.Equal(1f, row.transform.localScale.x, 2);
            p.Click("Comprar");
            p.Until(() => p.Me.Items.Count == 1, "the item");
            // The purchase takes exactly the offer's price from the 40 coins set above.
            Assert.Equal(40 - offer.Price, p.Me.Coins);
            Assert.False(p.Sees("LOJA DO CORVO"));
        }

        [Fact]
        public void BossTakesCoinsAndChanceTeleports()
        {
            using var p = new Player();
            // A roll of 1 from 39 lands on the boss space. With 15 coins, the 10-coin toll leaves
            // 5.
            RollFrom(p, 39, 1, (g, me) => me.Coins = 15);
            p.See("O chefe do pântano cobra 10 moedas!");
            p.Until(() => p.Me.Coins == 5, "the boss's toll");
            p.MyTurn();
            // Space 13 with the die still at 1 leads onto space 14. The chance draw is fixed to 2
            // for the teleport.
            p.OnServer((r, g) => g.Players.First(x => x.Id == p.MyId).SpaceId = 13);
            p.Rng.Chance = 2;
            p.Click("Rolar o dado");
            p.See("Um redemoinho leva Brasa para outra casa!");
            var pawn = UnityEngine.Object.FindFirstObjectByType<BoardView>().Pawn(p.MyId);
            // Leaving 14 proves the teleport. The pawn must also reach the server's new space.
            p.Until(() => p.Me.SpaceId != 14 && pawn.SpaceId == p.Me.SpaceId, "the pawn teleported");
        }

        [Fact]
        public void LeverSpaceRaisesTheBridge()
        {
            using var p = new Player();
            // A roll of 1 from 9 lands on the lever at 10, which raises the bridge.
            RollFrom(p, 9, 1);
            p.Until(() => !p.Snapshot.BridgeOpen, "the bridge up");
            Assert.Equal(10, p.Me.SpaceId);
            // With the bridge up, space 8 leads only to 9, so the fork to 32 from the crossroads
            // test is closed.
            Assert.Equal(new List<int> { 9 }, Boards.Swamp.NextFrom(8, p.Snapshot.BridgeOpen));
        }
    }

    // The items, each used before rolling.
    public class ItemTests
    {
        // Gives the player the item (and the rival what the case needs), then uses it from its button.
        static void Use(Player p, string item, int rivalCoins = 20, int rivalStars = 0)
        {
            p.StartGame();
            p.OnServer((r, g) =>
            {
                // The item is added straight into the server's state, so it reaches the client in
                // the flush that follows.
                g.Players.First(x => x.Id == p.MyId).Items.Add(item);
                var rival = g.Players.First(x => x.Id != p.MyId);
                // The rival is moved to space 12 so that position swaps can be seen against this
                // player at the start.
                rival.Coins = rivalCoins; rival.Stars = rivalStars; rival.SpaceId = 12;
            });
            p.Click(Items.Find(item).Name);
            // Targeted items open a choice of rival, and the bot is listed under its monster name.
            if (Items.Find(item).Targeted) p.Click("Bizu");
        }

        /// <summary>
        /// With two seats there is exactly one other player in the snapshot.
        /// </summary>
        static PlayerState Rival(Player p) => p.Snapshot.Players.First(x => x.Id != p.MyId);

        [Fact]
        public void SlimeBurglarStealsCoinsFromTheChosenRival()
        {
            using var p = new Player();
            Use(p, ItemIds.SlimeBurglar, rivalCoins: 5);
            p.Until(() => p.Me.Coins > Rules.StartCoins, "the theft");
            // The theft is capped at what the rival has: 5 coins, not more.
            Assert.Equal(Rules.StartCoins + 5, p.Me.Coins);       // capped by the rival's coins
            Assert.Equal(0, Rival(p).Coins);
            Assert.Empty(p.Me.Items);
            p.MyTurn();
            // The used item leaves the hand, so its button is not offered on the next turn.
            Assert.Null(p.Button(Items.Find(ItemIds.SlimeBurglar).Name));
        }

        [Fact]
        public void BurglarOnARivalWithoutCoinsIsRefusedWithAToast()
        {
            using var p = new Player();
            Use(p, ItemIds.SlimeBurglar, rivalCoins: 0);
            // The refusal is found as a PanelTransition named "Toast" whose Text carries the
            // message.
            p.Until(() => UnityEngine.Object.FindObjectsByType<PanelTransition>(FindObjectsSortMode.None)
                .Any(t => t.name == "Toast" && t.GetComponentInChildren<UnityEngine.UI.Text>().text == "Bizu não tem moedas para roubar."), "the refusal toast");
            p.MyTurn();
            Assert.NotNull(p.Button(Items.Find(ItemIds.SlimeBurglar).Name));   // still held, offered again
        }

        [Theory]
        [InlineData(ItemIds.CursedDice)]
        [InlineData(ItemIds.SkeletonKey)]
        [InlineData(ItemIds.PhantasmSnatcher)]
        [InlineData(ItemIds.WarpTotem)]
        public void ItemEffectsReachTheGame(string item)
        {
            using var p = new Player();
            Use(p, item, rivalStars: 1);
            // UsedItem on this player confirms that the item went through the use path, not just
            // that it left the list.
            p.Until(() => p.Me.Items.Count == 0 && p.Me.UsedItem, "the item used");
            p.MyTurn();
            switch (item)
            {
                case ItemIds.CursedDice: Assert.True(Rival(p).Cursed); break;
                case ItemIds.SkeletonKey: Assert.False(p.Snapshot.BridgeOpen); break;
                case ItemIds.PhantasmSnatcher: Assert.Equal((1, 0), (p.Me.Stars, Rival(p).Stars)); break;
                // The warp swaps places: this player takes the rival's space 12, and the rival
                // gets this player's start space 0.
                case ItemIds.WarpTotem: Assert.Equal((12, 0), (p.Me.SpaceId, Rival(p).SpaceId)); break;
            }
        }

        [Theory]
        [InlineData(ItemIds.DoubleDice, "Brasa rolou 4! (2 + 2)", 4)]
        [InlineData(ItemIds.SlimeMushroom, "Brasa rolou 5!", 5)]
        public void DiceItemsShapeTheNextRoll(string item, string message, int space)
        {
            using var p = new Player();
            Use(p, item);
            // The base die is 2. The double die rolls twice, 2 + 2 = 4, and the mushroom turns the
            // same 2 into the 5 shown, so each item ends on its own space.
            p.Rng.Dice = 2;
            p.MyTurn();
            p.Tap(Keyboard.current.spaceKey);
            p.See(message);
            p.Until(() => p.Me.SpaceId == space, "the move");
        }
    }
}

namespace MonstersParty.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using MonstersParty.Shared;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using Xunit;

    // Minigames, the end of the party, errors and disconnects.
    public class PartyTests
    {
        [Theory]
        [InlineData(MinigameIds.Mash)]
        [InlineData(MinigameIds.QuickDraw)]
        [InlineData(MinigameIds.Dodge)]
        [InlineData(MinigameIds.Coins)]
        [InlineData(MinigameIds.Bump)]
        [InlineData(MinigameIds.Crumble)]
        public void MinigameAfterTheRoundRunsAndPaysTheWinners(string id)
        {
            using var p = new Player();
            // The die stays at 1 and the minigame draw is fixed to this id. The minigame starts
            // after the bot's turn ends the round, hence the 90-second wait.
            p.StartGame();
            p.Rng.Dice = 1;
            p.Rng.Minigame = id;
            p.Click("Rolar o dado");
            p.Until(() => p.Snapshot.Minigame?.Phase == "play", "the minigame in play", 90);
            Assert.True(p.Sees(p.Snapshot.Minigame.Name));
            // Right arrow is held for the whole game while space is tapped every frame in play, to
            // give each kind of minigame some input.
            Keyboard.current.rightArrowKey.Press();
            p.Until(() =>
            {
                // In the quick-draw game, space is tapped only once the signal is up.
                if (p.Snapshot.Minigame?.Phase == "play" && (id != MinigameIds.QuickDraw || p.Snapshot.Minigame.Signal))
                    Keyboard.current.spaceKey.Tap();
                return p.Snapshot.Minigame?.Phase == "result";
            }, "the result");
            Keyboard.current.rightArrowKey.Release();
            p.See("Resultado");
            var winners = p.Snapshot.Minigame.Winners;
            Assert.NotEmpty(winners);
            // Constant tapping must win the mash game for this player, and the other games only
            // need some winner.
            if (id == MinigameIds.Mash) Assert.Contains(p.MyId, winners);
            // Coins are recorded in the result phase, before the payout. Each winner must then
            // have gained exactly MinigameReward by turn 2.
            var before = p.Snapshot.Players.ToDictionary(x => x.Id, x => x.Coins);
            p.Until(() => p.Snapshot.Minigame == null && p.Snapshot.Turn == 2, "the next turn");
            foreach (var w in winners) Assert.Equal(before[w] + Rules.MinigameReward, p.Snapshot.Players.First(x => x.Id == w).Coins);
            p.Until(() => !p.Sees("Resultado"), "the minigame panel gone");
        }

        [Fact]
        public void LastTurnEndsWithResultsAndBackToTheMenu()
        {
            using var p = new Player();
            p.StartGame();
            // The turn limit is set to 1 on both the room and the game, and five stars make this
            // player the leader. The roll then finishes the party after the minigame.
            p.OnServer((r, g) => { r.MaxTurns = g.MaxTurns = 1; g.StarSpaceId = 20; g.Players.First(x => x.Id == p.MyId).Stars = 5; });
            p.Rng.Dice = 1;
            p.Rng.Minigame = MinigameIds.Mash;
            p.Click("Rolar o dado");
            // Ending takes a full turn, a minigame and the results, so the wait is 120 seconds.
            p.See("FIM DA FESTA", 120);
            Assert.Equal(GamePhase.GameOver, p.Snapshot.Phase);
            Assert.Equal(p.MyId, p.Snapshot.Ranking[0]);
            p.See("CLASSIFICAÇÃO");
            p.See("Estrela bônus");
            p.See("VENCEDOR: BRASA");
            p.Click("Voltar ao menu");
            p.See("Festa Online");
            // Going back to the menu must drop the client's room.
            Assert.Null(p.Game.Room);
        }

        [Fact]
        public void ServerErrorIsShownAsToastAndStatus()
        {
            using var p = new Player();
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Entrar com código");
            p.Tap(Keyboard.current.enterKey);
            p.See("ENTRAR COM CÓDIGO");
            p.Field("ABCD").text = "ZZZZ";
            // The code path is the same as ToJoin's, but with a code the server does not have.
            p.Click("Entrar");
            // The server's error must appear twice: once in a toast and once in the screen's
            // status line.
            p.Until(() => p.Texts().Count(t => t == "Sala ZZZZ não encontrada.") == 2, "the error in a toast and the status line");
        }

        [Fact]
        public void LostConnectionReturnsToTheMenuWithTheReason()
        {
            using var p = new Player();
            p.CreateParty();
            // The server stops on the thread pool, and the wait blocks until it is down. The
            // client must then notice the dropped socket on its own.
            System.Threading.Tasks.Task.Run(() => p.ServerApp.StopAsync()).Wait();
            p.See("Desconectado: ");
            p.See("Festa Online");
            Assert.Null(p.Game.Room);
        }
    }
}
