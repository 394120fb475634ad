/*
 * xUnit tests for the shared library. They check the envelope's JSON wire format and unpacking,
 * the swamp board's graph with its bridge shortcut and distances, the refusal of unknown boards
 * and spaces, and lookups in the monster, item and bot-level catalogues. No test shares state with
 * another or needs any setup.
 */
using System.Collections.Generic;
using MonstersParty.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MonstersParty.Tests
{
    // The shared library's public calls.
    public class SharedTests
    {
        [Fact]
        public void EnvelopeTravelsInTheSharedWireFormat()
        {
            // The snapshot leaves minigame unset, so the parsed JSON can show the field naming,
            // the enum text and the dropped null.
            string json = Envelope.Pack(ServerMsg.GameState, new GameStatePayload
            {
                State = new GameSnapshot { Phase = GamePhase.AwaitRoll, CurrentPlayerId = "p1" }
            });
            var o = JObject.Parse(json);
            Assert.Equal("game_state", (string)o["t"]);
            Assert.Equal("AwaitRoll", (string)o["p"]["state"]["phase"]);      // camelCase, enums by name
            Assert.Null(o["p"]["state"]["minigame"]);                          // nulls left out
            Assert.Equal("{\"t\":\"roll\"}", Envelope.Pack(ClientMsg.Roll, null));

            Assert.True(Envelope.TryUnpack(json, out var type, out var payload));
            Assert.Equal("game_state", type);
            var back = Envelope.As<GameStatePayload>(payload);
            Assert.Equal(GamePhase.AwaitRoll, back.State.Phase);
            // BridgeOpen was never set before packing, so this true is what its default yields
            // after the round trip.
            Assert.True(back.State.BridgeOpen);

            // payload defaults are kept for fields the sender leaves out
            Assert.True(Envelope.TryUnpack("{\"t\":\"create_room\",\"p\":{\"name\":\"Ana\"}}", out _, out payload));
            var create = Envelope.As<CreateRoomPayload>(payload);
            // Only the name was sent, so the other four values must be the payload's own defaults:
            // 10 turns, the swamp board, 4 seats and normal bots.
            Assert.Equal(("Ana", 10, "swamp", 4, "normal"), (create.Name, create.MaxTurns, create.BoardId, create.Seats, create.BotLevel));
        }

        /// <summary>
        /// Each input fails for its own reason: it is not JSON at all, it has no "t" key, or its
        /// type is an empty string.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("{\"p\":{}}")]
        [InlineData("{\"t\":\"\"}")]
        public void EnvelopeRefusesBadJsonAndMissingType(string json)
        {
            Assert.False(Envelope.TryUnpack(json, out _, out _));
        }

        [Fact]
        public void EnvelopeWithoutPayloadGivesAnEmptyObject()
        {
            // The type is still accepted when "p" is a number rather than an object, and the
            // payload comes back empty.
            Assert.True(Envelope.TryUnpack("{\"t\":\"leave_room\",\"p\":3}", out var type, out var payload));
            Assert.Equal("leave_room", type);
            Assert.Empty(payload);
        }

        [Fact]
        public void SwampBridgeOpensAndClosesTheShortcut()
        {
            var b = Boards.Swamp;
            Assert.Same(b, Boards.Get("swamp"));
            Assert.Equal(41, b.Spaces.Count);
            // With the bridge open, the bridge space leads both to 9 and onto the shortcut at 32.
            // With it closed, only 9 is left.
            Assert.Equal(new List<int> { 9, 32 }, b.NextFrom(b.BridgeFrom, true));
            Assert.Equal(new List<int> { 9 }, b.NextFrom(b.BridgeFrom, false));
            Assert.Equal(new List<int> { 25, 36 }, b.NextFrom(24, false));   // only the bridge edge is dropped
            Assert.Equal(new List<int> { 0 }, b.NextFrom(31, true));         // the loop closes

            // NextFrom hands out a separate list, so clearing it leaves the space's own two exits
            // in place.
            var copy = b.NextFrom(8, true);
            copy.Clear();
            Assert.Equal(2, b.Get(8).Next.Count);
        }

        [Fact]
        public void SwampDistancesFollowTheShortcuts()
        {
            // The result holds an entry for every one of the 41 spaces, with the start at 0 steps
            // and its shortcut neighbour 32 at 1.
            var d = Boards.Swamp.DistancesFrom(8);
            Assert.Equal(0, d[8]);
            Assert.Equal(5, d[16]);     // 8 -> 32..35 -> 16 beats the 8 steps of the loop
            Assert.Equal(1, d[32]);
            Assert.Equal(41, d.Count);
        }

        [Fact]
        public void UnknownBoardsAndSpacesAreRefused()
        {
            // Get throws on an unknown space number, while Has only answers false.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => Boards.Swamp.Get(99));
            Assert.False(Boards.Swamp.Has(99));
            Assert.True(Boards.Swamp.Has(40));
            // An unknown board id is refused with an exception rather than a null.
            Assert.Throws<System.ArgumentException>(() => Boards.Get("lava"));
        }

        [Fact]
        public void CataloguesFindAndFallBack()
        {
            Assert.Equal("Zoio", Monsters.Find("zoio").Name);
            Assert.Null(Monsters.Find("Zoio"));              // ids are case-sensitive
            Assert.False(Monsters.IsValid(null));

            Assert.Equal(25, Items.Find(ItemIds.PhantasmSnatcher).Price);
            Assert.True(Items.Find(ItemIds.WarpTotem).Targeted);
            Assert.Null(Items.Find("sword"));
            // A monster id changes the die faces, and null falls back to the plain 1 to 6.
            Assert.Equal(new[] { 1, 1, 1, 7, 7, 7 }, Items.FacesFor("zoio"));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, Items.FacesFor(null));
            // The id list and the item catalogue have the same length.
            Assert.Equal(ItemIds.All.Length, Items.All.Length);

            // Normalize turns null into Normal and keeps a known level, and Label gives the Normal
            // label for any unknown string.
            Assert.Equal(BotLevels.Normal, BotLevels.Normalize(null));
            Assert.Equal(BotLevels.Hard, BotLevels.Normalize("hard"));
            Assert.Equal("Fácil", BotLevels.Label(BotLevels.Easy));
            Assert.Equal("Normal", BotLevels.Label("whatever"));
        }
    }
}
