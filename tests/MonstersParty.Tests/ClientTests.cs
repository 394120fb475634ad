using System.Linq;
using MonstersParty.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MonstersParty.Tests
{
    // Jobs 1-2: boot, title and menus, from Bootstrap as the player starts it.
    public class MenuTests
    {
        [Fact]
        public void BootsToTitleAndSpaceEntersTheMainMenu()
        {
            using var p = new Player();
            p.See("BATA NO DADO PARA INICIAR");
            Assert.True(p.Sees("uma festa de monstros"));     // the logo intro
            p.Tap(Keyboard.current.spaceKey);                   // 1st key cuts the intro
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
            Assert.Equal("Festa Online", p.Selected);
            p.Tap(Keyboard.current.downArrowKey);
            Assert.Equal("Opções", p.Selected);
            p.Tap(Keyboard.current.enterKey);
            p.See("OPÇÕES");
            p.Tap(Keyboard.current.escapeKey);
            p.See("MONSTERS PARTY");
            Assert.False(p.Sees("OPÇÕES"));
            p.Tap(Gamepad.current.dpad.up);                     // wraps round to Sair
            Assert.Equal("Sair", p.Selected);
            p.Tap(Keyboard.current.enterKey);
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

    // Jobs 3-7: options, monster choice, creating and joining a party, the lobby.
    public class FrontEndTests
    {
        [Fact]
        public void OptionsAreAppliedAndKept()
        {
            using var p = new Player();
            p.ToMainMenu();
            p.Click("Opções");
            p.See("80%");
            p.Click("+");
            Assert.Equal(0.9f, AudioListener.volume, 3);
            p.Click("Não");
            Assert.False(Screen.fullScreen);
            string before = Screen.width + "x" + Screen.height;
            p.Click("►");
            Assert.NotEqual(before, Screen.width + "x" + Screen.height);
            Assert.Equal(Screen.width + "x" + Screen.height, PlayerPrefs.GetString("mp_res", ""));

            var field = p.Field("oficial (vazio)");
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = "ws://127.0.0.1:9/ws";
            EventSystem.current.SetSelectedGameObject(null);      // editing ends
            Assert.Equal("ws://127.0.0.1:9/ws", NetClient.Url);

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
            Assert.Equal(8, p.Buttons("").Count(b => b.name == "Button_"));
            p.Tap(Keyboard.current.rightArrowKey);
            p.See("Inseto azul");
            Assert.True(p.Sees("Bizu"));
            Assert.True(p.Sees("Bzzz! Eu chego primeiro!"));
            Assert.True(p.Sees("Dado do monstro: 4 · 4 · 5 · 5 · 6 · 6"));
            p.Tap(Keyboard.current.enterKey);
            p.See("CONFIGURAR A FESTA");
            Assert.Equal("bizu", PlayerPrefs.GetString("mp_monster", ""));
        }

        [Fact]
        public void CreatePartySendsTheSettingsAndOpensTheLobby()
        {
            using var p = new Player(seats: 4);
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Criar sala");
            p.Tap(Keyboard.current.enterKey);
            p.See("CONFIGURAR A FESTA");
            p.Field("Seu nome").text = "Ana";
            p.Buttons("◄")[0].onClick.Invoke();                 // 3 seats
            p.Buttons("►")[1].onClick.Invoke();                 // 15 turns
            p.Buttons("►")[2].onClick.Invoke();                 // hard bots
            p.See("3 cadeiras");
            Assert.True(p.Sees("15 turnos") && p.Sees("Bots: Difícil"));
            p.Click("Começar a festa");
            p.Until(() => p.Game.Room != null, "room_state");
            var room = p.Room;
            Assert.Matches("^[A-Z]{4}$", room.Code);
            Assert.Equal((3, 15, "hard"), (room.Seats, room.MaxTurns, room.BotLevel));
            p.See("SALA  " + room.Code);
            Assert.True(p.Sees("Ana <size=12>(você)</size>"));
            Assert.True(p.Sees("1/3 cadeiras · 15 turnos · bots difícil"));
        }

        void ToJoin(Player p)
        {
            p.ToMainMenu();
            p.Click("Festa Online");
            p.Click("Entrar com código");
            p.Tap(Keyboard.current.enterKey);
            p.See("ENTRAR COM CÓDIGO");
        }

        [Fact]
        public void JoinRefusesAShortCodeAndJoinsWithTheFullOne()
        {
            using var p = new Player();
            using var host = new Peer(p.Url);
            host.Send(ClientMsg.CreateRoom, new CreateRoomPayload { Name = "Rival", Monster = "zoio" });
            string code = host.Expect<RoomStatePayload>(ServerMsg.RoomState).Code;
            ToJoin(p);
            var field = p.Field("ABCD");
            field.text = code.Substring(0, 3).ToLowerInvariant();
            Assert.Equal(code.Substring(0, 3), field.text);      // typed in capitals
            p.Click("Entrar");
            p.See("Digite o código de 4 letras da sala.");
            Assert.Null(p.Game.Room);
            field.text = code;
            p.Click("Entrar");
            p.See("SALA  " + code);
            Assert.True(p.Sees("Rival"));
            Assert.Equal(2, p.Room.Players.Count);
        }

        [Fact]
        public void LobbyShowsSeatsTogglesReadyAndLeaves()
        {
            using var p = new Player(seats: 3);
            p.CreateParty();
            using var guest = new Peer(p.Url);
            guest.Send(ClientMsg.JoinRoom, new JoinRoomPayload { Code = p.Game.Room.Code, Name = "Rival", Monster = "zoio" });
            p.See("Rival");
            Assert.True(p.Sees("livre"));
            Assert.True(p.Sees("2/3 cadeiras"));
            p.Click("Pronto");
            p.Until(() => p.Room.Players[0].Ready, "ready on the server");
            p.See("Pronto ✓");
            p.See("1 prontos");
            p.Click("Sair");
            p.See("Festa Online");
            guest.Expect<RoomStatePayload>(ServerMsg.RoomState, r => r.Players.Count == 1);
        }
    }
}
