/*
 * Tests for state that outlives one run: the session token saved and resent, and the order of
 * sources for the server address. Also covered are a whole demo party run as separate dotnet
 * processes and the synthesized menu sounds. The first two and the sound test use the in-process
 * Player. The demo test uses Launch to start the server and two player processes with HOME in a
 * temp folder, and Wait polls their captured output until the server reports the end of the party.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MonstersParty.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MonstersParty.Tests
{
    // Session resume, server address, demo, sound.
    public class SessionTests
    {
        // The token from welcome is saved and sent on the next hello: the same player id comes back.
        [Fact]
        public void TokenIsSavedAndResumesTheSession()
        {
            using var p = new Player();
            p.CreateParty();
            string id = p.MyId;
            // The token comes from the welcome message and is kept under mp_token.
            string token = PlayerPrefs.GetString("mp_token", "");
            Assert.False(string.IsNullOrEmpty(id));
            Assert.NotEqual("", token);
            Assert.Contains(token, File.ReadAllText(EngineHost.PlayerPrefsFile));   // saved to the file at once

            EngineHost.PlayerPrefsFile = EngineHost.PlayerPrefsFile;                // reload from the file, as a new start would
            p.Restart();
            p.CreateParty();
            // The restarted client sends the saved token in hello, so the server gives back the
            // same player id.
            Assert.Equal(id, p.MyId);
        }

        // -server (unset here), then the saved address, then server.txt beside the player, else the online one.
        [Fact]
        public void ServerAddressComesFromSavedThenServerTxtThenOnline()
        {
            using var p = new Player(saveUrl: false);
            // With no saved address and no server.txt, the online address is used.
            Assert.Equal(NetClient.OnlineUrl, NetClient.Url);

            File.WriteAllText(Path.Combine(EngineHost.PlayerFolder, "server.txt"), p.Url + "\n");
            // Url is worked out on each read, so a server.txt written now takes effect without a
            // restart.
            Assert.Equal(p.Url, NetClient.Url);
            p.CreateParty();                                                        // connected through server.txt

            // Options > Servidor: type an address, Tab away ends the edit and saves it.
            p.Restart();
            p.ToMainMenu();
            // One step down from the first entry reaches the options, and Enter opens them.
            p.Tap(Keyboard.current.downArrowKey);
            p.Tap(Keyboard.current.enterKey);
            p.See("OPÇÕES");
            var field = p.Field("oficial (vazio)");
            const string typed = "ws://127.0.0.1:9/ws";
            field.ActivateInputField();
            field.text = typed;
            p.Tap(Keyboard.current.tabKey);
            // Tab ends the edit, and that is when the address is applied and saved.
            Assert.False(field.isFocused);
            Assert.Equal(typed, NetClient.Url);
            Assert.Equal(typed, NetClient.SavedUrl);

            // Blank restores server.txt.
            field.ActivateInputField();
            field.text = "";
            p.Tap(Keyboard.current.tabKey);
            Assert.Equal("", NetClient.SavedUrl);
            // An empty saved address falls back to server.txt, which still holds this test's URL.
            Assert.Equal(p.Url, NetClient.Url);
        }

        // The server and two demo players as processes, as the README runs them, play a party to its end.
        [Fact]
        public void DemoHostAndJoinPlayAWholeParty()
        {
            // GameServer.dll and UnityPlayer.dll are run from the test's own output folder.
            string bin = AppContext.BaseDirectory;
            string home = Directory.CreateTempSubdirectory("mp-demo").FullName;
            // With XDG_CONFIG_HOME set below, both players write their prefs to this one file.
            string prefs = Path.Combine(home, ".config", "unity3d", "MonstersParty", "prefs.json");
            // The same file is given to the host demo and the join demo as -demofile.
            string code = Path.Combine(home, "room.txt");
            int port = Player.FreePort();
            string ws = $"ws://127.0.0.1:{port}/ws";
            var procs = new List<(string Name, Process Proc, Func<string> Output)>();
            try
            {
                var server = Launch(procs, "server", bin, home, "GameServer.dll", "--urls", $"http://127.0.0.1:{port}");
                // The server's startup log prints "Now listening" once it accepts connections.
                Wait(() => server().Contains("Now listening"), 30, "server start", procs);
                // -turns 2 keeps the party short enough for the 240-second wait.
                Launch(procs, "host", bin, home, "UnityPlayer.dll", "-server", ws, "-profile", "h", "-demo", "host", "-turns", "2", "-demofile", code);
                Launch(procs, "guest", bin, home, "UnityPlayer.dll", "-server", ws, "-profile", "g", "-demo", "join", "-demofile", code);
                Wait(() => server().Contains("fim da festa"), 240, "the end of the party", procs);

                // Skip(1) leaves out the server, so only the two players' output is checked for
                // errors.
                foreach (var (name, _, output) in procs.Skip(1))
                {
                    string o = output();
                    Assert.False(o.Contains("Exception") || o.Contains("Erro"), name + " printed an error:\n" + Tail(o));
                }
                string saved = File.ReadAllText(prefs);
                // Each profile keeps its own token key, so both players' sessions sit side by side
                // in one file.
                Assert.Contains("\"mp_token_h\"", saved);
                Assert.Contains("\"mp_token_g\"", saved);
            }
            finally
            {
                foreach (var (_, proc, _) in procs)
                {
                    // The whole process tree is killed, and errors are ignored so that cleanup
                    // reaches every process.
                    try { if (!proc.HasExited) proc.Kill(true); proc.WaitForExit(10000); } catch (Exception) { }
                    proc.Dispose();
                }
                try { Directory.Delete(home, true); } catch (Exception) { }
            }
        }

        // The effects are synthesized into clips with samples and played through the AudioSource.
        [Fact]
        public void MenuSoundsAreSynthesizedAndPlayed()
        {
            using var p = new Player();
            p.ToMainMenu();
            var src = UnityEngine.Object.FindFirstObjectByType<Sfx>()?.GetComponent<AudioSource>();
            Assert.NotNull(src);
            // The logo intro has already played at least one sound.
            Assert.True(src.PlayCount > 0);                                         // the logo intro

            int before = src.PlayCount;
            p.Tap(Keyboard.current.downArrowKey);
            Assert.Equal("Opções", p.Selected);
            // One step of menu focus plays exactly one sound.
            Assert.Equal(before + 1, src.PlayCount);
            var clip = src.LastPlayed;
            Assert.Equal("hover", clip.name);
            Assert.Equal(44100, clip.Frequency);
            // The sample count divided by 44100 gives the clip length in seconds.
            Assert.InRange(clip.Data.Length / 44100f, 0.04f, 0.1f);                // one 35 ms note and its tail
            // The peak level is above silence and below full scale.
            Assert.InRange(clip.Data.Max(Math.Abs), 0.05f, 0.95f);
        }

        // ---- processes for the demo ----

        static Func<string> Launch(List<(string, Process, Func<string>)> procs, string name, string bin, string home, string dll, params string[] args)
        {
            // Under dotnet test, DOTNET_HOST_PATH names the running dotnet host. Otherwise
            // "dotnet" is looked up on the PATH.
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = home,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(Path.Combine(bin, dll));
            foreach (var a in args) info.ArgumentList.Add(a);
            info.Environment["HOME"] = home;                                        // PlayerPrefs under HOME, not the user's
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            var text = new System.Text.StringBuilder();
            // Output lines come in on other threads, so stdout and stderr go into one builder
            // under a lock.
            DataReceivedEventHandler add = (_, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
            var proc = new Process { StartInfo = info };
            proc.OutputDataReceived += add;
            proc.ErrorDataReceived += add;
            Func<string> output = () => { lock (text) return text.ToString(); };
            proc.Start();
            // The process is added before reading starts, so cleanup reaches it even if a later
            // step throws.
            procs.Add((name, proc, output));
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            return output;
        }

        static void Wait(Func<bool> done, double seconds, string what, List<(string Name, Process Proc, Func<string> Output)> procs)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                var dead = procs.FirstOrDefault(x => x.Proc.HasExited);
                // A default tuple (Proc null) means no process has exited. A process that exits
                // early fails the wait at once, with every process's output attached.
                string why = dead.Proc != null ? dead.Name + " exited" : clock.Elapsed.TotalSeconds > seconds ? "timed out" : null;
                if (why != null)
                    Assert.Fail(why + " waiting for " + what + "\n" + string.Join("\n", procs.Select(x => "--- " + x.Name + "\n" + Tail(x.Output()))));
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Keeps the last 3000 characters, where the failure is most likely to be.
        /// </summary>
        static string Tail(string s) => s.Length > 3000 ? s.Substring(s.Length - 3000) : s;
    }
}
