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
